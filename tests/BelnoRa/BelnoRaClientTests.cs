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
        private readonly string _dataFile = Path.GetTempFileName();
        private readonly DateTime _start = DateTime.UtcNow;
        private readonly BelnoRaClient _client;

        public BelnoRaClientTests()
        {
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "visma-business-sample.json"), _dataFile, true);
            VismaBusinessDataFile.Use(_dataFile);
            _client = new BelnoRaClient(Config());
        }

        public void Dispose() => File.Delete(_dataFile);

        public static BelnoRaConfiguration Config() => new BelnoRaConfiguration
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

        /// <summary>Sets cells of a table's rows in the data file (rows matched by one cell), or adds the rows when nothing matches.</summary>
        private void SetRows(string table, string matchColumn, string rows)
        {
            var data = JObject.Parse(File.ReadAllText(_dataFile));
            var tables = (JObject)data["companies"][0]["tables"];
            var list = (JArray)(tables[table] ?? (tables[table] = new JArray()));
            foreach (JObject row in JArray.Parse(rows.Replace("TODAY", DateTime.Now.ToString("yyyyMMdd")).Replace("NOW", (DateTime.Now.Hour * 100 + DateTime.Now.Minute).ToString())))
            {
                var existing = list.OfType<JObject>().FirstOrDefault(r => matchColumn != null && JToken.DeepEquals(r[matchColumn], row[matchColumn]));
                if (existing == null) list.Add(row);
                else existing.Merge(row);
            }

            File.WriteAllText(_dataFile, data.ToString());
        }

        [Fact]
        public void DepartmentsAndProjectsAreAddedUpdatedReadBackAndFoundChangedSince()
        {
            var department = _client.AddDepartment(new Department { Guid = "dep-2", Name = "Sales", CurrencyNo = 1, ParentNo = 1 });
            Assert.Equal(2, department.No);
            department.Name = "Sales Norway";
            _client.UpdateDepartment(department);
            Assert.Equal("Sales Norway", _client.GetDepartmentByNo(2).Name);
            Assert.Equal(1, _client.GetDepartmentByCode("2").ParentNo);
            Assert.Equal(new[] { "dep-2" }, _client.GetDepartmentsChangedSince(_start).Select(d => d.Guid));

            var project = _client.AddProject(new Project { Guid = "case-1", Name = "Rollout", ShortName = "RO", CustomerNo = 10000, DepartmentNo = 2, ResponsibleEmployeeNo = 1, CurrencyNo = 1 });
            project.Name = "Rollout 2";
            _client.UpdateProject(project);
            var read = _client.GetProjectByGuid("case-1");
            Assert.Equal(("Rollout 2", "RO", 2, 10000L), (read.Name, read.ShortName, read.DepartmentNo, read.CustomerNo));
            Assert.Equal("case-1", _client.GetProjectByNo(Convert.ToInt64(read.No)).Guid);
            Assert.Equal(new[] { "case-1" }, _client.GetProjectsChangedSince(_start).Select(p => p.Guid));
            Assert.Empty(_client.GetProjectsChangedSince(_start.AddDays(1)));
        }

        [Fact]
        public void EmployeesAreAddedUpdatedDisabledReadBackAndFoundChangedSince()
        {
            var employee = _client.AddEmployee(new Employee { Guid = "user-2", Name = "Ola Nordmann", Title = "Developer", DepartmentId = 1, CountryNo = 47, LanguageNo = 47, IsActive = true });
            Assert.Equal((3, 2, "NO"), (employee.AssociateNo, employee.EmployeeNo, employee.CountryIsoCode));
            employee.Title = "Architect";
            _client.UpdateEmployee(employee);
            Assert.Equal("Architect", _client.GetEmployeeByGuid("user-2").Title);
            Assert.Equal("user-2", _client.GetEmployeeByEmployeeNo(2).Guid);
            Assert.Equal("user-2", _client.GetEmployeeByName("Ola Nordmann").Guid);
            Assert.Equal(new[] { "user-2" }, _client.GetEmployeesChangedSince(_start).Select(e => e.Guid));

            _client.DisableEmployee(employee.AssociateNo);
            Assert.False(_client.GetEmployeeByAssociateNo(3).IsActive);
            Assert.Equal(new[] { 1 }, _client.GetActiveEmployeeAssociates().Select(e => e.EmployeeNo));
            Assert.Equal(new[] { 1, 2 }, _client.GetAllEmployeeAssociates().Select(e => e.EmployeeNo));
        }

        [Fact]
        public void CustomersAddressesAndContactsAreAddedUpdatedReadBackAndFoundChangedSince()
        {
            var customer = _client.AddCustomer(new Customer { Guid = "account-1", Name = "Nordic Tools AS", CurrencyNo = 1, LanguageNo = 47, PaymentTermNo = 2, BillingAddressline1 = "Postboks 7", BillingCountryNo = 47 });
            Assert.Equal(10001, customer.CustomerNo); // next free number of account number series 1 (10000-19999)
            customer.Name = "Nordic Tools ASA";
            _client.UpdateCustomer(customer);
            Assert.Equal("Nordic Tools ASA", _client.GetCustomerByCustomerNo(10001).Name);
            Assert.Equal("Postboks 7", _client.GetCustomerByAssociateNo(customer.AssociateNo).BillingAddressline1);
            Assert.Single(_client.GetCustomersByName("Nordic Tools ASA"));
            Assert.Equal(new[] { "account-1" }, _client.GetCustomersChangedSince(_start).Select(c => c.Guid));

            var address = _client.AddAddress(new Address { Guid = "address-1", CustomerAssociateNo = customer.AssociateNo, Addressline1 = "Havnegata 3", PostalCode = "7010", City = "Trondheim", CountryNo = 47, isBillingAddress = true });
            address.City = "Trondheim S";
            _client.UpdateAddress(address);
            var readAddress = _client.GetAddressByGuid("address-1");
            Assert.Equal(("Trondheim S", true, customer.AssociateNo), (readAddress.City, readAddress.isBillingAddress, readAddress.CustomerAssociateNo));
            Assert.Equal("address-1", _client.GetAddressByAssociateNo(address.AssociateNo).Guid);
            Assert.Equal(new[] { "address-1" }, _client.GetAddressesChangedSince(customer.AssociateNo, _start).Select(a => a.Guid));

            var contact = _client.AddContact(new Contact { Guid = "contact-1", CustomerAssociateNo = customer.AssociateNo, Name = "Kari Kontakt", Title = "CFO", LanguageNo = 47 });
            contact.EmailAddress = "kari@nordic.example";
            _client.UpdateContact(contact);
            Assert.Equal("kari@nordic.example", _client.GetContactByName("Kari Kontakt").EmailAddress);
            Assert.Equal("contact-1", _client.GetContactByAssociateNo(contact.AssociateNo).Guid);
            Assert.Equal(customer.AssociateNo, _client.GetContactByGuid("contact-1").CustomerAssociateNo);
            Assert.Equal(new[] { "contact-1" }, _client.GetContactsChangedSince(null, _start).Select(c => c.Guid));
        }

        [Fact]
        public void ProductsAndCategoriesAreAddedUpdatedReadBackAndFoundChangedSince()
        {
            var category = _client.AddProductCategory(new ProductCategory { Name = "Licences" });
            category.Name = "Software licences";
            _client.UpdateProductCategory(category);
            Assert.Equal("Software licences", _client.GetProductCategoryByNo(category.No).Name);
            Assert.Equal(new[] { category.No }, _client.GetProductCategoriesChangedSince(_start).Select(c => c.No));

            var product = _client.AddProduct(new Product { No = "LIC-1", Guid = "product-1", Name = "Licence", UnitNo = 1, UnitPrice = 990m, UnitCost = 400m, ProductCategoryNo = category.No });
            Assert.Equal((990m, 400m, category.No), (product.UnitPrice, product.UnitCost, product.ProductCategoryNo));
            product.UnitPrice = 1090m;
            _client.UpdateProduct(product);
            Assert.Equal(1090m, _client.GetProductByGuid("product-1").UnitPrice);
            Assert.Equal(1200m, _client.GetProductByNo("100").UnitPrice);
            Assert.Equal(new[] { "LIC-1" }, _client.GetProductsChangedSince(_start).Select(p => p.No));
        }

        [Fact]
        public void OrdersWithLinesAndWorkhoursAreAddedAndReadBack()
        {
            var order = new Order { Guid = "invoice-1", CustomerNo = 10000, DepartmentNo = 1, LanguageNo = 47, CurrencyNo = 1, PaymentTermNo = 1, OrderDate = DateTime.Today, Official = 1, OrderNumber = "1001", Notes = "Thank you" };
            order.OrderLines.Add(new OrderLine { ProductNo = "100", Description = "Consulting in week 2, on site at the customer, including travel", Quantity = 7.5m, Price = 1200m, UnitNo = 1, EmployeeNo = 1 });
            var added = _client.AddOrder(order);
            var lines = _client.GetOrderByGuid("invoice-1").OrderLines.ToList();
            Assert.Equal(new[] { "Thank you", "", "Consulting in week 2, on site at the customer, including", "travel" }, lines.Select(l => l.Description));
            Assert.Equal((7.5m, 1200m), (lines[2].Quantity, lines[2].Price));
            Assert.Equal(("1001", 2L), (_client.GetOrderByNo(added.No).OrderNumber, added.OrderType));
            Assert.Equal(new[] { "invoice-1" }, _client.GetOrdersChangedSince(_start).Select(o => o.Guid));

            var workhour = _client.AddWorkhour(new Workhour { Guid = "hour-1", EmployeeNo = 1, OrderNo = added.No, ProductNo = "100", Quantity = 7.5m, DepartmentNo = 1, ProjectNo = 0, EventDate = DateTime.Today });
            workhour.InvoicedQuantity = 7.5m;
            _client.UpdateWorkhour(workhour);
            Assert.Equal((7.5m, DateTime.Today), (_client.GetWorkhourByGuid("hour-1").InvoicedQuantity, workhour.EventDate));
            Assert.Equal(new[] { "hour-1" }, _client.GetWorkhoursByOrderNo(added.No).Select(w => w.Guid));
        }

        [Fact]
        public void ReferenceDataAndLedgerEntriesAreRead()
        {
            SetRows("114", null, "[{'620':1,'621':18,'622':47,'623':'Domestic','624':TODAY},{'620':1,'621':18,'622':44,'623':'Domestic EN','624':TODAY}]");
            SetRows("116", null, "[{'640':3,'641':'PEPPOL','642':'Peppol BIS','643':TODAY}]");
            SetRows("150", null, "[{'1400':3000,'1401':1}]");
            SetRows("151", null, "[{'610':1,'612':25.0}]");
            SetRows("132", null, "[{'20200':5,'20231':'case-5'}]");
            SetRows("112", null, "[{'5000':1,'5011':1,'5012':3000,'5014':1,'5021':5,'5007':125.0,'5015':20240105,'5016':TODAY,'5017':NOW},{'5000':2,'5011':3,'5021':5,'5016':TODAY}]");
            SetRows("111", null, "[{'1541':1,'1550':1,'1553':3000,'1554':1,'1561':5,'1549':125.0,'1555':20240105,'1556':TODAY,'1557':NOW},{'1541':2,'1550':2,'1561':5,'1556':TODAY}]");
            SetRows("101", "4028", "[{'4028':1,'4083':'user-1'}]");
            SetRows("113", null, "[{'680':'5','681':'5','682':10000,'684':100.0,'686':TODAY,'687':NOW},{'680':'6','686':TODAY,'687':NOW}]");

            Assert.Equal((1L, "Sample Company AS"), (_client.GetCompanyProperties().CompanyNo, _client.GetCompanyProperties().CompanyName));
            Assert.Equal(1, _client.GetCurrencyByIsoCode("NOK").No);
            Assert.Equal("NOK", _client.GetCurrencyByNo(1).IsoCode);
            Assert.Equal(47, _client.GetCountryByName("Norway").No);
            Assert.Equal(("NO", 1L), (_client.GetCountryByNo(47).IsoCode2, _client.GetCountryByIsoCode2("NO").CurrencyNo));
            Assert.Equal("English", _client.GetLanguageByNo(44).Name);
            Assert.Equal(1, _client.GetMeasurementUnitByName("Hours").No);
            Assert.Equal("Hours", _client.GetMeasurementUnitByNo(1).Name);
            Assert.Equal((2L, "14 days"), (_client.GetPaymentTermByDays(30).No, _client.GetPaymentTermByNo(1).Name));
            Assert.Equal(("Quarterly", 3L), (_client.GetPeriodKeyByPeriodKeyNo(3).Description, _client.GetPeriodKeyByPeriodKeyNo(3).NoOfPeriods));
            Assert.Equal(2, _client.GetTextsByTypeNo(18).Count);
            Assert.Equal(1, _client.GetAccountSetByName("domestic").No); // in the company's language (47)
            Assert.Equal("Domestic", _client.GetAccountSetByNo(1).Name);
            Assert.Equal(("Peppol BIS", 3L), (_client.GetAutoInvoiceOperatorByCode("PEPPOL").Name, _client.GetAutoInvoiceOperatorByNo(3).No));
            Assert.True(_client.IsAutoInvoiceOperatorSupported);

            var voucher = _client.GetVouchersChangedSince(_start, null, new long[] { 1, 2 }).Single();
            Assert.Equal((125m, 25m, "case-5", "user-1", new DateTime(2024, 1, 5)), (voucher.AmountInBaseCurrency, voucher.DebitVATRate, voucher.ProjectGuid, voucher.EmployeeGuid, voucher.VoucherDate));
            var ledger = _client.GetGeneralLedgersChangedSince(_start, null, new long[] { 2 }).Single();
            Assert.Equal((125m, 25m, "case-5", "user-1", 5), (ledger.Basis, ledger.VATRate, ledger.ProjectGuid, ledger.EmployeeGuid, (int)ledger.ProjectNo));
            Assert.Empty(_client.GetVouchersChangedSince(_start.AddDays(1), null, null));
            Assert.Equal(("5", 100m), (_client.GetCustomerTransactionsChangedSince(_start).Single().ReferenceInvoiceNo, _client.GetCustomerTransactionsChangedSince(_start).Single().PaidAmount));
        }

        [Fact]
        public void ConfiguredDoNotTransferAndInactiveFiltersLeaveRowsOut()
        {
            var start = new DateTime(2024, 1, 1);
            SetRows("101", "4028", "[{'4028':2,'4061':1,'4081':'account-2'}]"); // customer: do not transfer (Group2 = 1)
            SetRows("108", "2578", "[{'2578':'100','2620':1}]");                // product: do not transfer (Group1 = 1)
            SetRows("131", "20100", "[{'20100':3,'20140':1,'20107':TODAY},{'20100':4,'20107':TODAY}]");
            var contact = _client.AddContact(new Contact { Guid = "contact-2", CustomerAssociateNo = 2, Name = "Per Passiv", Inactive = true });

            Assert.Empty(_client.GetCustomersChangedSince(start));
            Assert.False(_client.GetCustomerByGuid("account-2").SyncToDalveren);
            Assert.DoesNotContain("100", _client.GetProductsChangedSince(start).Select(p => p.No));
            Assert.False(_client.GetProductByNo("100").SyncToDalveren);
            Assert.Equal(new object[] { 1, 4 }, _client.GetDepartmentsChangedSince(start).Select(d => d.No));
            Assert.False(_client.GetDepartmentByNo(3).SyncToDalveren);
            Assert.True(_client.GetContactByAssociateNo(contact.AssociateNo).Inactive);
        }

        [Fact]
        public void WrongPasswordAndBadConfigurationValuesGiveTheClientsMessages()
        {
            var wrongPassword = Config();
            wrongPassword.BelnoRaPassword = "wrong";
            var denied = Assert.Throws<BelnoRaConnectorException>(() => new BelnoRaClient(wrongPassword).GetCompanyProperties());
            Assert.Contains("wrong site, user name or password", denied.Message);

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
