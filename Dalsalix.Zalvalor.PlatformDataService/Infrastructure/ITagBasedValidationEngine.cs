/*
 * Declares validation of an entity by its tags, returning a FluentValidation result.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface ITagBasedValidationEngine
    {
        ValidationResult ValidateByTags(EntityBase entity);
    }
}
