/*
 * Reads debtors with their sales orders and writes single updates, each on its own freshly opened
 * PostgreSQL connection. GetDebtors runs two queries on one connection: the first builds one
 * DebtorRow per debtor, and the second hangs each order onto its debtor. Command binds positional
 * values as @p0, @p1 and so on, for both reads and Execute.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using Npgsql;

namespace DebtorCreditMax.Data
{
    public static class Queries
    {
        public static Dictionary<string, DebtorRow> GetDebtors(string debtorNo)
        {
            var debtors = new Dictionary<string, DebtorRow>();
            using (var connection = Open())
            {
                // The calculated max is a sixth of the positive entries from the last 365 days,
                // rounded to two places, so 6000.00 invoiced in that window gives 1000.00. The
                // balance sums every entry, and the overdue amount sums the entries whose due date
                // has passed. The text cast gives @p0 a type, so a null debtor number selects all
                // debtors.
                var command = Command(connection, @"SELECT d.debtorno, d.debtorname, d.email, d.creditmax,
                        round(COALESCE(sum(e.amount) FILTER (WHERE e.amount > 0 AND e.entrydate >= CURRENT_DATE - 365), 0) / 6, 2),
                        COALESCE(sum(e.amount), 0.00),
                        COALESCE(sum(e.amount) FILTER (WHERE e.duedate < CURRENT_DATE), 0.00)
                    FROM debtor d LEFT JOIN debtorentry e ON e.debtorno = d.debtorno
                    WHERE @p0::text IS NULL OR d.debtorno = @p0
                    GROUP BY d.debtorno ORDER BY d.debtorno", debtorNo);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        debtors.Add(reader.GetString(0), new DebtorRow
                        {
                            DebtorNo = reader.GetString(0),
                            DebtorName = reader.GetString(1),
                            Email = reader.IsDBNull(2) ? null : reader.GetString(2),
                            CreditMax = reader.GetDecimal(3),
                            CalculatedCreditMax = reader.GetDecimal(4),
                            Balance = reader.GetDecimal(5),
                            OutstandingAmount = reader.GetDecimal(6)
                        });
                    }
                }

                command = Command(connection, @"SELECT orderno, debtorno, orderamount, invready, invblocked FROM salesorder
                    WHERE @p0::text IS NULL OR debtorno = @p0 ORDER BY orderno", debtorNo);
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Assumes the order's debtor was read by the first query under the same
                        // filter; otherwise the indexer throws.
                        debtors[reader.GetString(1)].Orders.Add(reader.GetString(0), new OrderRow
                        {
                            OrderNo = reader.GetString(0),
                            OrderAmount = reader.GetDecimal(2),
                            InvReady = reader.GetBoolean(3),
                            InvBlocked = reader.GetBoolean(4)
                        });
                    }
                }
            }

            return debtors;
        }

        internal static void Execute(string sql, params object[] values)
        {
            using (var connection = Open())
            {
                // Runs without an explicit transaction, so each call stands on its own.
                Command(connection, sql, values).ExecuteNonQuery();
            }
        }

        static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DebtorCreditMax"].ConnectionString);
            connection.Open();
            return connection;
        }

        static NpgsqlCommand Command(NpgsqlConnection connection, string sql, params object[] values)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
            {
                // Npgsql needs DBNull.Value rather than null to send SQL NULL, and the @p0::text
                // IS NULL filters rely on that.
                command.Parameters.AddWithValue($"p{i}", values[i] ?? DBNull.Value);
            }
            return command;
        }
    }
}
