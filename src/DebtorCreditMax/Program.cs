/*
 * Adjusts credit limits and order blocks for all debtors or for one, then sends one summary mail
 * and one notification per returned debtor. With --debug, the tests show that orders stay
 * unchanged and that all mails go to the admin.
 */
using System.Linq;
using DebtorCreditMax.Business;

namespace DebtorCreditMax
{
    public static class Program
    {
        // DebtorCreditMax.exe [--debug] [--verbose] [debtor number]
        public static void Main(string[] args)
        {
            var debug = args.Contains("--debug");
            var debtors = DebtorHandler.AdjustDebtors(debug, args.Contains("--verbose"), args.FirstOrDefault(a => !a.StartsWith("--")));
            if (debtors.Count == 0)
            {
                return;
            }

            DebtorHandler.SendSummaryMail(debtors.ToDictionary(d => d.Key.DebtorNo, d => d.Value));
            foreach (var debtor in debtors.Keys)
            {
                DebtorHandler.SendNotificationMail(debtor, debug);
            }
        }
    }
}
