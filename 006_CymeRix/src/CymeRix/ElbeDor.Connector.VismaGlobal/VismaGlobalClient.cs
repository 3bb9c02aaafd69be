using System;
using ElbeDor.Connector.VismaGlobal.Entities;
using ElbeDor.Integrations.Configurations.VismaGlobal;
using RG_SRVLib.Interop;
using RG_SRVLib;

namespace ElbeDor.Connector.VismaGlobal
{
    public partial class VismaGlobalClient : VismaClient, IDisposable
    {
    }
}
