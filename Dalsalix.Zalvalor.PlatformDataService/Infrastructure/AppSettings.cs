/*
 * Exposes three settings by key from the injected configuration. Nothing is cached: each property
 * reads the configuration on every access, and a missing key yields null rather than an error.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Extensions.Configuration;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// The service's settings, read from its settings file (and the command line).
    /// </summary>
    public class AppSettings : IAppSettings
    {
        private readonly IConfiguration configuration;

        public AppSettings(IConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string ServiceName => this.configuration["ServiceName"];

        public string TenantRegistrationDatabaseConnectionString => this.configuration["TenantRegistrationDatabaseConnectionString"];

        public string ZalvalorDataChangeOvserverQueueName => this.configuration["ZalvalorDataChangeOvserverQueueName"];
    }
}
