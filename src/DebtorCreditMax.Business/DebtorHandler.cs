/*
 * Reconciles each debtor's credit limit and order blocking, then reports the results by mail.
 * AdjustDebtors loads debtors through Queries, raises any credit max below the calculated value,
 * and blocks or releases orders against the calculated limit. It returns one log text per debtor.
 * Those texts can feed SendSummaryMail. SendNotificationMail independently mails a templated HTML
 * notice for one debtor when its overdue or credit threshold is exceeded. The shared static
 * _debtorLog makes AdjustDebtors unsuitable for concurrent calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using DebtorCreditMax.Data;
using System.IO;
using System.Text;
using System.Net.Mail;

namespace DebtorCreditMax.Business
{
    public static class DebtorHandler
    {
        static StringBuilder _debtorLog;
        /// <summary>
        /// Writes to the console and to the current debtor's buffer, so _debtorLog must already be
        /// created; AdjustDebtors does this before its first call.
        /// </summary>
        static void log(string str = "")
        {
            System.Console.WriteLine(str);
            _debtorLog.AppendLine(str);
        }

        /// <summary>
        /// Overdue amounts above this value cause blocking in AdjustDebtors and a notification in
        /// SendNotificationMail.
        /// </summary>
        static readonly decimal OutstandingAmountTolerance = 500.00M;

        /// <summary>
        /// With debug set, every decision is logged but no row or order is modified. The credit max
        /// is only ever raised here, never lowered. Without verbose, debtors with no orders are
        /// left out of the result. Dictionary.Add throws if the same DebtorRow appears twice.
        /// </summary>
        public static Dictionary<DebtorRow, string> AdjustDebtors(bool debug, bool verbose = false, string debugDebtor = null)
        {
            var changedDebtors = new Dictionary<DebtorRow, string>();
            _debtorLog = new StringBuilder();

            foreach (var debtor in Queries.GetDebtors(debugDebtor))
            {
                log("====================================");
                log(debtor.Value.ToString());

                if (debtor.Value.CreditMax < debtor.Value.CalculatedCreditMax)
                {
                    log($"Changing creditmax from {debtor.Value.CreditMax} to {debtor.Value.CalculatedCreditMax}");
                    if (!debug)
                    {
                        debtor.Value.SetCreditMax(debtor.Value.CalculatedCreditMax);
                    }
                }
                else
                {
                    log("Not changing creditmax");
                }

                log("------------------------------------");
                log("Looping orders:");

                // Running total of orders that stay ready or are released, in Orders.Values order.
                // Each later order is judged against the balance plus this total, so the iteration
                // order decides which orders fit under the limit.
                var releasedAmount = 0.00M;

                // An overdue amount above the tolerance overrides the limit check, so every ready
                // order is blocked regardless of size.
                if (debtor.Value.OutstandingAmount > OutstandingAmountTolerance)
                {
                    foreach (var o in debtor.Value.Orders.Values)
                    {
                        if (o.InvReady)
                        {
                            log("BLOCKING - " + o);

                            if (!debug)
                            {
                                o.RemoveReadyAndSetBlocked();
                            }
                        }
                        else
                        {
                            log("    NOOP - " + o);
                        }
                    }
                }
                else if (debtor.Value.Balance + debtor.Value.CountableOrders.Sum(p => p.OrderAmount) >= debtor.Value.CalculatedCreditMax && debtor.Value.OutstandingAmount <= OutstandingAmountTolerance)
                {
                    foreach (var o in debtor.Value.Orders.Values)
                    {
                        // Blocked orders add nothing to releasedAmount, leaving headroom for
                        // smaller orders that come later.
                        if (debtor.Value.Balance + releasedAmount + o.OrderAmount >= debtor.Value.CalculatedCreditMax && o.InvReady)
                        {
                            log("BLOCKING - " + o);
                            if (!debug)
                            {
                                o.RemoveReadyAndSetBlocked();
                            }
                        }
                        else if (debtor.Value.Balance + releasedAmount + o.OrderAmount < debtor.Value.CalculatedCreditMax && o.InvBlocked)
                        {
                            log(" RELEASE - " + o);
                            releasedAmount += o.OrderAmount;
                            if (!debug)
                            {
                                o.RemoveInvBlockAndSetReady();
                            }

                        }
                        else if (o.InvReady)
                        {
                            log("    NOOP - " + o);
                            // A ready order that fits counts toward the total, just as a released
                            // one does.
                            releasedAmount += o.OrderAmount;
                        }
                    }
                }
                else if (debtor.Value.Balance < debtor.Value.CalculatedCreditMax && debtor.Value.OutstandingAmount <= OutstandingAmountTolerance)
                {
                    foreach (var o in debtor.Value.Orders.Values)
                    {
                        if (debtor.Value.Balance + releasedAmount + o.OrderAmount < debtor.Value.CalculatedCreditMax && o.InvBlocked)
                        {
                            log(" RELEASE - " + o);
                            releasedAmount += o.OrderAmount;
                            if (!debug)
                            {
                                o.RemoveInvBlockAndSetReady();
                            }

                        }
                        else if (o.InvReady)
                        {
                            log("    NOOP - " + o);
                            releasedAmount += o.OrderAmount;
                        }
                    }
                }
                log("====================================");
                log("");

                if (!verbose)
                {
                    if (debtor.Value.Orders.Count > 0)
                    {
                        changedDebtors.Add(debtor.Value, _debtorLog.ToString());
                    }
                }
                else
                {
                    changedDebtors.Add(debtor.Value, _debtorLog.ToString());
                }

                // Resetting after each debtor keeps each dictionary value limited to that debtor's
                // own log lines.
                _debtorLog = new StringBuilder();
            }

            return changedDebtors;
        }

        /// <summary>
        /// Joins the values, in dictionary order, separated by blank lines. The keys are ignored.
        /// The subject carries the current local time. SmtpClient is created with no settings, so
        /// host and credentials come from the application configuration.
        /// </summary>
        public static void SendSummaryMail(Dictionary<string, string> contentDict)
        {
            using (var mail = new MailMessage("reports@contoso.example", "admin@contoso.example"))
            {
                mail.IsBodyHtml = false;
                mail.Subject = $"Kredit-maks justering {DateTime.Now}";

                foreach (var content in contentDict)
                {
                    mail.Body += $"{content.Value}\r\n\r\n";
                }
                var client = new SmtpClient();
                client.Send(mail);
            }
        }

        public static void SendNotificationMail(DebtorRow debtor, bool debug = false)
        {
            // The credit test here uses a strict greater-than, while AdjustDebtors blocks at
            // greater-than-or-equal. A debtor exactly at the limit gets no mail.
            bool isOutstandingExceeded = debtor.OutstandingAmount > OutstandingAmountTolerance;
            bool isCreditMaxExceeded = debtor.Balance + debtor.CountableOrders.Sum(p => p.OrderAmount) > debtor.CalculatedCreditMax;

            if (!isOutstandingExceeded && !isCreditMaxExceeded)
            {
                return;
            }

            // The image is converted to bytes and attached as a linked resource. The template
            // refers to it through its content id, so the [IMAGE] replacement and ContentId must
            // match.
            var bmp = new Bitmap(Resources.ew);
            // The stream backs the linked resource, so sending has to happen inside this using
            // block.
            using (var imageStream = new MemoryStream((byte[])new ImageConverter().ConvertTo(bmp, typeof(byte[]))))
            {
                var logo = new LinkedResource(imageStream, "image/jpeg")
                {
                    ContentId = "ew.jpg",
                    ContentType = { Name = "ew.jpg" }
                };

                string htmlBody = Resources.Template;
                htmlBody = htmlBody.Replace("[WEBLINK]", "http://portal.contoso.example/customer/saledocuments.aspx");
                // With the custom format #,#.## a zero amount renders as an empty string rather
                // than 0.
                htmlBody = htmlBody.Replace("[CREDITMAX]", String.Format("{0:#,#.##}", debtor.CalculatedCreditMax));
                htmlBody = htmlBody.Replace("[DUE]", String.Format("{0:#,#.##}", debtor.OutstandingAmount));
                // The new-orders figure sums every order, whereas the threshold check above sums
                // only CountableOrders.
                htmlBody = htmlBody.Replace("[NEWORDERSAMOUNT]", String.Format("{0:#,#.##}", debtor.Orders.Sum(p => p.Value.OrderAmount)));
                htmlBody = htmlBody.Replace("[DEBTORBALANCE]", String.Format("{0:#,#.##}", debtor.Balance));
                htmlBody = htmlBody.Replace("[DEBTORNAME]", debtor.DebtorName + "(" + debtor.DebtorNo + ")");
                htmlBody = htmlBody.Replace("[IMAGE]", "cid:ew.jpg");
                htmlBody = htmlBody.Replace("[DEBTOREMAIL]", debtor.Email);

                using (var m = new MailMessage())
                {
                    
                    var av = AlternateView.CreateAlternateViewFromString(htmlBody, null, "text/html");
                    av.LinkedResources.Add(logo);
                    m.AlternateViews.Add(av);

                    // Builds the subject phrase from whichever thresholds were exceeded. When both
                    // are exceeded, the two phrases are joined with an ampersand.
                    var mailType = isOutstandingExceeded ? "forfaldne saldo" : string.Empty;
                    if (mailType.Length > 0 && isCreditMaxExceeded)
                    {
                        mailType += " & overskredne kreditmaks";
                    }
                    else if (isCreditMaxExceeded)
                    {
                        mailType = "overskredne kreditmaks";
                    }

                    m.BodyEncoding = Encoding.UTF8;
                    m.From = new MailAddress("sales@contoso.example", "Salg - Contoso");
                    m.Subject = $"Information vedr. jeres {mailType} hos Contoso.";
                    m.IsBodyHtml = true;
                    m.Body = htmlBody;
                    m.To.Clear();
                    // The debug flag only changes the recipient. Content and the early exit are
                    // the same in both modes.
                    m.To.Add(debug ? new MailAddress("admin@contoso.example") : new MailAddress("credit@contoso.example", "Credit Department"));

                    var client = new SmtpClient();
                    client.Send(m);
                }
            }
        }
    }
}
