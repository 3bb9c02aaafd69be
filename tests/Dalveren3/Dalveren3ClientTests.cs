/*
 * Runs Dalveren3Client against a Dalveren3TestServer with its sample data and checks how the
 * server's refusals reach the caller. Each test instance starts its own server and a fresh
 * temporary directory. Client writes an integration config file there for a given API key and
 * builds the client from that file's app settings. Dispose stops the server and deletes the
 * directory with everything in it.
 */
using System;
using System.IO;
using ElbeDor.Connector.Dalveren3;
using ElbeDor.Integration.Tests.Support;
using Xunit;

namespace ElbeDor.Integration.Tests.Dalveren3
{
    /// <summary>Dalveren3Client against the Dalveren 3 stand-in with its sample data.</summary>
    public class Dalveren3ClientTests : IDisposable
    {
        private readonly Dalveren3TestServer _server = new Dalveren3TestServer();
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        private Dalveren3Client Client(string apiKey = Dalveren3TestServer.ApiKey)
        {
            // Each key gets its own file, so a test using two keys does not overwrite the settings
            // of the first client.
            var path = Path.Combine(_dir, apiKey + ".config");
            _server.WriteIntegrationConfig(path, apiKey: apiKey);
            return new Dalveren3Client(new AppSettingsFile(path).AppSettings);
        }

        [Fact]
        public void RefusalsCarryTheServersReason()
        {
            // The wrong key fails on the first call, and the exception keeps the HTTP status
            // separate from the reason text.
            var refused = Assert.Throws<Dalveren3ClientException>(() => Client("wrong-key").GetCurrencies());
            Assert.Equal(401, refused.StatusCode);
            Assert.Equal("Unknown API key", refused.Message);

            var client = Client();
            // An unknown product code gives null, unlike the malformed GUID and the missing
            // invoice below, which throw.
            Assert.Null(client.GetProductByCode("no-such-code"));
            Assert.StartsWith("Expected GUID for Product", Assert.Throws<Dalveren3ClientException>(() => client.GetProductByGuid("not-a-guid")).Message);
            Assert.Equal("Invoice not found", Assert.Throws<Dalveren3ClientException>(() => client.SetInvoiceStatus(Guid.NewGuid().ToString(), "Paid")).Message);
        }
    }
}
