/*
 * Runs the cost, approved workhour and invoice steps of TransferAll end to end, along with its
 * error logging and mailing. It then checks how a Dalveren3ToBelnoRa instance parses the cost
 * settings. Each integration test edits the Dalveren 3 and BelnoRa JSON held by a
 * BelnoRaIntegrationRun, transfers, and joins selected columns into strings so that one assertion
 * covers a whole table. RefusingProxy sits between the run and its Dalveren 3 server to refuse one
 * method or to run an action before each call it passes on. SmtpSink receives mail, and FreePort
 * picks the proxy's port. G builds ids from small numbers so both sides can refer to the same
 * GUIDs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElbeDor.Integration.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;
using BelnoRaConfiguration = ElbeDor.Integrations.Configurations.BelnoRa.Configuration;

namespace ElbeDor.Integration.Tests.Jobs
{
    /// <summary>
    /// The BelnoRa jobs costs, approved workhours and invoices, and the error reporting, through TransferAll against the
    /// stand-ins; then the rules they rest on (status handling, pending sent invoices, line splitting, voucher type parsing).
    /// </summary>
    public class CostHourInvoiceTests
    {
        // Sample data of the Dalveren 3 stand-in: the invoice, its hour entry and case, the user Kari.
        private static readonly string Invoice1 = G(18), Hour1 = G(17), Case = G(16), Kari = G(6);

        [Fact]
        public void CostsJobAddsVouchersAndLedgerTransactionsOfTheConfiguredTypesAndAccountsAsItemsOnTheCaseOnce()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Cost items are priced at 50 percent of their cost: the voucher with 1000 before
                // VAT becomes UnitCost 1000 and UnitPrice 500.
                run.Configure("BelnoRaApiCostSalesValuePercentage", "50");
                // With this off, the workhour step adds nothing and table 121 stays absent, as
                // asserted below.
                run.Configure("TransferApprovedWorkHours", "false");
                // Items are matched to this COST product in CostItems.
                run.EditDalveren3(t => ((JArray)t["Products"]).Add(JObject.FromObject(new { GUID = G(103), Code = "COST", Name = "Project cost", IsActive = true, Type = "Product" })));
                run.EditVisma(v =>
                {
                    var tables = v["companies"][0]["tables"];
                    ((JArray)tables["101"]).Add(Row("{4028:3, 4029:'Nordic Supplies AS', 4042:50001}"));
                    tables["150"] = new JArray(Row("{1400:4000, 1401:1}"), Row("{1400:6100, 1401:1}"), Row("{1400:3000, 1401:1}"));
                    tables["151"] = new JArray(Row("{610:1, 612:25}"));
                    // Voucher types 1 and 2 (2 = credit notes), accounts 4000-4999 and 6000-6999 are configured; 3 and account 3000 are not.
                    tables["112"] = new JArray(Voucher(1, 1, 4000, 0, 1250, 1000, "Server hardware", 20240310, "F-100"),
                        Voucher(2, 2, 0, 6100, 250, 200, "Returned cable", 20240312, "K-7"),
                        Voucher(3, 3, 4000, 0, 125, 100, "Type 3", 20240312, "F-101"),
                        Voucher(4, 1, 3000, 0, 500, 400, "Account 3000", 20240313, "F-102"));
                    // Changed before the configured time from which costs come from vouchers: the first transfer takes it from the ledger.
                    tables["111"] = new JArray(Row("{1541:1, 1543:8001, 1545:'F-90', 1546:50001, 1547:'Licences 2023', 1549:-800, 1550:1, 1551:0, 1553:6100, 1555:20231201, 1556:20231220, 1557:900, 1561:5001}"));
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                // Each line reads
                // Description|Quantity|UnitPrice|UnitCost|UnitPriceInBaseCurrency|EventDate; the
                // ledger row's -800 gives quantity 1 at cost 800 and price 400, the type 2 voucher
                // gives quantity -1, and the type 3 and account 3000 vouchers give nothing.
                var expected = new[]
                {
                    "Nordic Supplies AS, F-90, Licences 2023|1|400|800|400|2023-12-01",
                    "Nordic Supplies AS, F-100, Server hardware|1|500|1000|500|2024-03-10",
                    "Nordic Supplies AS, K-7, Returned cable|-1|100|200|100|2024-03-12"
                };
                Assert.Equal(expected, CostItems(run));
                // Approved workhours are turned off.
                Assert.DoesNotContain("workhour", run.LastTransfers());
                // Table 121 is absent, not just empty.
                Assert.Null(run.VismaData["companies"][0]["tables"]["121"]);

                // The vouchers change again in BelnoRa: their items are in Dalveren 3 already.
                var changed = DateTime.UtcNow.AddMinutes(1);
                // 5016 and 5017 are set a minute ahead in UTC as yyyyMMdd and HHmm; HHmm counts
                // only whole minutes, so the lead keeps the new time later than the previous
                // transfer.
                run.EditVisma(v =>
                {
                    foreach (var voucher in v["companies"][0]["tables"]["112"])
                    {
                        voucher["5016"] = int.Parse(changed.ToString("yyyyMMdd"));
                        voucher["5017"] = int.Parse(changed.ToString("HHmm"));
                    }
                });
                Assert.Null(run.TransferAll());

                // Same three items after the second transfer: nothing is added twice.
                Assert.Equal(expected, CostItems(run));
                // Only the type 1 and 2 vouchers on configured accounts qualify, and both already
                // have items, so exactly two skip events.
                Assert.Equal(2, run.Events().Count(e => e.Message.StartsWith("Skipped voucher!")));
            }
        }

        [Fact]
        public void WorkhoursJobAddsApprovedHoursFromTheStartDateAndTheInvoiceTransferGivesThemTheirOrder()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // With this on, a row's description goes on its own text line after the product
                // line instead of on the product line.
                run.Configure("BelnoRaApiOrderLineDescriptionOnOwnLine", "true");
                run.EditDalveren3(t =>
                {
                    var hours = (JArray)t["HourEntries"];
                    // Each hour copies the sample hour and keeps its other fields; 105 is
                    // approved, 106 is not, and 107 is dated before
                    // BelnoRaApiWorkHourTransferStartDate.
                    hours.Add(Hour(hours[0], 105, true, "2024-03-07", 2));
                    hours.Add(Hour(hours[0], 106, false, "2024-03-06", 4));
                    hours.Add(Hour(hours[0], 107, true, "2023-12-15", 1));
                    t["Invoices"][0]["Notes"] = "Thank you for the order";
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                var tables = run.VismaData["companies"][0]["tables"];
                // Not approved and before BelnoRaApiWorkHourTransferStartDate: not transferred. The invoiced hour has the order now.
                Assert.Equal(new[] { Hour1 + "|1|7.5|7.5", G(105) + "|0|2|0" },
                    tables["121"].Select(h => $"{h["30101"]}|{h["30106"]}|{Num(h["30110"])}|{Num(h["30115"])}"));
                // The sample hour, invoiced on Invoice1, gets order 1 in 30106 from the invoice
                // transfer, which logs it as an update of work hour 1; hour 105 keeps 0 there and
                // has 0 in 30115.
                Assert.Contains(run.Events(), e => e.Message == "Updating work hour 'Primary Key number: 1' in BelnoRa.");
                // Notes as text lines with ProductNoForInvoiceNotes and an empty line; descriptions on their own line after each product line.
                Assert.Equal(new[] { "900|Thank you for the order", "|", "300|", "|Requirements analysis", "100|", "|Consulting" },
                    tables["504"].Select(l => $"{l["3002"]}|{l["3003"]}"));
            }
        }

        [Fact]
        public void AWorkhourOnACreditNoteGetsNegativeQuantityTotalPriceAndTotalCost()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Only the flag changes; the negated values follow from it: quantity -7.5 at unit
                // price 1200 gives -7.5 × 1200 = -9000.
                run.EditDalveren3(t => t["Invoices"][0]["IsCreditNote"] = true);

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                var hour = run.VismaData["companies"][0]["tables"]["121"].Single();
                Assert.Equal("-7.5|1200|-9000|-4500", $"{Num(hour["30110"])}|{Num(hour["30111"])}|{Num(hour["30112"])}|{Num(hour["30114"])}");
            }
        }

        [Fact]
        public void InvoicesJobTransfersInvoicesInTheTransferStatusAsOrdersAndBringsInvoiceNumbersAndPaymentsBack()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Longer than the 60-character text column, so it must be split over two lines.
                const string text = "Design workshop with the fleet operations team covering routing, maintenance planning and monthly reporting";
                // Each invoice row then takes its business unit from its MainUserGUID user when it
                // has one, otherwise from the case.
                run.Configure("Dalveren3InvoiceRowBusinessUnitFromUser", "true");
                run.EditDalveren3(t =>
                {
                    ((JArray)t["BusinessUnits"]).Add(JObject.FromObject(new { GUID = G(101), Code = "2", Name = "Oslo", IsActive = true, CurrencyCode = "NOK" }));
                    var per = (JObject)t["Users"][0].DeepClone();
                    per.Merge(JObject.FromObject(new { GUID = G(102), Code = "2", FirstName = "Per", LastName = "Olsen", Email = "per.olsen@example.com", BusinessUnitGUID = G(101) }));
                    ((JArray)t["Users"]).Add(per);
                    // The item's RecurrenceFrequency 30 becomes period key 1 on the first order
                    // line.
                    t["Items"] = new JArray(JObject.FromObject(new { GUID = G(104), Name = "Support", Quantity = 1, CaseGUID = Case, ProductGUID = G(7), RecurrenceFrequency = 30 }));
                    var invoices = (JArray)t["Invoices"];
                    var invoice2 = (JObject)invoices[0].DeepClone();
                    invoice2["GUID"] = G(110);
                    // The first 55 characters of the long text end at "covering"; adding "
                    // routing," would make 64, over 60, so the rest starts a text line whose other
                    // columns are empty.
                    invoice2["InvoiceRows"] = new JArray(
                        InvoiceRow(new[] { G(104) }, null, null, "Hours", "Support subscription", 1, 5000),
                        InvoiceRow(null, null, G(102), "h", text, 3, 1200),
                        InvoiceRow(null, new[] { G(199) }, null, "Hours", "Product unknown to both systems", 1, 300),
                        InvoiceRow(null, null, null, "Hours", "Fleet data migration with cleansing, mapping and post-processing of logs", 1, 900));
                    // A copy left in Draft, a status the step does not transfer, so it never gets
                    // an order or a number.
                    var draft = (JObject)invoices[0].DeepClone();
                    draft["GUID"] = G(114);
                    draft["InvoiceStatus"] = "Draft";
                    invoices.Add(invoice2);
                    invoices.Add(draft);
                });

                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                Assert.Equal(new[] { "Transferred", "Transferred", "Draft" }, run.Dalveren3Data["Invoices"].Select(i => (string)i["InvoiceStatus"]));
                var tables = run.VismaData["companies"][0]["tables"];
                // Orders are numbered 1 and 2 in invoice order, each with its invoice GUID in
                // 2951; the draft has none.
                Assert.Equal(new[] { "1|" + Invoice1, "2|" + G(110) }, tables["110"].Select(o => $"{o["2875"]}|{o["2951"]}"));
                // Order 2: period key 1 for the item's frequency 30, unit 1 for "Hours"; the too long text goes on over a line of its own;
                // the row of user Per gets his business unit Oslo (2), the others the case's (1); an unknown product gives BelnoRaDefaultProductNo.
                Assert.Equal(new[]
                {
                    "100|Support subscription|1|1|1",
                    "100|Design workshop with the fleet operations team covering|0|0|2",
                    "|routing, maintenance planning and monthly reporting|||",
                    "100|Product unknown to both systems|0|1|1",
                    // split after the hyphen, the last break before the column length 60, which stays with the first part
                    "100|Fleet data migration with cleansing, mapping and post-|0|1|1",
                    "|processing of logs|||"
                }, tables["504"].Where(l => (int)l["3000"] == 2).Select(l => $"{l["3002"]}|{l["3003"]}|{l["3005"]}|{l["3006"]}|{l["3020"]}"));

                // BelnoRa invoices both orders; the first is paid in full, the second in part.
                var today = int.Parse(DateTime.UtcNow.ToString("yyyyMMdd"));
                // Each order gets invoice number 7000 plus its order number in 2940 and a cid-
                // reference in 11590; table 113 then holds one row per invoice number, 7001 with 0
                // in 685 and 7002 with 7100.
                run.EditVisma(v =>
                {
                    var t = v["companies"][0]["tables"];
                    foreach (var order in t["110"])
                    {
                        order["2940"] = (7000 + (int)order["2875"]).ToString();
                        order["11590"] = "cid-" + order["2875"];
                        order["2945"] = today;
                        order["2946"] = 2359;
                    }
                    t["113"] = new JArray(Row($"{{680:'7001', 681:'7001', 682:10001, 683:{today}, 684:13500, 685:0, 686:{today}, 687:2359}}"),
                        Row($"{{680:'7002', 681:'7002', 682:10001, 683:{today}, 684:2000, 685:7100, 686:{today}, 687:2359}}"));
                });

                // This transfer brings them back: invoice 1 becomes Paid with 7001, invoice 2 Sent
                // with 7002, the draft neither, and each gets one Payment log entry, the second
                // ending with 7100 written as 7100,00.
                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                var data = run.Dalveren3Data;
                Assert.Equal(new[] { "Paid|7001|cid-1", "Sent|7002|cid-2", "Draft||" },
                    data["Invoices"].Select(i => $"{i["InvoiceStatus"]}|{i["Number"]}|{i["ReferenceNumber"]}"));
                Assert.Equal(new[] { Invoice1 + "|Payment", G(110) + "|Payment" }, data["InvoiceLogEntries"].Select(e => $"{e["InvoiceGUID"]}|{e["Context"]}"));
                Assert.EndsWith("7100,00", (string)data["InvoiceLogEntries"][1]["Message"]);
            }
        }

        [Fact]
        public void ASentInvoiceThatDalveren3RefusesStaysPendingUntilItsNumberIsSet()
        {
            using (var run = new BelnoRaIntegrationRun())
            using (var proxy = new RefusingProxy(run.Server.Url, "SetInvoiceNumber"))
            {
                // Already Transferred, so the step only has to bring back its number, reference
                // and Sent status.
                run.EditDalveren3(t => t["Invoices"][0]["InvoiceStatus"] = "Transferred");
                // Invoiced in BelnoRa long ago: after the first transfer only the pending file brings it up again.
                run.EditVisma(v => v["companies"][0]["tables"]["110"] = new JArray(Row($"{{2875:1, 2872:2, 2951:'{Invoice1}', 2874:10001, 2940:'7001', 11590:'70011', 2945:20240401, 2946:800}}")));
                // The pending list is kept in the configuration folder as integration.pending.xml.
                var pending = Path.Combine(run.ConfigFolder, "integration.pending.xml");

                // Through the proxy, SetInvoiceNumber answers 400: the number is not set, the
                // invoice stays Transferred and its GUID is kept in the pending file.
                Assert.Null(run.TransferAll(proxy.Url));

                Assert.Contains(run.Errors(), e => e.Contains("Could not update invoice number to 7001, reference number to 70011 and/or status to Sent"));
                Assert.Equal("Transferred", (string)run.Dalveren3Data["Invoices"][0]["InvoiceStatus"]);
                Assert.Contains(Invoice1, File.ReadAllText(pending));
                // Before it, an invoice whose order is no longer in BelnoRa: it leaves the pending list and holds up no other.
                File.WriteAllText(pending, File.ReadAllText(pending).Replace("<PendingSentInvoice>", $"<PendingSentInvoice><value>{G(199)}</value>"));

                // Without the proxy the pending invoice gets Sent, 7001 and 70011 and leaves the
                // file; the G(199) entry inserted ahead of it is dropped too.
                Assert.Null(run.TransferAll());

                var invoice = run.Dalveren3Data["Invoices"][0];
                Assert.Equal("Sent|7001|70011", $"{invoice["InvoiceStatus"]}|{invoice["Number"]}|{invoice["ReferenceNumber"]}");
                Assert.DoesNotContain(Invoice1, File.ReadAllText(pending));
                Assert.DoesNotContain(G(199), File.ReadAllText(pending));
            }
        }

        [Fact]
        public void AnExceptionInAStepIsLoggedToTheEventLogAndTheBackedUpLogFileAndMailedThroughTheConfiguredServer()
        {
            using (var run = new BelnoRaIntegrationRun())
            using (var smtp = new SmtpSink())
            {
                // A logs folder beside the configuration folder, created first so the file can be
                // filled beforehand.
                var log = Path.Combine(Path.GetDirectoryName(run.ConfigFolder), "logs", "integration.log");
                Directory.CreateDirectory(Path.GetDirectoryName(log));
                // 2000 characters, over LogMaxSize 1, so this content is moved to
                // integration.log.backup1 before the error is written.
                File.WriteAllText(log, new string('x', 2000));
                run.Configure("LogFilePath", log);
                run.Configure("LogMaxSize", "1");
                run.Configure("MailHost", "127.0.0.1");
                run.Configure("MailPort", smtp.Port.ToString());
                // An empty value makes the invoices step throw its configuration error.
                run.Configure("Dalveren3InvoiceStatusSent", "");

                Assert.Null(run.TransferAll());

                // Assert.Single also requires that just one invoices error is logged; it starts
                // with the company and its number.
                var error = Assert.Single(run.Errors(), e => e.Contains("in transferring of invoices"));
                Assert.StartsWith("EXCEPTION Company 1 (Sample Company AS):  in transferring of invoices: Please, add value for Dalveren3InvoiceStatusSent to configuration.", error);
                Assert.Contains("in transferring of invoices: Please, add value for Dalveren3InvoiceStatusSent", File.ReadAllText(log));
                Assert.Equal(new string('x', 2000), File.ReadAllText(log + ".backup1"));
                // The step's last transfer time stays, so the next transfer tries it again; the other steps went on.
                Assert.DoesNotContain("invoice", run.LastTransfers());
                Assert.Contains("workhour", run.LastTransfers());
                // The mail went to the configured server; on every port but 25 the mail client asks it for TLS, which this one
                // does not have, so sending fails and that failure is logged in turn.
                Assert.Equal("STARTTLS", smtp.Received.ElementAtOrDefault(1));
                Assert.Contains(run.Errors(), e => e.Contains("in sending e-mail") && e.Contains("Server does not support secure connections."));
            }
        }

        [Fact]
        public void WhenBelnoRaCannotBeReachedDuringATransferEachStepLogsItsErrorWithTheCompanyReadAtTheStart()
        {
            using (var run = new BelnoRaIntegrationRun())
            using (var proxy = new RefusingProxy(run.Server.Url, null, () => File.WriteAllText(run.VismaDataFile, File.ReadAllText(run.VismaDataFile).Replace("sample-password", "changed-password"))))
            {
                // The first transfer goes straight to the server, without the proxy.
                Assert.Null(run.TransferAll());
                // From the first call to Dalveren 3 in the next transfer on, Visma Business denies access.
                Assert.Null(run.TransferAll(proxy.Url));

                // With refusedMethod null no path matches, so every call is passed on after onCall
                // rewrites the password in the data file; each step's error still names the
                // company, and the run still ends with its completion event.
                Assert.Contains(run.Errors(), e => e.StartsWith("EXCEPTION Company 1 (Sample Company AS):  in transferring of business units:") && e.Contains("Access denied"));
                Assert.StartsWith("Transferring completed, Company 1 (Sample Company AS).", run.Events().Last().Message);
            }
        }

        [Fact]
        public void ALogFilePathWithoutAFolderIsAFileInTheWorkingDirectory()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // A bare file name with a random GUID, relative to the working directory and
                // deleted in finally.
                var log = Guid.NewGuid() + ".log";
                run.Configure("LogFilePath", log);
                try
                {
                    Assert.Null(run.TransferAll());

                    Assert.Contains("Transferring completed, Company 1 (Sample Company AS).", File.ReadAllText(log));
                }
                finally
                {
                    File.Delete(log);
                }
            }
        }

        [Fact]
        public void VoucherTypesAccountsAndDescriptionFieldsAreParsedFromTheConfiguration()
        {
            // A temporary file with an empty appSettings section, enough for AppSettingsFile to
            // read.
            var file = Path.GetTempFileName();
            try
            {
                File.WriteAllText(file, "<?xml version=\"1.0\"?><configuration><appSettings /></configuration>");
                var costs = new Dalveren3ToBelnoRa(new AppSettingsFile(file), new BelnoRaConfiguration
                {
                    BelnoRaApiCostVoucherTypes = " 1, 3 - 5 ",
                    BelnoRaApiCostCreditNoteVoucherTypes = "5,7",
                    BelnoRaApiCostAccountNumbers = "4000-4002,6100",
                    BelnoRaApiCostItemDescription = "[SupplierNo], [InvoiceNo], [AdditionalText]"
                });
                // " 1, 3 - 5 " gives 1, 3, 4 and 5 with spaces ignored; TransferVoucherTypes adds
                // the credit note types 5 and 7 without repeating 5.
                Assert.Equal(new long[] { 1, 3, 4, 5, 7 }, costs.TransferVoucherTypes);
                Assert.True(costs.IsCreditNoteVoucherType(7));
                Assert.False(costs.IsCreditNoteVoucherType(3));
                // Ranges expand inclusively: 4000-4002 gives three numbers.
                Assert.Equal(new long[] { 4000, 4001, 4002, 6100 }, costs.TransferAccountNumbers);
                // Six flags in a fixed field order; the three fields named set positions 0, 3 and
                // 5.
                Assert.Equal(new[] { true, false, false, true, false, true }, costs.ItemDescriptionFields);

                // The fields are taken in their fixed order only: a field named before an earlier one hides it.
                var unordered = new Dalveren3ToBelnoRa(new AppSettingsFile(file), new BelnoRaConfiguration { BelnoRaApiCostItemDescription = "[Text], [SupplierName]" });
                Assert.Equal(new[] { false, false, false, false, true, false }, unordered.ItemDescriptionFields);
                var wrong = new Dalveren3ToBelnoRa(new AppSettingsFile(file), new BelnoRaConfiguration { BelnoRaApiCostVoucherTypes = "1;2" });
                // A semicolon is no separator; the FormatException comes when VoucherTypes is
                // read, not from the constructor.
                Assert.Throws<FormatException>(() => wrong.VoucherTypes);
            }
            finally
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The number is padded to 12 digits: G(16) gives "d3000000-0000-4000-8000-000000000016".
        /// </summary>
        private static string G(int n) => "d3000000-0000-4000-8000-" + n.ToString("D12");

        /// <summary>
        /// Invariant culture, so decimals print with a point, e.g. 7.5; a missing token gives an
        /// empty string, as in the text lines' empty columns.
        /// </summary>
        private static string Num(JToken value) => value == null ? "" : ((decimal)value).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// JObject.Parse accepts the single quotes and unquoted numeric keys the tests write.
        /// </summary>
        private static JObject Row(string json) => JObject.Parse(json);

        /// <summary>
        /// 5003 is 9000 plus the voucher number; every voucher has 50001 in 5006 and the same
        /// 5016/5017 pair until a test sets them again.
        /// </summary>
        private static JObject Voucher(int no, int type, int debit, int credit, decimal amount, decimal amountExcludingVat, string text, int date, string invoiceNo) =>
            Row($"{{5000:{no}, 5003:{9000 + no}, 5005:'{invoiceNo}', 5006:50001, 5007:{amount}, 5008:{amountExcludingVat}, 5009:'{text}', 5011:{type}, " +
                $"5012:{debit}, 5013:{credit}, 5015:{date}, 5016:20240315, 5017:1200, 5021:5001}}");

        private static JObject Hour(JToken sample, int no, bool approved, string date, decimal quantity)
        {
            // A deep copy, so the sample hour stays as it was; clearing InvoiceGUID and
            // InvoiceQuantity keeps the new hour off the sample invoice.
            var hour = (JObject)sample.DeepClone();
            hour.Merge(JObject.FromObject(new { GUID = G(no), IsApproved = approved, EventDate = date + "T00:00:00", Quantity = quantity, Description = "Hour " + no }));
            hour["InvoiceGUID"] = null;
            hour["InvoiceQuantity"] = null;
            return hour;
        }

        /// <summary>
        /// Each row gets a fresh random GUID and the sample case; a null item, product or user list
        /// becomes an empty array, and MainUserGUID is the given user or null.
        /// </summary>
        private static JObject InvoiceRow(string[] items, string[] products, string user, string unit, string text, decimal quantity, decimal price) =>
            JObject.FromObject(new
            {
                GUID = Guid.NewGuid().ToString(), ProductGUIDs = products ?? new string[0], ItemGUIDs = items ?? new string[0], TravelExpenseGUIDs = new string[0],
                UserGUIDs = user == null ? new string[0] : new[] { user }, HourGUIDs = new string[0], MainCaseGUID = Case, MainCaseName = "Fleet system upgrade",
                MainUserGUID = user, quantityUnitCode = unit, EventDate = "2024-03-05T00:00:00", articleName = text, deliveredQuantity = quantity,
                rowUnitPrice = price, rowCostAmount = 0
            });

        /// <summary>
        /// Only items with product code COST, name Project cost and the sample case, in stored
        /// order, as one string each.
        /// </summary>
        private static IEnumerable<string> CostItems(BelnoRaIntegrationRun run) =>
            run.Dalveren3Data["Items"].Where(i => (string)i["ProductCode"] == "COST" && (string)i["Name"] == "Project cost" && (string)i["CaseGUID"] == Case)
                .Select(i => $"{i["Description"]}|{Num(i["Quantity"])}|{Num(i["UnitPrice"])}|{Num(i["UnitCost"])}|{Num(i["UnitPriceInBaseCurrency"])}|{(DateTime)i["EventDate"]:yyyy-MM-dd}").ToArray();

        /// <summary>
        /// Passes the Dalveren 3 API on to the stand-in but answers one method with 400, as a Dalveren 3 that refuses it;
        /// runs <paramref name="onCall"/> before each call it passes on.
        /// </summary>
        private sealed class RefusingProxy : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public RefusingProxy(string target, string refusedMethod, Action onCall = null)
            {
                // A loopback prefix on a port that FreePort found free.
                Url = $"http://127.0.0.1:{FreePort()}/";
                _listener.Prefixes.Add(Url);
                _listener.Start();
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        try
                        {
                            var context = _listener.GetContext();
                            byte[] body;
                            using (var input = new MemoryStream())
                            {
                                context.Request.InputStream.CopyTo(input);
                                body = input.ToArray();
                            }
                            // The 400 answer with a lock message is sent only for the refused
                            // method; every other call replaces it.
                            var status = 400;
                            var answer = System.Text.Encoding.UTF8.GetBytes("Invoice is locked by another user");
                            // The path is compared without slashes to the method name; a null
                            // refusedMethod matches no path, so every call is passed on.
                            if (context.Request.Url.AbsolutePath.Trim('/') != refusedMethod)
                            {
                                // onCall runs before the forward, so its change is already visible
                                // to the call it precedes.
                                onCall?.Invoke();
                                using (var client = new WebClient())
                                {
                                    client.Headers["ApiKey"] = context.Request.Headers["ApiKey"];
                                    client.Headers[HttpRequestHeader.ContentType] = context.Request.ContentType;
                                    try
                                    {
                                        // UploadData posts the same body to the same path on the
                                        // target, so target must end with a slash.
                                        answer = client.UploadData(target + context.Request.Url.AbsolutePath.TrimStart('/'), body);
                                        status = 200;
                                    }
                                    catch (WebException e) when (e.Response is HttpWebResponse response)
                                    {
                                        // An error status from the target is passed back with its
                                        // body; failures without a response reach the outer catch
                                        // and the loop goes on.
                                        status = (int)response.StatusCode;
                                        answer = System.Text.Encoding.UTF8.GetBytes(new StreamReader(response.GetResponseStream()).ReadToEnd());
                                    }
                                }
                            }
                            context.Response.StatusCode = status;
                            context.Response.OutputStream.Write(answer, 0, answer.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public string Url { get; }

            /// <summary>
            /// Closing the listener makes GetContext throw and IsListening false, which ends the
            /// thread.
            /// </summary>
            public void Dispose() => _listener.Close();
        }

        /// <summary>A plain SMTP server on 127.0.0.1 without TLS that keeps the lines it was sent.</summary>
        private sealed class SmtpSink : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free port, read back through Port.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            private readonly List<string> _received = new List<string>();

            public SmtpSink()
            {
                _listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        // Serves one connection at a time, reading line by line until the client
                        // closes it.
                        while (true)
                        {
                            using (var client = _listener.AcceptTcpClient())
                            using (var stream = client.GetStream())
                            using (var reader = new StreamReader(stream))
                            using (var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" })
                            {
                                writer.WriteLine("220 sink");
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    lock (_received)
                                        _received.Add(line);
                                    // Answers by prefix: 454 to STARTTLS, 354 to DATA, 221 to QUIT
                                    // and 250 to anything else, message lines after DATA included.
                                    writer.WriteLine(line.StartsWith("STARTTLS") ? "454 TLS not available" : line.StartsWith("DATA") ? "354 go on" : line.StartsWith("QUIT") ? "221 bye" : "250 ok");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }) { IsBackground = true }.Start();
            }

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

            public string[] Received
            {
                get
                {
                    // Copied under the lock, since the server thread adds lines at the same time.
                    lock (_received)
                        return _received.ToArray();
                }
            }

            /// <summary>
            /// Stop makes AcceptTcpClient throw, ending the thread through its catch.
            /// </summary>
            public void Dispose() => _listener.Stop();
        }

        private static int FreePort()
        {
            // Binds port 0 and releases it again, returning the number the system chose.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
