/*
 * Reads a setting as a flag: "yes", "true" or "1" in any letter case give true; anything else,
 * including null, gives false.
 */
namespace ElbeDor.Integration {
	public static class ConfigurationUtil {
		public static bool GetConfigurationValueAsBoolean(string value) {
			return "yes".Equals(value, System.StringComparison.OrdinalIgnoreCase) ||
				   "true".Equals(value, System.StringComparison.OrdinalIgnoreCase) ||
				   "1".Equals(value, System.StringComparison.OrdinalIgnoreCase);
		}
	}
}
