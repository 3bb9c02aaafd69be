/*
 * Gets the BelnoRa configuration by handing a fixed route and the caller's API key to the injected
 * general configuration client, returning its result typed as the BelnoRa configuration.
 */
using ElbeDor.Integrations.Configurations.BelnoRa;

namespace ElbeDor.Integration.Configuration.BelnoRa.Client
{
    public class ConfigurationService : IConfigurationService
    {        
        private readonly global::ElbeDor.Integration.Configuration.Client.IConfigurationService _service;

        public ConfigurationService(global::ElbeDor.Integration.Configuration.Client.IConfigurationService service)
        {
            _service = service;
        }

        public Integrations.Configurations.BelnoRa.Configuration Get(string apiKey)
        {
            // The route is fixed here; apiKey is forwarded unchanged with no checks.
            return _service.Get<ElbeDor.Integrations.Configurations.BelnoRa.Configuration>("api/integrations/configurations/belnora", apiKey);
        }
    }
}
