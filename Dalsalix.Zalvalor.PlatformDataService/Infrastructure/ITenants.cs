/*
 * Declares tenant and site lookups: tenants by id or name, sites by host name, id or tenant, a
 * tenant's database connection string, and all registered tenants.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface ITenants
    {
        Tenant GetTenantByID(string tenantId);
        Site GetSiteByHostName(string hostName);
        Tenant GetTenantByName(string tenantName);
        IEnumerable<Site> GetSitesByTenantId(string tenantId);
        Site GetSiteById(string siteId);
        string GetTenantDatabaseConnectionString(string tenantId);
        IEnumerable<Tenant> GetAllRegisteredTenants();
    }
}
