/*
 * Loads all sites and tenants from the tenant registration database once, in the constructor, and
 * answers every lookup against those in-memory arrays. Changes made to the database later are not
 * reflected in an existing instance.
 */
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public class Tenants : ITenants
    {
        private readonly Site[] sites;
        private readonly Tenant[] tenants;

        public const string TENANT_REGISTRATION_DATABASE_NAME = "TenantRegistrations";

        public Tenants(IAppSettings appSettings)
        {
            var mongoDb = new MongoClient(appSettings.TenantRegistrationDatabaseConnectionString).GetDatabase(TENANT_REGISTRATION_DATABASE_NAME);
            sites = mongoDb.GetCollection<Site>("Sites").Find(_ => true).ToEnumerable().ToArray();
            tenants = mongoDb.GetCollection<Tenant>("Tenants").Find(_ => true).ToEnumerable().ToArray();
        }

        public Tenant GetTenantByID(string tenantId)
        {
            // Tenant id comparison ignores case, unlike the name lookup below.
            return tenants.FirstOrDefault(t => t.ItemId.Equals(tenantId, StringComparison.InvariantCultureIgnoreCase));
        }

        public Site GetSiteByHostName(string hostName)
        {
            // A site with a null HostName is compared as an empty string, so a null host name
            // never matches a non-empty hostName.
            return sites.FirstOrDefault(s => (s.HostName ?? string.Empty).Equals(hostName, StringComparison.InvariantCultureIgnoreCase));
        }

        public Tenant GetTenantByName(string tenantName)
        {
            // The tenant name must match exactly, including case.
            return tenants.FirstOrDefault(t => t.TenantName == tenantName);
        }

        public IEnumerable<Site> GetSitesByTenantId(string tenantId)
        {
            return sites.Where(s => s.TenantId == tenantId);
        }

        public Site GetSiteById(string siteId)
        {
            return sites.FirstOrDefault(s => s.ItemId == siteId);
        }

        public string GetTenantDatabaseConnectionString(string tenantId)
        {
            var tenant = tenants.FirstOrDefault(t => t.ItemId.Equals(tenantId, StringComparison.InvariantCultureIgnoreCase));
            // An unknown tenant id gives an empty string rather than null.
            return tenant == null ? string.Empty : tenant.TenantDatabaseConnectionString;
        }

        public IEnumerable<Tenant> GetAllRegisteredTenants()
        {
            // Returns the loaded array itself as an enumerable, not a copy.
            return tenants;
        }
    }
}
