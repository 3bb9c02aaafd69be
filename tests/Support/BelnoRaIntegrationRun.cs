using System;
using System.IO;
using System.Linq;
using System.Xml;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.Dalveren3;
using Newtonsoft.Json.Linq;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElbeDor.Integration.Tests.Support
{
    /// <summary>
    /// Runs Dalveren3ToBelnoRaImpl.TransferAll as the service does: program settings (ConfigFolder, "Configuration Url",
    /// VismaBusinessDataFile) in the config file of its own AppDomain, one integration .config, the Dalveren 3 stand-in
    /// and a copy of the Visma Business stand-in's sample data; Mono's event log written to files.
    /// </summary>
    public sealed class BelnoRaIntegrationRun : IDisposable
    {
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly string _eventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");

        public BelnoRaIntegrationRun()
        {
            // The Mono event log location is process wide; it is restored in Dispose, and tests
            // run one at a time so runs do not share it.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(_dir, "eventlog"));
            Directory.CreateDirectory(ConfigFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "visma-business-sample.json"), VismaDataFile);
        }

        public Dalveren3TestServer Server { get; } = new Dalveren3TestServer();

        public string ConfigFolder => Path.Combine(_dir, "config");

        public string VismaDataFile => Path.Combine(_dir, "visma-business-data.json");

        private string IntegrationConfig => Path.Combine(ConfigFolder, "integration.config");

        public void Dispose()
        {
            Server.Dispose();
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", _eventLogType);
            // Removes the config, data, event log and log files of this run together.
            Directory.Delete(_dir, true);
        }

        /// <summary>Changes the Dalveren 3 stand-in's data (entities and configurations of the sample API key).</summary>
        public void EditDalveren3(Action<JObject> edit) => Edit(Server.DataFile, data => edit((JObject)data[Dalveren3TestServer.ApiKey]));

        /// <summary>Changes the BelnoRa configuration that the configuration service serves.</summary>
        public void Configure(string name, string value) => EditDalveren3(tenant => tenant["configurations"]["belnora"][name] = value);

        /// <summary>Changes the Visma Business data file.</summary>
        public void EditVisma(Action<JObject> edit) => Edit(VismaDataFile, edit);

        /// <summary>
        /// Parsed anew on each read: a held JObject is a snapshot, and changing it does not change
        /// the file.
        /// </summary>
        public JObject Dalveren3Data => (JObject)JObject.Parse(File.ReadAllText(Server.DataFile))[Dalveren3TestServer.ApiKey];

        public JObject VismaData => JObject.Parse(File.ReadAllText(VismaDataFile));

        private static void Edit(string file, Action<JObject> edit)
        {
            var data = JObject.Parse(File.ReadAllText(file));
            edit(data);
            File.WriteAllText(file, data.ToString());
        }

        /// <summary>Runs TransferAll in an AppDomain whose config file holds the program's settings; returns what it threw.</summary>
        public Exception TransferAll(string dalveren3ApiUrl = null)
        {
            // Written before each run, as the Dalveren 3 API URL can differ between runs, e.g. a
            // proxy's.
            Server.WriteIntegrationConfig(IntegrationConfig, dalveren3ApiUrl);
            try
            {
                // Runs in a separate AppDomain so the program's settings come from its own config
                // file, not the test host's.
                Dalveren3TestServer.RunAsProgram(Path.Combine(_dir, "service.exe.config"), Dalveren3ToBelnoRaImpl.TransferAll,
                    ("ConfigFolder", ConfigFolder), ("Configuration Url", Server.Url), ("VismaBusinessDataFile", VismaDataFile));
                return null;
            }
            catch (Exception e)
            {
                // Returned, not thrown, so a test's Assert.Null shows the exception on failure.
                return e;
            }
        }

        /// <summary>The configuration that <see cref="Transferrer"/> got from the configuration service.</summary>
        public Integrations.Configurations.BelnoRa.Configuration Configuration { get; private set; }

        /// <summary>
        /// A Dalveren3ToBelnoRa joined as Dalveren3ToBelnoRaImpl joins it, in the test's own AppDomain (the test host's
        /// VismaBusinessDataFile names this run's data file), for the tests that call its rules.
        /// </summary>
        public Dalveren3ToBelnoRa Transferrer()
        {
            Server.WriteIntegrationConfig(IntegrationConfig);
            // Points this AppDomain's Visma Business data at this run's file.
            VismaBusinessDataFile.Use(VismaDataFile);
            var appSettings = new AppSettingsFile(IntegrationConfig);
            Configuration = new global::ElbeDor.Integration.Configuration.BelnoRa.Client.ConfigurationService(new global::ElbeDor.Integration.Configuration.Client.ConfigurationService(Server.Url)).Get(Dalveren3TestServer.ApiKey);
            Configuration.LogFilePath = Path.Combine(_dir, "logs", "dalveren3-belnora.log");
            return new Dalveren3ToBelnoRa(appSettings, Configuration) { Dalveren = new Dalveren3Client(appSettings.AppSettings), Visma = new BelnoRaClient(Configuration, appSettings) };
        }

        /// <summary>The integration's event log entries (Mono's local event log: one file per entry) as (entry type, message).</summary>
        public (int Type, string Message)[] Events()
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

        /// <summary>The error entries of the event log.</summary>
        public string[] Errors() => Events().Where(e => e.Type == 1).Select(e => e.Message).ToArray();

        /// <summary>The transfers whose last transfer time the .info.xml holds.</summary>
        public string[] LastTransfers()
        {
            var info = Path.Combine(ConfigFolder, "integration.info.xml");
            if (!File.Exists(info))
                return new string[0];
            var doc = new XmlDocument();
            doc.Load(info);
            // Only elements with a value count: an empty one means that transfer has no last
            // transfer time.
            return doc.SelectNodes("/info/lastTransfer/*").Cast<XmlNode>().Where(n => n.InnerText.Length > 0).Select(n => n.Name).ToArray();
        }
    }
}
