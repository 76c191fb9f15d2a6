/*
 * Declares the contract for parsing a JSON string into primary-entity parse results, either as one
 * result, as a list, or for a filter update, each given an entity name, user and tenant.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IPrimaryEntityBuilder
    {
        JsonParseResult ParseJsonToPrimaryEntity(string primaryEntityName, string jsonString, string user, string tenantId, bool forInsert = false);
        /// <summary>
        /// Unlike the single-entity variant, forInsert has no default here and must be passed.
        /// </summary>
        List<JsonParseResult> ParseJsonToPrimaryEntityList(string primaryEntityName, string jsonString, string userId, string tenantId, bool forInsert);
        JsonParseResult ParseJsonToPrimaryEntityForFilterUpdate(string entityName, string jsonString, string user, string tenantId);
    }

   
}
