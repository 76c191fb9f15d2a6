/*
 * Contract for validating an entity by name, with separate insert and update checks.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public interface IBaseEntityValidator
    {
        ValidationResult IsSatisfiedby(EntityBase entity,string entityName, bool forInsert);

    }
}
