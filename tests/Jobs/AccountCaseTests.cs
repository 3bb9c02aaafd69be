/*
 * Exercises the BelnoRa account and case jobs end to end through BelnoRaIntegrationRun, then calls
 * private rules of Dalveren3ToBelnoRa directly through reflection. The end-to-end tests edit the
 * Dalveren 3 tenant and the Visma company tables as JObjects between TransferAll calls, then read
 * both back afterwards. Dalveren 3 edits get a fresh ChangedUtc and Visma edits a current date and
 * time stamp, so the edited entities carry a change time later than the earlier transfer. Call
 * picks a private instance method by name and argument types and rethrows the inner exception, so
 * Assert.Throws sees the transferrer's own exceptions.
 */
using System;
using System.Linq;
using System.Reflection;
using ElbeDor.Integration.Tests.Support;
using Newtonsoft.Json.Linq;
using Xunit;
using Account = ElbeDor.Connector.Dalveren3.Dalveren3Api.Account;
using Address = ElbeDor.Connector.Dalveren3.Dalveren3Api.Address;
using Customer = ElbeDor.Connector.BelnoRa.Entities.Customer;
using VismaAddress = ElbeDor.Connector.BelnoRa.Entities.Address;

namespace ElbeDor.Integration.Tests.Jobs
{
    /// <summary>
    /// The BelnoRa jobs accounts ↔ customers and cases ↔ projects through TransferAll against the stand-ins, then the rules
    /// they rest on (address lines, content comparison, account groups ↔ account sets, masters) on the transferrer itself.
    /// </summary>
    public class AccountCaseTests
    {
        // Sample data of the Dalveren 3 stand-in.
        private const string Fjord = "d3000000-0000-4000-8000-000000000010", Kari = "d3000000-0000-4000-8000-000000000006",
            Bergen = "d3000000-0000-4000-8000-000000000005", Won = "d3000000-0000-4000-8000-000000000015",
            English = "d3000000-0000-4000-8000-000000000004", CustomerGroups = "d3000000-0000-4000-8000-000000000011",
            KeyCustomers = "d3000000-0000-4000-8000-000000000012", Ola = "d3000000-0000-4000-8000-000000000014";

        /// <summary>
        /// GUIDs of an account group and a business unit that the tests add themselves; they are
        /// not part of the sample data.
        /// </summary>
        private const string Partners = "d9000000-0000-4000-8000-0000000000a0", Oslo = "d9000000-0000-4000-8000-000000000f01";

        // TransferParty of the BelnoRa integration (the Visma Global integration has its own of the same name).
        private static readonly object BelnoRaParty = Enum.Parse(typeof(Dalveren3ToBelnoRa).Assembly.GetType("ElbeDor.Integration.TransferParty"), "BelnoRa"),
            Dalveren3Party = Enum.Parse(typeof(Dalveren3ToBelnoRa).Assembly.GetType("ElbeDor.Integration.TransferParty"), "Dalveren3");

        /// <summary>
        /// Covers three transfers: a first one to settle both sides, Dalveren 3 edits carried to
        /// Visma, then Visma edits carried back.
        /// </summary>
        [Fact]
        public void AccountsJobTransfersNewAndChangedAccountsAndCustomersBothWaysWithAddressesContactsAndAccountSets()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                // Account sets and operators must exist in Visma before any account is mapped, or
                // mapping the groups to account sets by name fails.
                run.EditVisma(AddAccountSetsAndAutoInvoiceOperators);
                // Partners is placed under the customer groups parent, so its name is matched
                // against the Visma account sets like the key customers group.
                run.EditDalveren3(t => Add(t, "AccountGroups", new { GUID = Partners, ParentGUID = CustomerGroups, Name = "Partners", MemberAccountGUIDs = new string[0] }));
                // A first transfer with no edits brings both sides level, so the following
                // transfer deals with the later edits.
                Assert.Null(run.TransferAll());

