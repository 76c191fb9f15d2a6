/*
 * Opens one MongoDB database per registered tenant when constructed and hands it out by tenant id,
 * or by the tenant of the current security context. Databases are named after each tenant's ItemId
 * and keyed by its lowercase form, so lookups ignore case.
 */
using MongoDB.Driver;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class MongodbDataContextProvider
    {
        private readonly ISecurityContextProvider securityContextProvider;

        private readonly IDictionary<string, IMongoDatabase> mongoDatabases =
            new SortedDictionary<string, IMongoDatabase>();

        public MongodbDataContextProvider(ITenants tenants,
            ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            foreach (var tenant in tenants.GetAllRegisteredTenants())
            {
                // Each tenant gets its own MongoClient, built from that tenant's connection
                // string.
                var mongoDatabase = new MongoClient(tenant.TenantDatabaseConnectionString)
                    .GetDatabase(tenant.ItemId);

                // Add throws on a duplicate key, so two tenants whose ItemIds differ only in case
                // stop construction.
                mongoDatabases.Add(tenant.ItemId.ToLower(), mongoDatabase);
            }
        }

        public IMongoDatabase GetTenantDataContext(string tenantId)
        {
            // An id not registered at construction throws KeyNotFoundException.
            return mongoDatabases[tenantId.ToLower()];
        }

        public IMongoDatabase GetTenantDataContext()
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // This works only if the security context's TenantId equals some tenant's ItemId,
            // ignoring case.
            return GetTenantDataContext(securityContext.TenantId);
        }

        public IQueryable<T> GetQueryableCollection<T>()
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            return GetQueryableCollection<T>(securityContext.TenantId);
        }

        public IQueryable<T> GetQueryableCollection<T>(string tenantId)
        {
            return GetTenantDataContext(tenantId)
                .GetCollection<T>($"{typeof(T).Name}s").AsQueryable();
        }
    }
}
