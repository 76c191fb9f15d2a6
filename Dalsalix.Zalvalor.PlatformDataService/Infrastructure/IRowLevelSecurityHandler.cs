/*
 * Declares row-level security steps: interpreting configured ids and roles, asynchronously adding
 * security to an entity, and fetching an entity's user-readable field names.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IRowLevelSecurityHandler
    {
        string[] GetInterprettedIds(string[] idsInSettings);
        Task<EntityBase> AddRowLevelSecurityAsync(EntityBase entity);
        string[] GetInterprettedRoles(string[] rolesInSettings);

        Task<string[]> GetUserReadableFieldsAsync(string entityName);
    }
}