                // Dalveren 3: two new accounts, a changed one, and one whose billing address is in a country Visma Business does not have.
                run.EditDalveren3(t =>
                {
                    // AddAccount returns the company GUID, which the addresses below reference
                    // through CompanyGUID. The fourth argument overrides account fields and the
                    // fifth overrides company fields.
                    var nordlys = AddAccount(t, "d9000000-0000-4000-8000-000000000a01", 20002, "Nordlys Energi AS",
                        new { LanguageGUID = English, PaymentTerm = 30, eInvoiceOperator = "E204503", eInvoiceAddress = "003712345678" }, new { Email = "post@nordlys.example.com" });
                    // A billing address of two lines joined by \n, expected to come out as two
                    // separate billing lines in Visma.
                    Add(t, "Addresses", new { GUID = "d9000000-0000-4000-8000-000000000b01", CompanyGUID = nordlys, Addressline = "Postboks 12\nSandnes sentrum", PostalCode = "4301", City = "Sandnes", CountryGUID = "d3000000-0000-4000-8000-000000000002", IsBillingAddress = true });
                    Add(t, "Addresses", new { GUID = "d9000000-0000-4000-8000-000000000b02", CompanyGUID = nordlys, Addressline = "Havnegata 3", PostalCode = "4306", City = "Sandnes", CountryGUID = "d3000000-0000-4000-8000-000000000002", IsBillingAddress = false });
                    Add(t, "Contacts", new { GUID = "d9000000-0000-4000-8000-000000000e01", AccountGUID = "d9000000-0000-4000-8000-000000000a01", FirstName = "Siri", LastName = "Berg", JobTitle = "CEO", IsActive = true, CommunicationMethods = new[] { new { Type = "EmailAddress", Value = "siri@nordlys.example.com" } } });
                    var vestland = AddAccount(t, "d9000000-0000-4000-8000-000000000a02", 20003, "Vestland Bygg AS", null, null);
                    // Three lines joined by \n, expected as three separate lines on the Visma
                    // side.
                    Add(t, "Addresses", new { GUID = "d9000000-0000-4000-8000-000000000b03", CompanyGUID = vestland, Addressline = "c/o Regnskap\nLonevaagen 7\nBygg 2", PostalCode = "5229", City = "Kalandseid", CountryGUID = "d3000000-0000-4000-8000-000000000002", IsBillingAddress = true });
                    // Group membership is what gives each new account its account set: key
                    // customers for the first, Partners for the second.
                    Members(t, KeyCustomers).Add("d9000000-0000-4000-8000-000000000a01");
                    Members(t, Partners).Add("d9000000-0000-4000-8000-000000000a02");
                    // Update merges the new values and restamps ChangedUtc, so the existing
                    // account and its company count as changed.
                    Update(Find(t, "Accounts", "GUID", Fjord), new { Name = "Fjord Shipping ASA", PaymentTerm = 30 });
                    Update(Find(t, "Companies", "GUID", "d3000000-0000-4000-8000-000000000009"), new { Name = "Fjord Shipping ASA", Email = "invoice@fjordshipping.example.com" });
                    // The new country exists only in Dalveren 3, so the account whose billing
                    // address is there fails with the two errors checked below.
                    Add(t, "Countries", new { GUID = "d9000000-0000-4000-8000-0000000000c1", Name = "Sweden", IsoCodea2 = "SE" });
                    var gota = AddAccount(t, "d9000000-0000-4000-8000-000000000a03", 20004, "Gota Handel AB", null, null);
                    Add(t, "Addresses", new { GUID = "d9000000-0000-4000-8000-000000000b04", CompanyGUID = gota, Addressline = "Kungsgatan 1", City = "Goteborg", CountryGUID = "d9000000-0000-4000-8000-0000000000c1", IsBillingAddress = true });
                });

                Assert.Null(run.TransferAll());

                // Messages about sending e-mail are left out, so only transfer errors are counted.
                var errors = run.Errors().Where(e => !e.Contains("in sending e-mail")).ToArray();
                Assert.Equal(2, errors.Length);
                // Both the account and its address fail on the lookup by ISO code SE; the pattern
                // accepts either message.
                Assert.All(errors, e => Assert.Matches(@"Could not transfer (account \(Number:'\d+' Name:'Gota Handel AB'\)|address 'Kungsgatan 1') to Business: Could not find a country SE from Business\.", e));
                var visma = run.VismaData;
                var dalveren = run.Dalveren3Data;

                // Company data, billing address lines, delivery address, contact, account set, operator, terms, language; Visma Business numbers the customer.
                var nordlysCustomer = Row(visma, "101", 4081, "d9000000-0000-4000-8000-000000000a01");
                Assert.Equal(new object[] { "Nordlys Energi AS", "post@nordlys.example.com", 44L, 2L, 1L, 1L, "003712345678", 1L, "Postboks 12", "Sandnes sentrum", "d9000000-0000-4000-8000-000000000b01" },
                    Values(nordlysCustomer, 4029, 4039, 4037, 4044, 4051, 4093, 4094, 4052, 4030, 4031, 4082));
                // The number Visma gave the customer must be written back as the Dalveren 3
                // account's Number.
                Assert.Equal(nordlysCustomer["4041"].Value<long>(), Find(dalveren, "Accounts", "GUID", "d9000000-0000-4000-8000-000000000a01")["Number"].Value<long>());
                // The delivery address is its own row in table 101, tied to the customer by a
                // column holding the customer's column 4028 value.
                Assert.Equal(new object[] { nordlysCustomer["4028"].Value<long>(), "Havnegata 3" }, Values(Row(visma, "101", 4081, "d9000000-0000-4000-8000-000000000b02"), 6476, 4030));
                Assert.Equal(new object[] { nordlysCustomer["4028"].Value<long>(), "Siri Berg", "CEO" }, Values(Row(visma, "101", 4081, "d9000000-0000-4000-8000-000000000e01"), 4097, 4029, 4098));
                Assert.Equal(new object[] { 2L, "c/o Regnskap", "Lonevaagen 7", "Bygg 2" }, Values(Row(visma, "101", 4081, "d9000000-0000-4000-8000-000000000a02"), 4051, 4030, 4031, 4032));
                Assert.Equal(new object[] { "Fjord Shipping ASA", "invoice@fjordshipping.example.com", 2L }, Values(Row(visma, "101", 4081, Fjord), 4029, 4039, 4044));
                // The failed account still has a row, because the indexer on a null Row would
                // throw, but its address line stays empty.
                Assert.True(string.IsNullOrEmpty((string)Row(visma, "101", 4081, "d9000000-0000-4000-8000-000000000a03")["4030"]));

