/*
 * Runs the tag-specific validators registered for the current tenant, the entity's runtime type
 * name and its tags, and stops at the first one that reports failures. The security context
 * supplies the tenant, so the set of validators can differ per tenant.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class TagBasedValidationEngine : ITagBasedValidationEngine
    {
        private readonly ITagValidatorRegistry tagValidatorRegistry;
        private readonly ISecurityContextProvider securityContextProvider;

        public TagBasedValidationEngine(
                                         ISecurityContextProvider securityContextProvider,
                                         ITagValidatorRegistry tagValidatorRegistry)
        {
            this.tagValidatorRegistry = tagValidatorRegistry;
            this.securityContextProvider = securityContextProvider;
            
        }
        public ValidationResult ValidateByTags(EntityBase entity)
        {

            SecurityContext securityContext = this.securityContextProvider.GetSecurityContext();
                      

            foreach (var tagSpecificValidator in this.tagValidatorRegistry.GetValidators(securityContext.TenantId, entity.GetType().Name, entity.Tags))
            {
                ValidationResult result;

                // Validators whose base class is generic are called by reflection on their public
                // IsSatisfiedby method, with the entity as the only argument, and the others are
                // called through the ITagSpecificValidator cast.
                if (tagSpecificValidator.GetType().BaseType.IsGenericType)
                {
                    result = (ValidationResult)tagSpecificValidator.GetType().GetMethod("IsSatisfiedby").Invoke(tagSpecificValidator, new object[] { entity });
                }
                else
                {
                    result = (tagSpecificValidator as Dalsalix.Zalvalor.GraphQL.TagValidator.ITagSpecificValidator).IsSatisfiedby(entity);
                }

                if (!result.IsValid)
                {
                    return result;
                }
            }

          
            // An empty ValidationResult is valid, so having no registered validators, or having
            // all of them pass, counts as success.
            return new ValidationResult();
        }

       
    }
}
