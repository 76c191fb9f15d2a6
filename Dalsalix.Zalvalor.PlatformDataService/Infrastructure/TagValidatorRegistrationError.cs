/*
 * Tag-specific validator that never passes: each call returns one failure carrying ErrorMessage
 * under the property name "TagRegistertion", so the tag-based engine stops on it.
 */
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class TagValidatorRegistrationError : Dalsalix.Zalvalor.GraphQL.TagValidator.ITagSpecificValidator
    {
        public string ErrorMessage { get; set; }

        public override ValidationResult IsSatisfiedby(EntityBase entity)
        {
            var result = new ValidationFailure("TagRegistertion", this.ErrorMessage);
            return new ValidationResult(new[] { result });
        }
    }
}