                // Visma Business: two new customers (with a delivery address and a contact) and a changed one.
                run.EditVisma(v =>
                {
                    // Rows creates table 101 if it is missing.
                    var associates = Rows(v, "101");
                    // The first argument of VismaRow is the stamp column; the rest are column and
                    // value pairs. The new customer row has no GUID column, so the transfer must
                    // create the Dalveren 3 account and write its GUID back.
                    associates.Add(VismaRow(4127, 4028, 15, 4041, 10005, 4029, "Havbris Fiskeri AS", 4043, 1, 4037, 44, 4044, 2, 4051, 2, 4093, 1, 4094, "003798765432",
                        4052, 1, 4030, "Kaia 5", 4031, "Bygg B", 4034, "9008", 4035, "Tromso", 4036, 47));
                    // The delivery address and the contact point at customer 15 through the same
                    // value the customer row holds in column 4028.
                    associates.Add(VismaRow(4127, 4028, 16, 6476, 15, 4030, "Fiskerikaia 9", 4034, "9010", 4035, "Tromso", 4036, 47));
                    associates.Add(VismaRow(4127, 4028, 17, 4097, 15, 4029, "Anne Lie", 4098, "CFO", 4037, 47, 4039, "anne@havbris.example.com"));
                    associates.Add(VismaRow(4127, 4028, 18, 4041, 10006, 4029, "Tromso Tre AS", 4043, 1, 4037, 47, 4044, 1, 4051, 1, 4030, "Skogveien 1", 4036, 47));
                    // Stamp marks the existing row as changed, then Merge overwrites only the
                    // listed columns.
                    Stamp(Row(v, "101", 4041, 10000), 4127).Merge(VismaRow(4127, 4029, "Sample Customer Norge AS", 4031, "Postboks 77", 4044, 2));
                });

                Assert.Null(run.TransferAll());

