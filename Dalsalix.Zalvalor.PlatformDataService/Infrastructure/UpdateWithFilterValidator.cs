/*
 * Validates a batch of entities for an update, one at a time. For each entity it applies the
 * declared rules and then the tag-based validation engine, and it returns the first failing
 * result. No rule here requires Tags to be non-empty. ItemId must refer to an item the current
 * user may update.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class UpdateWithFilterValidator : AbstractValidator<EntityBase>
    {

        private readonly Dalsalix.Zalvalor.GraphQL.TagValidator.IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ITagBasedValidationEngine tagBasedValidationEngine;

        public UpdateWithFilterValidator(IAppSettings appSettings,TagValidator tagValidator,Dalsalix.Zalvalor.GraphQL.TagValidator.IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider, ITagBasedValidationEngine tagBasedValidationEngine)
        {
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
            this.tagBasedValidationEngine = tagBasedValidationEngine;

            this.RuleFor(u => u.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Language field should not be empty");
            this.RuleForEach(u => u.Tags).SetValidator(tagValidator);
            // The entity name given to the repository is the entity's runtime type name, and the
            // security context is fetched again for each entity validated.
            this.RuleFor(u => u.ItemId).Must((entity, arg) =>
            {
                var securityContext = this.securityContextProvider.GetSecurityContext();
                bool itemExist = this.validationRepository.EntityExistsWithUpdatePermission(entity.GetType().Name, entity.ItemId, securityContext.UserId, securityContext.Roles.ToArray());

                return itemExist;
            }).WithMessage("Current user does not have permission to update the entity");
        }

        public ValidationResult IsSatisfiedby(IEnumerable<EntityBase> entities)
        {
            // An empty sequence returns a valid result, and later entities are not checked once
            // one fails.
            foreach(var entity in entities)
            {
                var result = this.Validate(entity);

                if (!result.IsValid)
                {
                    return result;
                }

                // Tag rules run only after the entity's own rules passed.
                var tagResult = this.tagBasedValidationEngine.ValidateByTags(entity);

                if (!tagResult.IsValid)
                {
                    return tagResult;
                }
            }
        

            return new ValidationResult();
        }
    }
}
