using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ElbeDor.Integration.Tests.Support
{
    /// <summary>Starts the Dalveren 3 stand-in server on a free port with a copy of its sample data.</summary>
    public sealed class Dalveren3TestServer : IDisposable
    {
        public const string ApiKey = "sample-api-key";
        private readonly Dalveren3Server.Server _server;

        public Dalveren3TestServer()
        {
            // A copy is used so the server's writes never reach the shipped sample;
            // GetTempFileName has already created the file, hence the overwrite.
            DataFile = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dalveren3-sample.json"), DataFile, true);
            // Binding to port 0 lets the OS pick a free loopback port. The listener is stopped
            // again so the server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _server = new Dalveren3Server.Server(port, DataFile);
            _server.Start();
        }

        public string Url { get; }

        public string DataFile { get; }

        /// <summary>Writes an integration .config whose Dalveren 3 API is this server (or <paramref name="apiUrl"/>).</summary>
        public void WriteIntegrationConfig(string path, string apiUrl = null, string apiKey = ApiKey) =>
            WriteAppSettings(path, ("Dalveren3ApiUrl", apiUrl ?? Url), ("Dalveren3ApiKey", apiKey));

        /// <summary>Runs <paramref name="call"/> in an AppDomain whose config file holds the program's app settings, as a program runs.</summary>
        public static void RunAsProgram(string programConfig, CrossAppDomainDelegate call, params (string Key, string Value)[] settings)
        {
            WriteAppSettings(programConfig, settings);
            var domain = AppDomain.CreateDomain("Program", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = programConfig });
            try
            {
                // Settings are read through the new domain's ConfigurationFile, so the call sees
                // only the settings written above.
                domain.DoCallBack(call);
            }
            finally
            {
                // The domain is unloaded in finally, so it is unloaded even when the call throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// This rewrites the whole file, so each call leaves only the settings passed to it.
        /// </summary>
        private static void WriteAppSettings(string path, params (string Key, string Value)[] settings) =>
            File.WriteAllText(path, "<?xml version=\"1.0\"?><configuration><appSettings>" +
                string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings></configuration>");

        public void Dispose()
        {
            // The server is stopped before its data file is deleted, since it reads and writes
            // that file.
            _server.Stop();
            File.Delete(DataFile);
        }
    }
}
