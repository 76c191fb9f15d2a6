/*
 * Contract for asynchronously publishing an event type with event and command payloads.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IGenericEventPublisher
    {
        Task PublishAsync(string eventType, string eventPayload, string commandPayload);
    }
}
