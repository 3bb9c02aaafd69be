using System;
using System.IO;
using System.Linq;
using System.Xml;
using ElbeDor.Integration.Tests.Support;
using Xunit;

namespace ElbeDor.Integration.Tests.Integration
{
    /// <summary>
    /// Dalveren3ToBelnoRaImpl.TransferAll as the service runs it: program settings (ConfigFolder, "Configuration Url",
    /// VismaBusinessDataFile) in the config file of its own AppDomain, one integration .config, the Dalveren 3 stand-in
    /// and a copy of the Visma Business stand-in's sample data; Mono's event log written to files.
    /// </summary>
    public class Dalveren3ToBelnoRaImplTests : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string _eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

        public Dalveren3ToBelnoRaImplTests() => Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_dir, "eventlog"));

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", _eventLogType);
            Directory.Delete(_dir, true);
        }

        private string ConfigFolder => Path.Combine(_dir, "config");

        private string VismaDataFile => Path.Combine(_dir, "visma-business-data.json");

        /// <summary>Runs TransferAll in an AppDomain whose config file holds the program's settings; returns what it threw.</summary>
        private Exception TransferAll(string configurationUrl, string dalveren3ApiUrl)
        {
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(Path.Combine(ConfigFolder, "integration.config"), "<?xml version=\"1.0\"?><configuration><appSettings>" +
                $"<add key=\"Dalveren3ApiUrl\" value=\"{dalveren3ApiUrl}\" /><add key=\"Dalveren3ApiKey\" value=\"{Dalveren3TestServer.ApiKey}\" />" +
                "</appSettings></configuration>");
            if (!File.Exists(VismaDataFile))
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "visma-business-sample.json"), VismaDataFile);
            var programConfig = Path.Combine(_dir, "service.exe.config");
            File.WriteAllText(programConfig, "<?xml version=\"1.0\"?><configuration><appSettings>" +
                $"<add key=\"ConfigFolder\" value=\"{ConfigFolder}\" /><add key=\"Configuration Url\" value=\"{configurationUrl}\" />" +
                $"<add key=\"VismaBusinessDataFile\" value=\"{VismaDataFile}\" /></appSettings></configuration>");
            var domain = AppDomain.CreateDomain("Dalveren3ToBelnoRa", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = programConfig });
            try
            {
                domain.DoCallBack(Dalveren3ToBelnoRaImpl.TransferAll);
                return null;
            }
            catch (Exception e)
            {
                return e;
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>The integration's event log entries (Mono's local event log: one file per entry) as (entry type, message).</summary>
        private (int Type, string Message)[] Events()
        {
            var folder = Path.Combine(_dir, "eventlog", "ElbeDor");
            if (!Directory.Exists(folder))
                return new (int, string)[0];
            return Directory.GetFiles(folder, "*.log")
                .OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f)))
                .Select(f => File.ReadAllLines(f))
                .Where(lines => lines[2] == "Source: ViBu Integration")
                .Select(lines => (int.Parse(lines[1].Substring("EntryType: ".Length)), string.Join("\n", lines.Skip(6)).TrimEnd('\0')))
                .ToArray();
        }

        private string[] LastTransfers()
        {
            var info = Path.Combine(ConfigFolder, "integration.info.xml");
            if (!File.Exists(info))
                return new string[0];
            var doc = new XmlDocument();
            doc.Load(info);
            return doc.SelectNodes("/info/lastTransfer/*").Cast<XmlNode>().Where(n => n.InnerText.Length > 0).Select(n => n.Name).ToArray();
        }

        [Fact]
        public void TransferAllRunsEveryTransferStepAndWritesTheLastTransferTimes()
        {
            using (var server = new Dalveren3TestServer())
            {
                Assert.Null(TransferAll(server.Url, server.Url));

                var events = Events();
                Assert.DoesNotContain(events, e => e.Type == 1);
                Assert.Matches(@"^Transferring started, Company \d+ \(.+\)\.$", events.First().Message);
                Assert.StartsWith("Transferring completed, Company", events.Last().Message);
                Assert.Equal(new[] { "businessUnit", "user", "productCategory", "product", "account", "case", "cost", "workhour", "invoice" }, LastTransfers());
            }
        }

        [Fact]
        public void TransferAllStopsBeforeAnyStepWhenDalveren3CannotBeReached()
        {
            using (var server = new Dalveren3TestServer())
            {
                Assert.Null(TransferAll(server.Url, "http://127.0.0.1:1/"));

                Assert.Contains(Events(), e => e.Type == 1 && e.Message.StartsWith("Could not connect to Dalveren 3."));
                Assert.Empty(LastTransfers());
            }
        }

        [Fact]
        public void TransferAllFailsBeforeAnyStepWithAWrongVismaBusinessPassword()
        {
            using (var server = new Dalveren3TestServer())
            {
                File.WriteAllText(VismaDataFile, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "visma-business-sample.json"))
                    .Replace("sample-password", "another-password"));

                // The code's first call to Visma Business (the company properties) is denied; the service logs what TransferAll throws.
                Assert.Contains("Access denied", TransferAll(server.Url, server.Url).Message);

                Assert.Empty(LastTransfers());
            }
        }
    }
}
