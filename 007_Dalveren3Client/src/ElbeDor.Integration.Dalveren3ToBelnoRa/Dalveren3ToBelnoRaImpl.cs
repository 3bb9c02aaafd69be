/*
 * Runs one Dalveren 3 to BelnoRa transfer per integration .config file in a folder. The folder
 * comes from the ConfigFolder setting, or else from the calling assembly's directory. A single
 * configuration service, built from the "Configuration Url" setting or a built-in default, serves
 * every file. Files are handled one after another. An exception in one file's transfer ends the
 * loop for the files after it.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using ElbeDor.Connector.BelnoRa;
using ElbeDor.Connector.Dalveren3;

namespace ElbeDor.Integration
{
    /// <summary>
    /// Runs the Dalveren 3 to BelnoRa transfer for each integration config file.
    /// </summary>
    public static class Dalveren3ToBelnoRaImpl
    {
        /// <summary>
        /// Static method that transfers data for each config files.
        /// </summary>
        public static void TransferAll()
        {
            var configFolder = ConfigurationManager.AppSettings["ConfigFolder"];
            if (string.IsNullOrEmpty(configFolder))
            {
                configFolder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            }
            // If the folder is missing, the method returns without doing anything or throwing.
            if (Directory.Exists(configFolder))
            {
                string configUrl = ConfigurationManager.AppSettings["Configuration Url"];
                if (string.IsNullOrEmpty(configUrl))
                {
                    configUrl = "https://sync.dalveren.com/webservice/S3/";
                }
                var configService = new Integration.Configuration.BelnoRa.Client.ConfigurationService(new Integration.Configuration.Client.ConfigurationService(configUrl));
                // TopDirectoryOnly means .config files in subfolders are ignored.
                string[] files = Directory.GetFiles(configFolder, "*.config", SearchOption.TopDirectoryOnly);
                foreach (var file in files)
                {
                    // Skips files such as app.exe.config that also match *.config. The suffix
                    // check ignores case.
                    if (file.EndsWith(".exe.config", StringComparison.OrdinalIgnoreCase)) continue;
                    var appSettings = new AppSettingsFile(file);
                    // ?.Value gives null when the file has no Dalveren3ApiKey entry, and that null
                    // is passed to Get unchanged.
                    var apiKey = appSettings.AppSettings.Settings["Dalveren3ApiKey"]?.Value;
                    var configuration = configService.Get(apiKey);
                    // Both clients are built from this file's own settings and fetched
                    // configuration, so each file's transfer is separate.
                    var transferrer = new Dalveren3ToBelnoRa(appSettings, configuration)
                    {
                        Dalveren = new Dalveren3Client(appSettings.AppSettings),
                        Visma = new BelnoRaClient(configuration, appSettings)
                    };
                    transferrer.Transfer();
                }
            }
        }
    }
}
