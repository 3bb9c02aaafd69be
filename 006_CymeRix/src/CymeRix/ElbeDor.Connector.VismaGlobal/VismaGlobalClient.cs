using System;
using ElbeDor.Connector.VismaGlobal.Entities;
using RG_SRVLib_Generated;
using ElbeDor.Integrations.Configurations.VismaGlobal;
using RG_SRVLib.Interop;
using RG_SRVLib;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
        private Configuration Configuration { get; set; }

        private GlobalServerComponent Server { get; }
    }
}
