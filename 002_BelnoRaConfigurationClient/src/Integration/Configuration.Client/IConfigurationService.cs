/*
 * Contract for fetching a typed configuration object by path and API key.
 */
namespace ElbeDor.Integration.Configuration.Client
{
    public interface IConfigurationService
    {
        T Get<T>(string path, string apiKey);
    }
}
