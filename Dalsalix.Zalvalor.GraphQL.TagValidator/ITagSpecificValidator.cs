using Dalsalix.Zalvalor.GraphQL.Entity;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.GraphQL.TagValidator
{
    /// <summary>
    /// A validator that a tag registration names, run on every record carrying that tag.
    /// </summary>
    public abstract class ITagSpecificValidator
    {
        public abstract ValidationResult IsSatisfiedby(EntityBase entity);
    }
}
