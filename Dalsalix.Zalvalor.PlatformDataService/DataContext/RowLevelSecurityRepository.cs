/*
 * Reads per-entity permission data from the tenant data context that GetTenantDataContext returns
 * when called with no argument. One lookup returns the first default-permission document for an
 * entity name; the other returns the readable-field list from the first matching UserReadableDatas
 * document.
 */
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class RowLevelSecurityRepository : IRowLevelSecurityRepository
    {
        private readonly MongodbDataContextProvider mongodbDataContextProvider;

        public RowLevelSecurityRepository(MongodbDataContextProvider mongodbDataContextProvider)
        {
            this.mongodbDataContextProvider = mongodbDataContextProvider;
        }

        /// <summary>
        /// Matches on EntityName only and takes the first document found, so the task's result is
        /// null when no document exists for the entity.
        /// </summary>
        public Task<Entity> GetRowLevelSecurityAsync(string entityName)
        {
            var filter = Builders<Entity>.Filter.Eq(e => e.EntityName, entityName);
            return mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection<Entity>("EntityDefaultPermissionSettingss")
                .Find(filter)
                .FirstOrDefaultAsync();
        }

        public async Task<string[]> GetUserReadableFieldsAsync(string entityName)
        {
            var filter = Builders<UserReadableData>.Filter.Eq(e => e.EntityName, entityName);
            var result = await mongodbDataContextProvider
                .GetTenantDataContext()
                .GetCollection<UserReadableData>("UserReadableDatas")
                .Find(filter)
                .FirstOrDefaultAsync();
            // A missing document gives an empty array rather than null, so callers can enumerate
            // the result without a null check.
            return result == null ? new string[0] : result.UserReadableFields;
        }
    }
}