                Assert.Equal(errors.Length, run.Errors().Count(e => !e.Contains("in sending e-mail")));
                visma = run.VismaData;
                dalveren = run.Dalveren3Data;
                // The new customer is found by the number it was given, because its GUID only
                // exists after this transfer.
                var havbrisCustomer = Row(visma, "101", 4041, 10005);
                var havbris = Find(dalveren, "Accounts", "Number", 10005);
                Assert.Equal((string)havbris["GUID"], (string)havbrisCustomer["4081"]);
                // The new Visma row carries no operator code, so "E204503" can only have come from
                // the operator rows added by AddAccountSetsAndAutoInvoiceOperators.
                Assert.Equal(new object[] { "Havbris Fiskeri AS", "E204503", "003798765432", English, 30L, Kari }, Values(havbris, "Name", "eInvoiceOperator", "eInvoiceAddress", "LanguageGUID", "PaymentTerm", "AccountOwnerUserGUID"));
                // The account set chosen on the Visma row must turn into membership of the group
                // of the same name.
                Assert.Contains((string)havbris["GUID"], Members(dalveren, Partners).Values<string>());
                // The two billing lines come back as one Addressline joined by \n, and that
                // address is flagged as billing.
                Assert.Equal(new object[] { "Kaia 5\nBygg B", true }, Values(Find(dalveren, "Addresses", "GUID", (string)havbrisCustomer["4082"]), "Addressline", "IsBillingAddress"));
                Assert.Equal("Fiskerikaia 9", (string)Find(dalveren, "Addresses", "GUID", (string)Row(visma, "101", 4028, 16)["4081"])["Addressline"]);
                Assert.Equal(new object[] { "Anne", "Lie", havbris["GUID"].ToString() }, Values(Find(dalveren, "Contacts", "GUID", (string)Row(visma, "101", 4028, 17)["4081"]), "FirstName", "LastName", "AccountGUID"));
                Assert.Contains((string)Find(dalveren, "Accounts", "Number", 10006)["GUID"], Members(dalveren, KeyCustomers).Values<string>());
                Assert.Equal(new object[] { "Sample Customer Norge AS", 30L }, Values(Find(dalveren, "Accounts", "Number", 10000), "Name", "PaymentTerm"));
                // Merge replaced only the second billing line, so the first line kept from the
                // sample data is still joined in front of it.
                Assert.Equal("Kundeveien 2\nPostboks 77", (string)Find(dalveren, "Addresses", "GUID", (string)Row(visma, "101", 4041, 10000)["4082"])["Addressline"]);
            }
        }

        /// <summary>
        /// First with CaseMaster "Dalveren 3", sending cases to projects, then with Master
        /// "BelnoRa" and no CaseMaster, sending projects to cases.
        /// </summary>
        [Fact]
        public void CasesJobTransfersWonCasesToProjectsAndProjectsToCasesInTheDirectionOfTheMasters()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                Assert.Null(run.TransferAll());

                // CaseMaster "Dalveren 3": new won and internal cases, a case not won, a changed case and one in a currency Visma Business does not have.
                run.EditDalveren3(t =>
                {
                    // A second business unit, so moving case 5001 to it shows up as a change on
                    // the project.
                    Add(t, "BusinessUnits", new { GUID = Oslo, Code = "2", Name = "Oslo", IsActive = true, CurrencyCode = "NOK" });
                    // A sales process that is not won: cases in it reach Visma only when they are
                    // internal, as 5003 against 5004 shows.
                    Add(t, "SalesProcesses", new { GUID = "d9000000-0000-4000-8000-000000000f03", Name = "Lead", IsWon = false });
                    AddCase(t, "d9000000-0000-4000-8000-000000000d02", 5002, "Wind farm monitoring", Oslo, Won, new { InternalName = "WFM" });
                    // An internal case that fails (a currency Visma Business does not have) holds up neither the next one nor the projects.
                    AddCase(t, "d9000000-0000-4000-8000-000000000d06", 5006, "Internal pilot", Bergen, "d9000000-0000-4000-8000-000000000f03", new { IsInternal = true, CurrencyShortform = "SEK" });
                    AddCase(t, "d9000000-0000-4000-8000-000000000d03", 5003, "Internal tooling", Bergen, "d9000000-0000-4000-8000-000000000f03", new { IsInternal = true });
                    AddCase(t, "d9000000-0000-4000-8000-000000000d04", 5004, "Maybe next year", Bergen, "d9000000-0000-4000-8000-000000000f03", null);
                    AddCase(t, "d9000000-0000-4000-8000-000000000d05", 5005, "Swedish pilot", Bergen, Won, new { CurrencyShortform = "SEK" });
                    // Renaming and moving the existing case restamps it, so its project is
                    // expected to be updated.
                    Update(Find(t, "Cases", "CaseNumber", 5001), new { Name = "Fleet system upgrade phase 2", BusinessUnitGUID = Oslo });
                });

                Assert.Null(run.TransferAll());

                var visma = run.VismaData;
                Assert.Equal(new object[] { "Fleet system upgrade phase 2", 2L }, Values(Row(visma, "132", 20200, 5001), 20201, 20211));
                Assert.Equal(new object[] { "d9000000-0000-4000-8000-000000000d02", "WFM", 10001L, 2L, 1L }, Values(Row(visma, "132", 20200, 5002), 20231, 20232, 20204, 20211, 20205));
                Assert.NotNull(Row(visma, "132", 20200, 5003));
                // Case 5004 is neither won nor internal, and case 5005 fails on its currency and
                // is reported in the errors instead.
                Assert.Null(Row(visma, "132", 20200, 5004));
                Assert.Null(Row(visma, "132", 20200, 5005));
                Assert.Contains(run.Errors(), e => e.Contains("Could not transfer case (Number:'5005' Name:'Swedish pilot') to Business: Currency SEK could not be found from Business."));
                Assert.Contains(run.Errors(), e => e.Contains("Could not transfer case (Number:'5006' Name:'Internal pilot') to Business: Currency SEK could not be found from Business."));
                // The failed cases do not stop the case step from recording its last transfer
                // time.
                Assert.Contains("case", run.LastTransfers());

                // Master "BelnoRa" without CaseMaster: new projects, a changed one, one without Guid whose case exists and one in an unknown currency.
                run.Configure("Master", "BelnoRa");
                // The BelnoRa configuration sits in the Dalveren 3 tenant under
                // configurations.belnora, so the key is removed there.
                run.EditDalveren3(t => ((JObject)t["configurations"]["belnora"]).Remove("CaseMaster"));
                run.EditVisma(v =>
                {
                    var projects = Rows(v, "132");
                    // Projects 6001 and 6002 are new, 5004 already exists as a case that never
                    // became a project, and 6003 carries currency 99, which Visma does not know.
                    projects.Add(VismaRow(20207, 20200, 6001, 20201, "Harbour crane service", 20204, 10001, 20211, 1, 20205, 1, 20203, 1, 20232, "HCS"));
                    projects.Add(VismaRow(20207, 20200, 6002, 20201, "Sawmill automation", 20204, 10000, 20211, 2, 20205, 1, 20203, 1));
                    projects.Add(VismaRow(20207, 20200, 5004, 20201, "Maybe in 2027", 20204, 10001, 20211, 1, 20205, 1, 20203, 1));
                    projects.Add(VismaRow(20207, 20200, 6003, 20201, "Bad currency", 20204, 10001, 20211, 1, 20205, 1, 20203, 99));
                    // Restamping the project of case 5002 and renaming it must carry the new name
                    // back to the case.
                    Stamp(Row(v, "132", 20200, 5002), 20207)["20201"] = "Wind farm monitoring 2027";
                });

                Assert.Null(run.TransferAll());

                visma = run.VismaData;
                var dalveren = run.Dalveren3Data;
                var crane = Find(dalveren, "Cases", "CaseNumber", 6001);
                Assert.Equal(new object[] { "Harbour crane service", Fjord, Kari, Bergen, "NOK" }, Values(crane, "Name", "AccountGUID", "CaseOwnerUserGUID", "BusinessUnitGUID", "CurrencyShortform"));
                // The GUID of the new case is written back into the project row.
                Assert.Equal((string)crane["GUID"], (string)Row(visma, "132", 20200, 6001)["20231"]);
                var sawmill = Find(dalveren, "Cases", "CaseNumber", 6002);
                // The project refers to customer 10000, and the case must get that customer's
                // Dalveren 3 GUID as its account.
                Assert.Equal(new object[] { (string)Row(visma, "101", 4041, 10000)["4081"], Oslo }, Values(sawmill, "AccountGUID", "BusinessUnitGUID"));
                Assert.Equal((string)sawmill["GUID"], (string)Row(visma, "132", 20200, 6002)["20231"]);
                Assert.Equal("Wind farm monitoring 2027", (string)Find(dalveren, "Cases", "CaseNumber", 5002)["Name"]);
                // Project 5004 had no GUID, so it is linked to the existing case with the same
                // number and gets that case's GUID.
                Assert.Equal("d9000000-0000-4000-8000-000000000d04", (string)Row(visma, "132", 20200, 5004)["20231"]);
                Assert.Equal("Maybe in 2027", (string)Find(dalveren, "Cases", "CaseNumber", 5004)["Name"]);
                // The project with the unknown currency creates no case and only logs the error
                // below.
                Assert.Null(Find(dalveren, "Cases", "CaseNumber", 6003));
                Assert.Contains(run.Errors(), e => e.Contains("Could not transfer project (Number:'6003' Name:'Bad currency') to Dalveren: Currency 99 could not be found from Business."));
            }
        }

        [Fact]
        public void AContactWhoseEmailChangesInBelnoRaHasTheNewEmailInPlaceOfTheOldInDalveren3()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                Assert.Null(run.TransferAll());
                // Only the contact row is restamped, and only its e-mail column is replaced.
                run.EditVisma(v => Stamp(Row(v, "101", 4081, Ola), 4127)["4039"] = "ola@fjordshipping.example.com");

                // A second transfer right after the first shows whether the change is sent back to
                // Visma.
                Assert.Null(run.TransferAll());
                Assert.Null(run.TransferAll());

                Assert.Empty(run.Errors());
                var methods = Find(run.Dalveren3Data, "Contacts", "GUID", Ola)["CommunicationMethods"];
                // The values are sorted so the order does not matter; the old e-mail must be gone
                // and the phone number kept.
                Assert.Equal(new[] { "EmailAddress|ola@fjordshipping.example.com", "Phone|+47 55 00 00 02" }, methods.Select(m => $"{m["Type"]}|{m["Value"]}").OrderBy(m => m));
                // The next transfer finds both sides equal: nothing goes back to BelnoRa.
                Assert.DoesNotContain(run.Events(), e => e.Message == "Updating contact 'Ola Hansen' in BelnoRa.");
                Assert.Equal("ola@fjordshipping.example.com", (string)Row(run.VismaData, "101", 4081, Ola)["4039"]);
            }
        }

        [Fact]
        public void AddressLinesSplitIntoFourLinesAndJoinLeavingOutOnlyTrailingEmptyLines()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                var transferrer = run.Transferrer();
                var customer = new Customer();
                var address = new VismaAddress();
                // Five lines go in but only four are kept, so the fifth is dropped and the empty
                // second line stays in its place.
                Call(transferrer, "MapBillingAddressLines", "a\n\nc\nd\ne", customer);
                Call(transferrer, "MapAddressLines", "a\n\nc\nd\ne", address);
                Assert.Equal(new[] { "a", "", "c", "d" }, new[] { customer.BillingAddressline1, customer.BillingAddressline2, customer.BillingAddressline3, customer.BillingAddressline4 });
                Assert.Equal(new[] { "a", "", "c", "d" }, new[] { address.Addressline1, address.Addressline2, address.Addressline3, address.Addressline4 });
                // A null Addressline clears all four lines to empty strings, not to null.
                Call(transferrer, "MapBillingAddressLines", null, customer);
                Assert.Equal(new[] { "", "", "", "" }, new[] { customer.BillingAddressline1, customer.BillingAddressline2, customer.BillingAddressline3, customer.BillingAddressline4 });

                customer = new Customer { BillingAddressline1 = "a", BillingAddressline2 = "", BillingAddressline3 = "c", BillingAddressline4 = "" };
                address = new VismaAddress { Addressline1 = "a", Addressline2 = "", Addressline3 = "c", Addressline4 = "" };
                // Joining drops the trailing empty fourth line but keeps the empty second one
                // between the others.
                Assert.Equal("a\n\nc", Call(transferrer, "MapBillingAddressLines", customer));
                Assert.Equal("a\n\nc", Call(transferrer, "MapAddressLines", address));
            }
        }

        [Fact]
        public void ContentComparisonFindsEachMappedDifferenceButNotSurroundingSpaceOrAnUnsetInterestRate()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                var transferrer = run.Transferrer();
                // The account sets must exist, or mapping the account's groups to an account set
                // fails inside MapAccountToCustomer.
                run.EditVisma(AddAccountSetsAndAutoInvoiceOperators);
                var account = transferrer.Dalveren.GetAccountByGuid(Fjord);
                var company = transferrer.Dalveren.GetCompanyByGuid(account.CompanyGUID);
                // The non-short-circuit & evaluates both directions every time; equality must hold
                // from either party's side.
                bool EqualBothWays(Customer c) => (bool)Call(transferrer, "ContentEquals", c, account, company, BelnoRaParty)
                    & (bool)Call(transferrer, "ContentEquals", c, account, company, Dalveren3Party);
                // Each call maps afresh from the account, so each change below starts from a
                // customer equal to it.
                Customer Mapped()
                {
                    var c = new Customer { CustomerNo = 10001 };
                    Call(transferrer, "MapAccountToCustomer", account, company, c);
                    return c;
                }

                Assert.True(EqualBothWays(Mapped()));
                var customer = Mapped();
                // Spaces around the name are not treated as a difference.
                customer.Name = " Fjord Shipping AS ";
                customer.InterestRate = 0; // unset: the configured DefaultOverdueInterestRate 8.5, as the account's
                Assert.True(EqualBothWays(customer));
                // Each change alone must break equality, including a name that differs from the
                // mapped one only by a trailing letter.
                foreach (Action<Customer> change in new Action<Customer>[]
                {
                    c => c.Name = "Fjord Shipping ASA", c => c.PaymentTermNo = 2, c => c.LanguageNo = 44, c => c.ResponsibleEmployeeNo = 0,
                    c => c.AutoInvoiceOperatorNo = 1, c => c.AccountSetNo = 1, c => c.InterestRate = 9, c => c.NumberOfEmployees = 41, c => c.Inactive = true
                })
                {
                    customer = Mapped();
                    change(customer);
                    Assert.False(EqualBothWays(customer));
                }

                customer = Mapped();
                // The customer's billing fields are set by hand, then mapped onto a Dalveren 3
                // address whose lines are joined with \n.
                customer.BillingAddressGuid = "d3000000-0000-4000-8000-000000000013";
                customer.BillingAddressline1 = "Strandkaien 1";
                customer.BillingAddressline2 = "Postboks 4";
                customer.BillingCountryNo = 47;
                var billing = new Address { GUID = customer.BillingAddressGuid };
                Call(transferrer, "MapCustomerToBillingAddress", customer, billing);
                Assert.Equal("Strandkaien 1\nPostboks 4", billing.Addressline);
                // A trailing space on the address line still compares equal.
                billing.Addressline += " ";
                Assert.True((bool)Call(transferrer, "ContentEquals", customer, billing, BelnoRaParty));
                // Clearing the country makes the addresses differ, so the country is part of what
                // is compared.
                billing.CountryGUID = null;
                Assert.False((bool)Call(transferrer, "ContentEquals", customer, billing, Dalveren3Party));

                var delivery = new Address { GUID = "d9000000-0000-4000-8000-000000000b02", Addressline = "Havnegata 3\nBygg 2", CountryGUID = "d3000000-0000-4000-8000-000000000002" };
                var vismaDelivery = new VismaAddress();
                // CopyMembers fills the Visma address from the Dalveren 3 delivery address, so the
                // two start out equal.
                Call(transferrer, "CopyMembers", delivery, vismaDelivery);
                Assert.True((bool)Call(transferrer, "ContentEquals", vismaDelivery, delivery, Dalveren3Party));
                // Flagging the address as billing makes it differ, so IsBillingAddress takes part
                // in the comparison.
                delivery.IsBillingAddress = true;
                Assert.False((bool)Call(transferrer, "ContentEquals", vismaDelivery, delivery, BelnoRaParty));
            }
        }

        [Fact]
        public void AccountGroupsUnderTheMainGroupMapToAccountSetsByNameAndMembershipFollowsTheAccountSet()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                var transferrer = run.Transferrer();
                run.EditVisma(AddAccountSetsAndAutoInvoiceOperators);
                run.EditDalveren3(t =>
                {
                    // a2 ends up in two customer groups and a3 in Prospects, which has no account
                    // set. Newsletter has no parent, so Fjord's membership there is not counted.
                    Add(t, "AccountGroups", new { GUID = Partners, ParentGUID = CustomerGroups, Name = "Partners", MemberAccountGUIDs = new[] { "a2" } });
                    Add(t, "AccountGroups", new { GUID = "d9000000-0000-4000-8000-0000000000a1", ParentGUID = CustomerGroups, Name = "Prospects", MemberAccountGUIDs = new[] { "a3" } });
                    Add(t, "AccountGroups", new { GUID = "d9000000-0000-4000-8000-0000000000a2", ParentGUID = (string)null, Name = "Newsletter", MemberAccountGUIDs = new[] { Fjord } });
                    Members(t, KeyCustomers).Add(Fjord);
                    Members(t, KeyCustomers).Add("a2");
                });
                // The GUID doubles as the name so the error messages name the account by its GUID.
                long AccountSetNo(string guid) => (long)Call(transferrer, "MapAccountGroupToAccountSetNo", new Account { GUID = guid, Name = guid });

                // Fjord counts only key customers, account set 1, because Newsletter has no
                // parent.
                Assert.Equal(1L, AccountSetNo(Fjord));
                // An account in no customer group maps to 0.
                Assert.Equal(0L, AccountSetNo("a4"));
                Assert.Contains("The account 'a2' has more than one account group selected in 'Customer Groups' in Dalveren.", Assert.Throws<Dalveren3ToBelnoRaException>(() => AccountSetNo("a2")).Message);
                Assert.Contains("Account set 'Prospects' could not be found", Assert.Throws<Dalveren3ToBelnoRaException>(() => AccountSetNo("a3")).Message);
                // Set 2 maps back to the Partners group. Set 3 has no group of its name and 0
                // means none, and both give an empty string.
                Assert.Equal(new object[] { Partners, "", "" }, new[] { 2L, 3L, 0L }.Select(no => Call(transferrer, "MapAccountSetNoToAccountGroupGuid", no)).ToArray());

                var fjord = new Account { GUID = Fjord };
                // Fjord moves from key customers to Partners, while its Newsletter membership
                // outside the customer groups is kept.
                Call(transferrer, "UpdateAccountGroupMember", fjord, new Customer { AccountSetNo = 2 });
                var groups = run.Dalveren3Data["AccountGroups"];
                Assert.Equal(new[] { "Newsletter", "Partners" }, groups.Where(g => g["MemberAccountGUIDs"].Values<string>().Contains(Fjord)).Select(g => (string)g["Name"]).OrderBy(n => n));
                // Set 0 takes Fjord out of every customer group, so it maps back to 0.
                Call(transferrer, "UpdateAccountGroupMember", fjord, new Customer { AccountSetNo = 0 });
                Assert.Equal(0L, AccountSetNo(Fjord));
            }
        }

        [Fact]
        public void MastersAreTheExactStringsDalveren3AndBelnoRaAndCaseMasterFallsBackToMaster()
        {
            using (var run = new BelnoRaIntegrationRun())
            {
                var transferrer = run.Transferrer();
                // Sets both configuration values, then reads the private CaseMaster property
                // through its getter method get_CaseMaster.
                object CaseMaster(string master, string caseMaster)
                {
                    run.Configuration.Master = master;
                    run.Configuration.CaseMaster = caseMaster;
                    return Call(transferrer, "get_CaseMaster");
                }

                // An exact "BelnoRa" CaseMaster wins over a Dalveren 3 Master.
                Assert.Equal(BelnoRaParty, CaseMaster("Dalveren 3", "BelnoRa"));
                // A lowercase "belnora" is not taken as BelnoRa, and the result is the Dalveren3
                // party.
                Assert.Equal(Dalveren3Party, CaseMaster("Dalveren 3", "belnora"));
                // A Master written without the space, with no CaseMaster to rely on, throws.
                Assert.StartsWith("Please, add value for Master with value 'Dalveren 3' or 'BelnoRa'", Assert.Throws<Dalveren3ToBelnoRaException>(() => CaseMaster("Dalveren3", null)).Message);
            }
        }

        /// <summary>Account sets (texts of type 18 in the company's language 47) and auto invoice operators in Visma Business.</summary>
        private static void AddAccountSetsAndAutoInvoiceOperators(JObject visma)
        {
            // Account sets 1 to 3 in table 114, the numbers the account set tests expect.
            Rows(visma, "114").Add(VismaRow(624, 620, 1, 621, 18, 622, 47, 623, "Key customers"));
            Rows(visma, "114").Add(VismaRow(624, 620, 2, 621, 18, 622, 47, 623, "Partners"));
            Rows(visma, "114").Add(VismaRow(624, 620, 3, 621, 18, 622, 47, 623, "Dormant"));
            // Operator 1 carries the code expected on the new accounts.
            Rows(visma, "116").Add(VismaRow(643, 640, 1, 641, "E204503", 642, "OpusCapita"));
            Rows(visma, "116").Add(VismaRow(643, 640, 2, 641, "BANKNO", 642, "Norwegian banks"));
        }

        private static string AddAccount(JObject tenant, string guid, long number, string name, object account, object company)
        {
            // Each account gets a new random company GUID, returned so that callers can attach
            // addresses to the company.
            var companyGuid = Guid.NewGuid().ToString();
            Add(tenant, "Companies", new { GUID = companyGuid, Name = name, LanguageGUID = "d3000000-0000-4000-8000-000000000003" }, company);
            // Defaults for owner, currency, language and payment term, which the account argument
            // can override through Merge.
            Add(tenant, "Accounts", new { GUID = guid, CompanyGUID = companyGuid, Number = number, Name = name, IsActive = true, IsInternal = false, AccountOwnerUserGUID = Kari,
                CurrencyCode = "NOK", LanguageGUID = "d3000000-0000-4000-8000-000000000003", PaymentTerm = 14 }, account);
            return companyGuid;
        }

        private static void AddCase(JObject tenant, string guid, long number, string name, string businessUnit, string salesProcess, object more)
        {
            // Every case belongs to Fjord's account; the more argument overrides the defaults, for
            // example IsInternal or the currency.
            Add(tenant, "Cases", new { GUID = guid, CaseNumber = number, Name = name, AccountGUID = Fjord, CaseOwnerUserGUID = Kari, BusinessUnitGUID = businessUnit,
                CurrencyShortform = "NOK", SalesProcessGUID = salesProcess, IsClosed = false, IsInternal = false }, more);
        }

        /// <summary>Adds a Dalveren 3 entity changed now.</summary>
        private static void Add(JObject tenant, string entities, object entity, object more = null)
        {
            // Update merges the overrides and sets ChangedUtc before the entity joins the array.
            var added = JObject.FromObject(entity);
            ((JArray)tenant[entities]).Add(Update(added, more));
        }

        /// <summary>Changes a Dalveren 3 entity now.</summary>
        private static JObject Update(JObject entity, object values)
        {
            // Without values nothing is merged, but the entity is still restamped.
            if (values != null)
                entity.Merge(JObject.FromObject(values));
            // The change time is now, later than the previous transfer, so the next transfer
            // treats the entity as changed.
            entity["ChangedUtc"] = DateTime.UtcNow;
            return entity;
        }

        /// <summary>
        /// Both sides are compared as strings, so numbers and GUID strings match alike. Gives null
        /// when nothing matches; a missing collection makes Cast throw.
        /// </summary>
        private static JObject Find(JObject tenant, string entities, string field, object value) =>
            tenant[entities].Cast<JObject>().FirstOrDefault(e => e[field]?.ToString() == value.ToString());

        /// <summary>
        /// The group must exist, because a null result from Find makes the indexer throw.
        /// </summary>
        private static JArray Members(JObject tenant, string group) => (JArray)Find(tenant, "AccountGroups", "GUID", group)["MemberAccountGUIDs"];

        private static JArray Rows(JObject visma, string table)
        {
            // Only the first company in the Visma data is read or edited.
            var tables = (JObject)visma["companies"][0]["tables"];
            // A missing table is created empty and attached to the data, so rows added to it are
            // kept.
            return (JArray)(tables[table] ?? (tables[table] = new JArray()));
        }

        /// <summary>
        /// Columns are property names written as the column number in text; gives null when no row
        /// matches.
        /// </summary>
        private static JObject Row(JObject visma, string table, int column, object value) =>
            Rows(visma, table).Cast<JObject>().FirstOrDefault(r => r[column.ToString()]?.ToString() == value.ToString());

        /// <summary>A Visma Business row from column number, value pairs, changed now (date column <paramref name="stamp"/>, time column next to it).</summary>
        private static JObject VismaRow(int stamp, params object[] columnValues)
        {
            var row = new JObject();
            // Arguments are read in pairs, so columnValues[i + 1] is the value for column
            // columnValues[i].
            for (int i = 0; i < columnValues.Length; i += 2)
                row[columnValues[i].ToString()] = JToken.FromObject(columnValues[i + 1]);
            return Stamp(row, stamp);
        }

        private static JObject Stamp(JObject row, int stamp)
        {
            // Local date as yyyyMMdd in the stamp column and local time as HHmm in the next one;
            // for example, 14:05 becomes 1405.
            row[stamp.ToString()] = int.Parse(DateTime.Now.ToString("yyyyMMdd"));
            row[(stamp + 1).ToString()] = int.Parse(DateTime.Now.ToString("HHmm"));
            return row;
        }

        private static object[] Values(JObject item, params object[] fields) =>
            fields.Select(f => item[f.ToString()] is JValue v ? v.Value : null).ToArray();

        /// <summary>Calls the transferrer's private method of that name whose parameters take the arguments; throws what it throws.</summary>
        private static object Call(Dalveren3ToBelnoRa transferrer, string name, params object[] args)
        {
            // Single requires exactly one private instance method with that name, that number of
            // parameters and parameter types accepting the arguments; a null argument fits any
            // parameter that is not a value type.
            var method = typeof(Dalveren3ToBelnoRa).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Single(m => m.Name == name
                && m.GetParameters().Length == args.Length
                && m.GetParameters().Zip(args, (p, a) => a == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(a)).All(fits => fits));
            try
            {
                return method.Invoke(transferrer, args);
            }
            catch (TargetInvocationException e)
            {
                // The TargetInvocationException wrapper added by Invoke is removed, so
                // Assert.Throws sees the transferrer's own exception type.
                throw e.InnerException;
            }
        }
    }
}
