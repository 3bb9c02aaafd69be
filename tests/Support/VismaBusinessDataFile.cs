using System.Configuration;

namespace ElbeDor.Integration.Tests.Support
{
    public static class VismaBusinessDataFile
    {
        /// <summary>Points the stand-in at a data file through the test host's .config, as a host program's App.config does.</summary>
        public static void Use(string path)
        {
            // Remove runs first so the setting ends up holding only this path, not this path added
            // to an earlier value.
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove("VismaBusinessDataFile");
            config.AppSettings.Settings.Add("VismaBusinessDataFile", path);
            config.Save(ConfigurationSaveMode.Modified);
        }
    }
}
