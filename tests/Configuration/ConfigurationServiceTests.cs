/*
 * Checks that the BelnoRa configuration client, built over the generic configuration service
 * client, reads the configuration stored under the server's API key. It also checks that a key the
 * server does not know comes back as a WebException carrying the server's status and reason.
 */
using System.Net;
using ElbeDor.Integration.Tests.Support;
using Xunit;
using ServiceClient = ElbeDor.Integration.Configuration.Client.ConfigurationService;

namespace ElbeDor.Integration.Tests.Configuration
{
    public class ConfigurationServiceTests
    {
        [Fact]
        public void BelnoRaConfigurationIsReadFromConfigurationService()
        {
            // Each test starts its own Dalveren3TestServer and disposes it when the using block
            // ends.
            using (var server = new Dalveren3TestServer())
            {
                // The BelnoRa client wraps the generic client pointed at server.Url, and the API
                // key is passed to Get.
                var configuration = new ElbeDor.Integration.Configuration.BelnoRa.Client.ConfigurationService(new ServiceClient(server.Url)).Get(Dalveren3TestServer.ApiKey);
                Assert.Equal("Dalveren 3", configuration.Master);
                Assert.Equal("1", configuration.BelnoRaCompany);
                Assert.Equal("sample-user", configuration.BelnoRaUserName);
                Assert.Equal("47", configuration.LanguageMappings[1].BelnoRa);
                Assert.Equal("3", configuration.PeriodKeyMappings[1].PeriodKeyNoInBelnoRa);
                Assert.Equal(2, configuration.PaymentTermMappings.Count);
            }
        }

        [Fact]
        public void UnknownApiKeyFailsWithTheServersReason()
        {
            using (var server = new Dalveren3TestServer())
            {
                var service = new ElbeDor.Integration.Configuration.BelnoRa.Client.ConfigurationService(new ServiceClient(server.Url));
                var e = Assert.Throws<WebException>(() => service.Get("unknown-key"));
                // Only the message is checked, so both the status code and the reason text must
                // appear in what the WebException reports.
                Assert.Contains("401 Unknown API key", e.Message);
            }
        }
    }
}
