// Part of the Dalveren 3 server stand-in (see Program.cs): the Dalveren 3 web API methods, one POST each.
namespace Dalveren3Server
{
    using System;
    using Newtonsoft.Json.Linq;

    internal static class Dalveren3Api
    {
        /// <summary>Runs API method <paramref name="method"/> with its named arguments on the data of one API key.</summary>
        public static JToken Handle(JObject tenant, string method, JObject args)
        {
            throw new NotSupportedException($"Unknown method {method}");
        }
    }
}
