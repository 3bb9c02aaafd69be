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
            // Disposing stops the server and deletes its copied data file.
            using (var server = new Dalveren3TestServer())
            {
                var configFolder = Directory.CreateDirectory(Path.Combine(_dir, "config")).FullName;
                server.WriteIntegrationConfig(Path.Combine(configFolder, "vismaglobal.config"));
                // The program's own app settings (ConfigFolder, "Configuration Url") as the example's App.config has them.
                // The configuration came from the stand-in (an unknown API key fails there with 401); the transfer then
                // stops where the connection activates Visma Global's COM server, which does not exist under Mono.
                var e = Assert.Throws<TargetInvocationException>(() => Dalveren3TestServer.RunAsProgram(Path.Combine(_dir, "program.exe.config"),
                    Dalveren3ToVismaGlobal.TransferAll, ("ConfigFolder", configFolder), ("Configuration Url", server.Url)));
                Assert.IsType<DllNotFoundException>(e.InnerException);
                // The two frames show the failure happened inside the connection's constructor,
                // reached from the transfer's constructor. So the configuration fetch came before
                // it.
                Assert.Contains("ElbeDor.Connector.VismaGlobal.VismaGlobalConnection..ctor", e.StackTrace);
                Assert.Contains("ElbeDor.Integration.Dalveren3ToVismaGlobal..ctor", e.StackTrace);
                // The transfer never ran, so no info file was written.
                Assert.False(File.Exists(Path.Combine(configFolder, "vismaglobal.info.xml")));
            }
        }
    }
}
