// Stand-ins for the platform's activity publisher, generic event publisher and push notification
// service: each message is written to the service log.
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.PlatformDataService.Stubs
{
    /// <summary>
    /// Each publish or notify call only logs its input, with objects serialized as JSON, and
    /// completes at once; nothing is delivered.
    /// </summary>
    public class LogPublishers : IPlatformActivityPublisher, IGenericEventPublisher, IPushNotificationService
    {
        private readonly ILogger<LogPublishers> logger;

        public LogPublishers(ILogger<LogPublishers> logger)
        {
            this.logger = logger;
        }

        public Task PublishAsync(PlatformActivity activity)
        {
            this.logger.LogInformation($"Platform activity: {JsonConvert.SerializeObject(activity)}");
            return Task.CompletedTask;
        }

        public Task PublishAsync(string eventType, string eventPayload, string commandPayload)
        {
            this.logger.LogInformation($"Event {eventType}: {eventPayload} (command {commandPayload})");
            return Task.CompletedTask;
        }

        public Task NotifyAsync(object payload)
        {
            this.logger.LogInformation($"Push notification: {JsonConvert.SerializeObject(payload)}");
            return Task.CompletedTask;
        }
    }
}
