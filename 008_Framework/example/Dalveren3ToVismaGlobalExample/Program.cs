namespace ElbeDor.Integration.Examples
{
    using System;
    using ElbeDor.Integration;

    /// <summary>
    /// Example start of the Dalveren 3 to Visma Global integration: one transfer for every integration
    /// .config in the ConfigFolder app setting, with the configuration from the "Configuration Url" service.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            Dalveren3ToVismaGlobal.TransferAll();
            Console.WriteLine("Transfer completed.");
        }
    }
}
