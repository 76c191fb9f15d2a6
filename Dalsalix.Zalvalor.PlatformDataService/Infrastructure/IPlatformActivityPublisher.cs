/*
 * Contract for asynchronously publishing one PlatformActivity, returning a task to await.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IPlatformActivityPublisher
    {
        Task PublishAsync(PlatformActivity activity);
    }
}
