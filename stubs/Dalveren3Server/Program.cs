// Stand-in for the Dalveren 3 server: the Dalveren 3 web API that Dalveren3Client calls and the configuration
// service ("Configuration Url"), on 127.0.0.1. Not ElbeDor's code: it keeps everything in one JSON data file,
// keyed by API key: { "<api key>": { "configurations": { "belnora": {...}, "vismaglobal": {...} }, <entities> } }.
// Usage: Dalveren3Server PORT DATAFILE
namespace Dalveren3Server
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class Server
    {
        private const string ConfigurationPath = "/api/integrations/configurations/";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _dataFile;
        private readonly object _lock = new object();

        public Server(int port, string dataFile)
        {
            _dataFile = dataFile;
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine($"Dalveren 3 stand-in listening on http://127.0.0.1:{args[0]}/ with {args[1]}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Answer(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener.Close();

        private void Answer(HttpListenerContext context)
        {
            int status = 200;
            string text;
            try
            {
                text = Handle(context.Request, ref status);
            }
            catch (Exception e)
            {
                status = 400;
                text = e.Message;
            }
            var bytes = Encoding.UTF8.GetBytes(text ?? "null");
            context.Response.StatusCode = status;
            context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private string Handle(HttpListenerRequest request, ref int status)
        {
            var path = request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            lock (_lock)
            {
                var data = JObject.Parse(File.ReadAllText(_dataFile));
                var tenant = data[request.Headers["ApiKey"] ?? string.Empty] as JObject;
                if (tenant == null)
                {
                    status = 401;
                    return "Unknown API key";
                }
                if (path.StartsWith(ConfigurationPath, StringComparison.OrdinalIgnoreCase))
                {
                    var configuration = tenant["configurations"]?[path.Substring(ConfigurationPath.Length).Trim('/')];
                    if (configuration == null)
                        status = 404;
                    return configuration == null ? "Configuration not found" : configuration.ToString(Formatting.None);
                }
                var args = string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
                var result = Dalveren3Api.Handle(tenant, path.Trim('/'), args);
                File.WriteAllText(_dataFile, data.ToString(Formatting.Indented));
                return result == null ? "null" : result.ToString(Formatting.None);
            }
        }
    }
}
