using System;
using System.Configuration;
using System.IO;
using System.Linq;
using ElbeDor.Integration.Tests.Support;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.BelnoRa.Entities;
using BelnoRaConfiguration = ElbeDor.Integrations.Configurations.BelnoRa.Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElbeDor.Integration.Tests.BelnoRa
{
    /// <summary>BelnoRaClient against the Visma Business stand-in, on a fresh copy of its sample data per test.</summary>
    public class BelnoRaClientTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName already creates an empty file, so the File.Copy in the constructor
        /// has to pass overwrite = true or it would throw IOException.
        /// </summary>
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly BelnoRaClient _client;

        public BelnoRaClientTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "visma-business-sample.json"), _dataFile, true);
            VismaBusinessDataFile.Use(_dataFile);
            _client = new BelnoRaClient(Config());
        }

        public void Dispose() => File.Delete(_dataFile);

        /// <summary>
        /// The configuration maps connector settings to Visma field names such as Group1, Group2
        /// and Inf2, and every value is a string, numbers included. The filter test relies on
        /// Group2 = "1" marking a customer associate and Group1 = "1" marking a product as not to
        /// transfer. The last test copies this object and breaks one value at a time.
        /// </summary>
        private static BelnoRaConfiguration Config() => new BelnoRaConfiguration
        {
            BelnoRaCompany = "1", BelnoRaSite = "sample-site", BelnoRaUserName = "sample-user", BelnoRaPassword = "sample-password",
            BelnoRaAccountNumberSeries = "1", BelnoRaApiAssociateInactiveFieldName = "Group1", BelnoRaApiAssociateInactiveValue = "1",
            BelnoRaApiAssociateDoNotTransferFieldName = "Group2", BelnoRaApiAssociateDoNotTransferValue = "1",
            BelnoRaApiCustomerGuid = "Inf2", BelnoRaApiCustomerBillingAddressGuid = "Inf3", BelnoRaApiCustomerBillingAddressFlag = "Inf5",
            BelnoRaApiEmployeeGUIDFieldName = "Inf4", BelnoRaApiDepartment = "OrgUnit1", BelnoRaApiDepartmentGuid = "Inf2",
            BelnoRaApiDepartmentDoNotTransferFieldName = "Group1", BelnoRaApiDepartmentDoNotTransferValue = "1",
            BelnoRaApiProject = "OrgUnit2", BelnoRaApiProjectGuid = "Inf2", BelnoRaAPICaseShortName = "Inf3",
            BelnoRaApiProjectDoNotTransferFieldName = "Group1", BelnoRaApiProjectDoNotTransferValue = "1",
            BelnoRaApiOrderGUID = "Inf2", BelnoRaApiInvoiceOrderNumberFieldName = "Inf3", BelnoRaApiInvoiceSenderEmployeeFieldName = "SellerOrBuyer",
            BelnoRaApiProductGuidFieldName = "Inf2", BelnoRaApiProductsProductCategoryFieldName = "ProductCategoryNo1",
            BelnoRaApiProductDoNotTransferFieldName = "Group1", BelnoRaApiProductDoNotTransferValue = "1",
            BelnoRaApiWorkHoursTable = "FreeInformation1", TransferInvoiceNotes = "true", ProductNoForInvoiceNotes = "100", TransferInvoiceRowCost = "true"
        };

        /// <summary>Sets cells of a table's rows in the data file (rows matched by one cell).</summary>
        private void SetRows(string table, string matchColumn, string rows)
        {
            // The whole file is parsed and written back on each call, and only the first company's
            // tables are edited. For each patch object, the first row whose match cell is
            // deep-equal to the patch's cell gets the patch merged into it. Cells in the patch are
            // overwritten and the other cells stay as they are. First throws if no row matches.
            // Example: matching on "600" with {'600':1,'603':1500,'604':3000} sets 603 and 604 on
            // the row whose 600 is 1.
            var data = JObject.Parse(File.ReadAllText(_dataFile));
            var list = (JArray)data["companies"][0]["tables"][table];
            foreach (JObject row in JArray.Parse(rows))
                list.OfType<JObject>().First(r => JToken.DeepEquals(r[matchColumn], row[matchColumn])).Merge(row);

            File.WriteAllText(_dataFile, data.ToString());
        }

        [Fact]
        public void AddressesAreReadBackWithTheirFourthLineCityCountryAndFax()
        {
            // Adds an address to an existing customer and reads it back by its Guid. The tuple
            // comparison checks four fields in one assertion, and 47L shows that CountryNo is
            // compared as a long.
            var customer = _client.GetCustomerByCustomerNo(10000);
            _client.AddAddress(new Address { Guid = "address-1", CustomerAssociateNo = customer.AssociateNo, Addressline1 = "Havnegata 3", Addressline4 = "Bygg 2", City = "Trondheim", CountryNo = 47, Fax = "73000000" });
            var read = _client.GetAddressByGuid("address-1");
            Assert.Equal(("Bygg 2", "Trondheim", 47L, "73000000"), (read.Addressline4, read.City, read.CountryNo, read.Fax));
        }

        [Fact]
        public void PeriodKeysAndAddedWorkhoursAreReadBackColumnForColumn()
        {
            // Sets the debit and credit account cells (603 and 604) of period key 1 in the data,
            // then expects GetPeriodKeyByPeriodKeyNo to return them on the matching properties.
            SetRows("107", "600", "[{'600':1,'603':1500,'604':3000}]");
            var periodKey = _client.GetPeriodKeyByPeriodKeyNo(1);
            Assert.Equal((1500L, 3000L), (periodKey.DebitAccountNo, periodKey.CreditAccountNo));

            var workhour = _client.AddWorkhour(new Workhour { Guid = "hour-1", Description = "Analysis", InvoiceDescription = "Analysis, phase 1", OvertimeName = "Evening", Quantity = 2, EventDate = new DateTime(2024, 3, 4) });
            Assert.Equal(("Analysis, phase 1", "Evening"), (workhour.InvoiceDescription, workhour.OvertimeName));
        }

        [Fact]
        public void ConfiguredDoNotTransferAndInactiveFiltersLeaveRowsOut()
        {
            var start = new DateTime(2024, 1, 1);
            SetRows("101", "4028", "[{'4028':2,'4061':1,'4081':'account-2'}]"); // customer: do not transfer (Group2 = 1)
            SetRows("108", "2578", "[{'2578':'100','2620':1}]");                // product: do not transfer (Group1 = 1)
            // The contact is created already inactive, so the last assertion checks that the
            // Inactive flag survives being added and read back.
            var contact = _client.AddContact(new Contact { Guid = "contact-2", CustomerAssociateNo = 2, Name = "Per Passiv", Inactive = true });

            // A row that is left out of the changed-since lists is still returned by a direct
            // lookup, with SyncToDalveren set to false.
            Assert.Empty(_client.GetCustomersChangedSince(start));
            Assert.False(_client.GetCustomerByGuid("account-2").SyncToDalveren);
            Assert.DoesNotContain("100", _client.GetProductsChangedSince(start).Select(p => p.No));
            Assert.False(_client.GetProductByNo("100").SyncToDalveren);
            Assert.True(_client.GetContactByAssociateNo(contact.AssociateNo).Inactive);
        }

        [Fact]
        public void BadConfigurationValuesGiveTheClientsMessages()
        {
            // Each case starts from a fresh Config() with one bad value. The client is built
            // inside the lambda, so these assertions do not show whether the constructor or the
            // call throws. The first two cases expect BelnoRaConnectorException with exact or
            // prefix message text. The bad account number series instead gives
            // ConfigurationErrorsException, and only when a customer is added.
            var config = Config();
            config.BelnoRaCompany = "one";
            Assert.Equal("BelnoRaCompany must be an ineteger. Change value in configuration.", Assert.Throws<BelnoRaConnectorException>(() => new BelnoRaClient(config).GetCountryByNo(47)).Message);
            config = Config();
            config.BelnoRaApiAssociateInactiveFieldName = null;
            Assert.StartsWith("Please, add value for BelnoRaApiAssociateInactiveFieldName", Assert.Throws<BelnoRaConnectorException>(() => new BelnoRaClient(config).GetActiveEmployeeAssociates()).Message);
            config = Config();
            config.BelnoRaAccountNumberSeries = "first";
            Assert.Equal("BelnoRaAccountNumberSeries 'first' is invalid. It must be a number.", Assert.Throws<ConfigurationErrorsException>(() => new BelnoRaClient(config).AddCustomer(new Customer { Name = "X" })).Message);
        }
    }
}
