using System;
using System.IO;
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
            DataFile = Path.GetTempFileName();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "dalveren3-sample.json"), DataFile, true);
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

        public void Dispose()
        {
            _server.Stop();
            File.Delete(DataFile);
        }
    }
}
