/*
 * Entity holding a tag name, validator type, whether validation is required, and the entity it
 * applies to.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure

{
    public class TagValidatorEntity : EntityBase
    {
        public string TagName { get; set; }

        public string ValidatorType { get; set; }

        public bool ValidationRequire { get; set; }

        public string AppliesToEntity { get; set; }
    }
}
