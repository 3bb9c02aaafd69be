using System;
using System.IO;
using System.Reflection;
using ElbeDor.Integration.Tests.Support;
using Xunit;

namespace ElbeDor.Integration.Tests.VismaGlobal
{
    public class Dalveren3ToVismaGlobalTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void TransferAllFetchesTheConfigurationAndStopsAtTheVismaGlobalConnection()
        {
            using (var server = new Dalveren3TestServer())
            {
                var configFolder = Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName;
                File.WriteAllText(Path.Combine(configFolder, "vismaglobal.config"), "<?xml version=\"1.0\"?><configuration><appSettings>" +
                    $"<add key=\"Dalveren3ApiUrl\" value=\"{server.Url}\" /><add key=\"Dalveren3ApiKey\" value=\"{Dalveren3TestServer.ApiKey}\" />" +
                    "</appSettings></configuration>");
                // The program's own app settings (ConfigFolder, "Configuration Url") as the example's App.config has them.
                var programConfig = Path.Combine(_dir, "program.exe.config");
                File.WriteAllText(programConfig, "<?xml version=\"1.0\"?><configuration><appSettings>" +
                    $"<add key=\"ConfigFolder\" value=\"{configFolder}\" /><add key=\"Configuration Url\" value=\"{server.Url}\" />" +
                    "</appSettings></configuration>");
                var domain = AppDomain.CreateDomain("Dalveren3ToVismaGlobal", null,
                    new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = programConfig });
                try
                {
                    // The configuration came from the stand-in (an unknown API key fails there with 401); the transfer then
                    // stops where the connection activates Visma Global's COM server, which does not exist under Mono.
                    var e = Assert.Throws<TargetInvocationException>(() => domain.DoCallBack(Dalveren3ToVismaGlobal.TransferAll));
                    Assert.IsType<DllNotFoundException>(e.InnerException);
                    Assert.Contains("ElbeDor.Connector.VismaGlobal.VismaGlobalConnection..ctor", e.StackTrace);
                    Assert.Contains("ElbeDor.Integration.Dalveren3ToVismaGlobal..ctor", e.StackTrace);
                    Assert.False(File.Exists(Path.Combine(configFolder, "vismaglobal.info.xml")));
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }
        }
    }
}
