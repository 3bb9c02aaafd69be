namespace ElbeDor.Integration.Services
{
    using System.ServiceProcess;

    internal static class Program
    {
        private static void Main() => ServiceBase.Run(new IntegrationService());
    }
}
