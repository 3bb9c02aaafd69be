/*
 * Contract for getting the BelnoRa configuration for a given API key.
 */
using ElbeDor.Integrations.Configurations.BelnoRa;

namespace ElbeDor.Integration.Configuration.BelnoRa.Client
{
    public interface IConfigurationService
    {
        Integrations.Configurations.BelnoRa.Configuration Get(string apiKey);
    }
}
