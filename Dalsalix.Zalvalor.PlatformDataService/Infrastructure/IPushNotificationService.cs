/*
 * Declares an asynchronous notification that accepts any object as its payload.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IPushNotificationService
    {
        Task NotifyAsync(object payload);
    }
}
