/*
 * Holds one debtor's figures and its sales orders as read by Queries.GetDebtors; SetCreditMax
 * writes the new limit to the debtor table before it updates the in-memory value, and
 * CountableOrders picks the orders whose amounts are weighed against the credit limit.
 */
using System.Collections.Generic;
using System.Linq;

namespace DebtorCreditMax.Data
{
    public class DebtorRow
    {
        public string DebtorNo { get; set; }
        public string DebtorName { get; set; }
        public string Email { get; set; }
        public decimal CreditMax { get; set; }
        public decimal CalculatedCreditMax { get; set; }
        public decimal Balance { get; set; }
        public decimal OutstandingAmount { get; set; }
        public Dictionary<string, OrderRow> Orders { get; } = new Dictionary<string, OrderRow>();

        // Orders ready or blocked for invoicing will be invoiced, so they count against the credit.
        public IEnumerable<OrderRow> CountableOrders
        {
            get { return Orders.Values.Where(o => o.InvReady || o.InvBlocked); }
        }

        public void SetCreditMax(decimal creditMax)
        {
            // The property changes only if the database update did not throw.
            Queries.Execute("UPDATE debtor SET creditmax = @p0 WHERE debtorno = @p1", creditMax, DebtorNo);
            CreditMax = creditMax;
        }

        public override string ToString()
        {
            return $"{DebtorNo} {DebtorName}: creditmax {CreditMax}, calculated {CalculatedCreditMax}, balance {Balance}, overdue {OutstandingAmount}";
        }
    }
}
