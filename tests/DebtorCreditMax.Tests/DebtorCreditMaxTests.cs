/*
 * Integration tests that rebuild the PostgreSQL schema and seed data before each test, run the
 * adjustment and mail methods, and check the resulting database rows and the mail files written to
 * a local folder. Helper queries read back the order flags and one debtor's limit as plain values
 * for comparison.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using DebtorCreditMax.Business;
using DebtorCreditMax.Data;
using Npgsql;
using Xunit;

// One database and one mail folder for all tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DebtorCreditMax.Tests
{
    public class DebtorCreditMaxTests
    {
        /// <summary>
        /// The seeded order flags in the form Orders() prints them: the order number, then invready
        /// and invblocked as t or f.
        /// </summary>
        const string SampleOrders = "5001 t f, 5002 f f, 5003 t f, 5004 t f, 5005 f t";

        public DebtorCreditMaxTests()
        {
            // Five levels up from the test binary folder is the repository root, which holds the
            // schema and seed scripts.
            var root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../");
            // xUnit builds a new instance for each test, so every test starts from the same
            // freshly seeded data.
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
            // PostgreSQL prints booleans as t and f, so order 5005, blocked but not ready, reads
            // as 5005 f t.
            return (string)Sql("SELECT string_agg(format('%s %s %s', orderno, invready, invblocked), ', ' ORDER BY orderno) FROM salesorder");
        }

        static object CreditMax1002()
        {
            return Sql("SELECT creditmax FROM debtor WHERE debtorno = '1002'");
        }

        // The mails that the stand-in relay received while send ran.
        static string[] Mails(Action send)
        {
            var folder = "/tmp/debtorcreditmax-mail/new";
            // Emptying the folder first keeps mails from earlier tests out of the result.
            foreach (var file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
            send();
            return Directory.GetFiles(folder).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void AdjustDebtorsWritesWhatItLogs()
        {
            // Without debug the adjustments are written, so the database checks below must agree
            // with the logged lines.
            var log = DebtorHandler.AdjustDebtors(false).ToDictionary(d => d.Key.DebtorNo, d => d.Value);

            Assert.Contains("BLOCKING - 5001: 400.00", log["1001"]);
            Assert.Contains("Changing creditmax from 500.00 to 1000.00", log["1002"]);
            Assert.Contains("    NOOP - 5003: 300.00", log["1002"]);
            Assert.Contains("BLOCKING - 5004: 700.00", log["1002"]);
            Assert.Contains(" RELEASE - 5005: 150.00", log["1003"]);
            // Debtor 1002's limit rose from 500.00 to its calculated 1000.00; orders 5001 and 5004
            // went from ready to blocked, and 5005 went back to ready.
            Assert.Equal(1000.00M, CreditMax1002());
            Assert.Equal("5001 f t, 5002 f f, 5003 t f, 5004 f t, 5005 t f", Orders());
        }

        [Fact]
        public void AdjustDebtorsOptions()
        {
            // Debug mode still returns the debtors but leaves the limit and the order flags as
            // seeded.
            Assert.Equal(new[] { "1001", "1002", "1003" }, DebtorHandler.AdjustDebtors(true).Keys.Select(d => d.DebtorNo));
            Assert.Equal(500.00M, CreditMax1002());
            Assert.Equal(SampleOrders, Orders());

            // The verbose flag adds debtor 1004, and a debtor number limits the result to that
            // debtor.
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
            // Orders 5003 at 300.00 and 5004 at 700.00 are both ready, which gives 1000.00
            // countable.
            Assert.Equal(1000.00M, debtor.CountableOrders.Sum(o => o.OrderAmount));
            // Invoices older than a year are left out of the calculated max.
            Assert.Equal(200.00M, debtors["1003"].CalculatedCreditMax);
        }

        [Fact]
        public void MainDebugMailsSummaryAndNotificationsToAdmin()
        {
            var mails = Mails(() => Program.Main(new[] { "--debug" }));

            var summary = mails.Single(m => m.Contains("Subject: Kredit-maks justering"));
            Assert.Contains("BLOCKING - 5001: 400.00", summary);
            Assert.Contains("BLOCKING - 5004: 700.00", summary);
            Assert.Contains(" RELEASE - 5005: 150.00", summary);
            // Two debtors get a notification, and in debug mode every mail, the summary included,
            // goes to the admin address.
            Assert.Equal(2, mails.Count(m => m.Contains("Subject: Information vedr. jeres")));
            Assert.All(mails, m => Assert.Contains("To: admin@contoso.example", m));
            Assert.Equal(SampleOrders, Orders());
        }

        [Fact]
        public void SendNotificationMail()
        {
            Func<decimal, decimal, DebtorRow> debtor = (outstanding, balance) => new DebtorRow
            {
                DebtorNo = "1002",
                DebtorName = "Hansen El A/S",
                Email = "faktura@hansenel.example",
                CalculatedCreditMax = 1000.00M,
                Balance = balance,
                OutstandingAmount = outstanding
            };

            // With a calculated max of 1000.00, an overdue amount of 500.00 and a balance of
            // 1000.00 send no mail, while one cent more on either one picks the matching subject.
            Assert.Empty(Mails(() => DebtorHandler.SendNotificationMail(debtor(500.00M, 1000.00M), true)));
            Assert.Contains("Subject: Information vedr. jeres forfaldne saldo hos Contoso.", Mails(() => DebtorHandler.SendNotificationMail(debtor(500.01M, 0), true)).Single());
            Assert.Contains("Subject: Information vedr. jeres overskredne kreditmaks hos Contoso.", Mails(() => DebtorHandler.SendNotificationMail(debtor(0, 1000.01M), true)).Single());

            // Without the debug flag the mail goes to the debtor's credit department address, and
            // it must contain no square bracket and must carry the embedded image.
            var mail = Mails(() => DebtorHandler.SendNotificationMail(debtor(500.01M, 1000.01M))).Single();
            Assert.Contains("Subject: Information vedr. jeres forfaldne saldo & overskredne kreditmaks hos Contoso.", mail);
            Assert.Contains("To: \"Credit Department\" <credit@contoso.example>", mail);
            Assert.DoesNotContain("[", mail);
            Assert.Contains("content-ID: <ew.jpg>", mail);
        }
    }
}
