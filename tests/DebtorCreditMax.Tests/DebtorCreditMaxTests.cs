using System;
using System.Configuration;
using System.IO;
using System.Linq;
using DebtorCreditMax.Business;
using DebtorCreditMax.Data;
using Npgsql;
using Xunit;

// One database for all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DebtorCreditMax.Tests
{
    public class DebtorCreditMaxTests
    {
        const string SampleOrders = "5001 t f, 5002 f f, 5003 t f, 5004 t f, 5005 f t";

        public DebtorCreditMaxTests()
        {
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../");
            Sql("DROP SCHEMA public CASCADE; CREATE SCHEMA public;" + File.ReadAllText(root + "src/DebtorCreditMax.Data/Schema.sql") + File.ReadAllText(root + "stubs/debtors.sql"));
        }

        static object Sql(string sql)
        {
            using (var connection = new NpgsqlConnection(ConfigurationManager.ConnectionStrings["DebtorCreditMax"].ConnectionString))
            {
                connection.Open();
                return new NpgsqlCommand(sql, connection).ExecuteScalar();
            }
        }

        static string Orders()
        {
            return (string)Sql("SELECT string_agg(format('%s %s %s', orderno, invready, invblocked), ', ' ORDER BY orderno) FROM salesorder");
        }

        static object CreditMax1002()
        {
            return Sql("SELECT creditmax FROM debtor WHERE debtorno = '1002'");
        }

        [Fact]
        public void AdjustDebtorsWritesWhatItLogs()
        {
            var log = DebtorHandler.AdjustDebtors(false).ToDictionary(d => d.Key.DebtorNo, d => d.Value);

            Assert.Contains("BLOCKING - 5001: 400.00", log["1001"]);
            Assert.Contains("Changing creditmax from 500.00 to 1000.00", log["1002"]);
            Assert.Contains("    NOOP - 5003: 300.00", log["1002"]);
            Assert.Contains("BLOCKING - 5004: 700.00", log["1002"]);
            Assert.Contains(" RELEASE - 5005: 150.00", log["1003"]);
            Assert.Equal(1000.00M, CreditMax1002());
            Assert.Equal("5001 f t, 5002 f f, 5003 t f, 5004 f t, 5005 t f", Orders());
        }

        [Fact]
        public void AdjustDebtorsOptions()
        {
            Assert.Equal(new[] { "1001", "1002", "1003" }, DebtorHandler.AdjustDebtors(true).Keys.Select(d => d.DebtorNo));
            Assert.Equal(500.00M, CreditMax1002());
            Assert.Equal(SampleOrders, Orders());

            Assert.Contains("1004", DebtorHandler.AdjustDebtors(true, true).Keys.Select(d => d.DebtorNo));
            Assert.Equal(new[] { "1003" }, DebtorHandler.AdjustDebtors(true, false, "1003").Keys.Select(d => d.DebtorNo));
        }

        [Fact]
        public void GetDebtorsFigures()
        {
            var debtors = Queries.GetDebtors(null);

            // An invoice not yet due is in the balance, not in the overdue amount.
            var debtor = debtors["1002"];
            Assert.Equal((200.00M, 0.00M, 1000.00M), (debtor.Balance, debtor.OutstandingAmount, debtor.CalculatedCreditMax));
            Assert.Equal(1000.00M, debtor.CountableOrders.Sum(o => o.OrderAmount));
            // Invoices older than a year are left out of the calculated max.
            Assert.Equal(200.00M, debtors["1003"].CalculatedCreditMax);
        }
    }
}
