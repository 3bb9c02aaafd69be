using System;
using System.IO;
using System.Linq;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Connector.Dalveren3.Dalveren3Api;
using ElbeDor.Integration.Tests.Support;
using Xunit;

namespace ElbeDor.Integration.Tests.Dalveren3
{
    /// <summary>Dalveren3Client against the Dalveren 3 stand-in with its sample data.</summary>
    public class Dalveren3ClientTests : IDisposable
    {
        private const string SampleProductGuid = "d3000000-0000-4000-8000-000000000007";
        private const string SampleInvoiceGuid = "d3000000-0000-4000-8000-000000000018";
        private readonly Dalveren3TestServer _server = new Dalveren3TestServer();
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        private Dalveren3Client Client(string apiKey = Dalveren3TestServer.ApiKey)
        {
            var path = Path.Combine(_dir, apiKey + ".config");
            _server.WriteIntegrationConfig(path, apiKey: apiKey);
            return new Dalveren3Client(new AppSettingsFile(path).AppSettings);
        }

        [Fact]
        public void AddedAccountIsReadBackWithItsCompany()
        {
            var client = Client();
            var added = client.AddNewAccount(new Account { Name = "Nordlys AS", Number = 10002, IsActive = true }, new Company { Name = "Nordlys AS", Employees = 12 });

            var account = client.GetAccountByGuid(added.GUID);
            Assert.Equal("Nordlys AS", account.Name);
            Assert.Equal(account.GUID, client.GetAccountByNumber(10002).GUID);
            Assert.Equal(12, client.GetCompanyByGuid(account.CompanyGUID).Employees);
            Assert.Equal(account.GUID, client.GetAccountByCompanyGuid(account.CompanyGUID).GUID);
        }

        [Fact]
        public void ChangedSinceReturnsOnlyLaterChangesThatPassTheOptions()
        {
            var client = Client();
            var since = DateTime.UtcNow.AddSeconds(-1);
            var inactive = client.AddNewProduct(new Product { Code = "101", Name = "Old service", IsActive = false });
            var sample = client.GetProductByGuid(SampleProductGuid);
            sample.Name = "Consulting, senior";
            client.UpdateProduct(sample);

            var changed = client.GetProductsChangedSince(since, ProductGetOptions.NotDeleted).Select(p => p.GUID).ToList();
            var active = client.GetProductsChangedSince(since, ProductGetOptions.NotDeleted | ProductGetOptions.OnlyActive).Select(p => p.GUID).ToList();

            Assert.Equal(new[] { SampleProductGuid, inactive.GUID }.OrderBy(g => g), changed.OrderBy(g => g));
            Assert.Equal(new[] { SampleProductGuid }, active);
            Assert.Equal("Consulting, senior", client.GetProductByCode("100").Name);
            Assert.Empty(client.GetAccountsChangedSince(since, AccountGetOptions.InternalAccounts | AccountGetOptions.ActiveAccounts | AccountGetOptions.InactiveAccounts));
        }

        [Fact]
        public void InvoiceNumberAndStatusChangesMoveTheInvoiceBetweenStatuses()
        {
            var client = Client();
            Assert.Equal(new[] { SampleInvoiceGuid }, client.GetInvoicesByStatus("Approved", InvoiceGetOptions.None).Select(i => i.GUID));

            client.SetInvoiceNumber(SampleInvoiceGuid, 7001, "70013", "Sent");
            client.SetInvoiceStatus(SampleInvoiceGuid, "Paid");

            Assert.Empty(client.GetInvoicesByStatus("Approved", InvoiceGetOptions.None));
            var invoice = client.GetInvoiceByNumber(7001);
            Assert.Equal("Paid", invoice.InvoiceStatus);
            Assert.Equal("70013", invoice.ReferenceNumber);
            Assert.Equal(2, invoice.InvoiceRows.Length);
            Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(client.GetInvoicePdf(SampleInvoiceGuid)));
        }

        [Fact]
        public void RefusalsCarryTheServersReason()
        {
            var refused = Assert.Throws<Dalveren3ClientException>(() => Client("wrong-key").GetCurrencies());
            Assert.Equal(401, refused.StatusCode);
            Assert.Equal("Unknown API key", refused.Message);

            var client = Client();
            Assert.Null(client.GetProductByCode("no-such-code"));
            Assert.StartsWith("Expected GUID for Product", Assert.Throws<Dalveren3ClientException>(() => client.GetProductByGuid("not-a-guid")).Message);
            Assert.Equal("Invoice not found", Assert.Throws<Dalveren3ClientException>(() => client.SetInvoiceStatus(Guid.NewGuid().ToString(), "Paid")).Message);
        }
    }
}
