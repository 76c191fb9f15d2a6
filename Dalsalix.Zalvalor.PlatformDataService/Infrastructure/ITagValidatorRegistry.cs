/*
 * Declares fetching validators, typed as plain objects, for a tenant, entity and tag names.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface ITagValidatorRegistry
    {
        IEnumerable<object> GetValidators(string tenantId, string entityName, IEnumerable<string> tagNames);
    }
}
