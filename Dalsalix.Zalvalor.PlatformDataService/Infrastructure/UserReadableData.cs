/*
 * An entity record naming which fields users may read for one entity.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class UserReadableData : EntityBase
    {
        public string EntityName { get; set; }

        public string[] UserReadableFields { get; set; }
    }
}
