namespace ElbeDor.Integration.Configuration.VismaGlobal.Client
{
    public class ConfigurationService
    {
        private readonly global::ElbeDor.Integration.Configuration.Client.IConfigurationService _service;

        public ConfigurationService(global::ElbeDor.Integration.Configuration.Client.IConfigurationService service)
        {
            _service = service;
        }

        public Integrations.Configurations.VismaGlobal.Configuration Get(string apiKey)
        {
            return _service.Get<ElbeDor.Integrations.Configurations.VismaGlobal.Configuration>("api/integrations/configurations/vismaglobal", apiKey);
        }
    }
}
