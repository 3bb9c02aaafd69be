/*
 * Process entry point that hands a new IntegrationService to ServiceBase.Run, which blocks until
 * the service stops.
 */
namespace ElbeDor.Integration.Services
{
    using System.ServiceProcess;
    using ElbeDor.Integration;

    internal static class Program
    {
        private static void Main() => ServiceBase.Run(new IntegrationService());
    }
}
