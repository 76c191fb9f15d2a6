// Stand-in for the platform's service bus: a message sent to a queue is handed, at once and in this
// process, to the listener the service subscribed to that queue, under the sender's security context.
using System;
using System.Collections.Concurrent;
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.Extensions.Logging;

namespace Dalsalix.Zalvalor.PlatformDataService.Stubs
{
    public class InProcessServiceClient : IServiceClient
    {
        private readonly ConcurrentDictionary<string, Action<object>> listeners = new ConcurrentDictionary<string, Action<object>>();
        private readonly ILogger<InProcessServiceClient> logger;

        public InProcessServiceClient(ILogger<InProcessServiceClient> logger)
        {
            this.logger = logger;
        }

        public void Subscribe(string queueName, Action<object> listener)
        {
            this.listeners[queueName] = listener;
        }

        public void SendToQueue<T>(string queueName, object message, SecurityContext context)
        {
            if (!this.listeners.TryGetValue(queueName, out var listener))
            {
                this.logger.LogWarning($"No listener on queue {queueName}; message {message.GetType().Name} dropped");
                return;
            }

            HeaderSecurityContextProvider.RunAs(context, () => listener(message));
        }
    }
}
