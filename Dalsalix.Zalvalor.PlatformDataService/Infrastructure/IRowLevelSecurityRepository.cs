/*
 * Declares async reads, by entity name, of row-level security and user-readable fields.
 */
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IRowLevelSecurityRepository
    {
        Task<Entity> GetRowLevelSecurityAsync(string entityName);

        Task<string[]> GetUserReadableFieldsAsync(string entityname);
    }
}
