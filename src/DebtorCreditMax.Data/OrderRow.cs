/*
 * Represents one sales order and moves it between the invoice-ready and invoice-blocked states;
 * SetFlags updates the salesorder row first and then the properties, so each public method leaves
 * exactly one of the two flags set.
 */
namespace DebtorCreditMax.Data
{
    public class OrderRow
    {
        public string OrderNo { get; set; }
        public decimal OrderAmount { get; set; }
        public bool InvReady { get; set; }
        public bool InvBlocked { get; set; }

        public void RemoveReadyAndSetBlocked()
        {
            SetFlags(false, true);
        }

        public void RemoveInvBlockAndSetReady()
        {
            SetFlags(true, false);
        }

        void SetFlags(bool invReady, bool invBlocked)
        {
            Queries.Execute("UPDATE salesorder SET invready = @p0, invblocked = @p1 WHERE orderno = @p2", invReady, invBlocked, OrderNo);
            InvReady = invReady;
            InvBlocked = invBlocked;
        }

        public override string ToString()
        {
            return $"{OrderNo}: {OrderAmount}";
        }
    }
}
