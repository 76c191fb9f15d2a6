/*
 * Validates an entity before it is saved, in three stages. First come the declared rules: a
 * non-empty Language, a non-empty Tags array, and each tag checked by TagValidator. Next comes a
 * repository check that differs for insert and update. Last come the tag-specific rules from the
 * tag-based validation engine. Each stage runs only when the previous one passed, so the caller
 * gets the result of the first failing stage.
 */
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Entity;
using FluentValidation.Results;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.TagValidator;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class BaseEntityValidator :  AbstractValidator<EntityBase>, IBaseEntityValidator
    {         
        private readonly Dalsalix.Zalvalor.GraphQL.TagValidator.IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ITagBasedValidationEngine tagBasedValidationEngine;

        public BaseEntityValidator(TagValidator tagValidator,Dalsalix.Zalvalor.GraphQL.TagValidator.IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider,ITagBasedValidationEngine tagBasedValidationEngine)
        {
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
            this.tagBasedValidationEngine = tagBasedValidationEngine;
            

            // With StopOnFirstFailure, a null Language stops at NotNull, so only one failure is
            // reported for it.
            this.RuleFor(u => u.Language).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("Language field should not be empty");
            this.RuleFor(u => u.Tags).Must((tags) => tags != null && tags.Length>0).WithMessage("Tags array can not be null or empty");
            this.RuleForEach(u => u.Tags).SetValidator(tagValidator);

           
        }

        public ValidationResult IsSatisfiedby(EntityBase entity,string entityName, bool forInsert)
        {
            var result = this.Validate(entity);

            if (!result.IsValid)
            {
                return result;
            }

            // An insert requires the ItemId to be unused in the named entity collection, and any
            // item found by that id fails.
            if (forInsert)
            {
                var existItem = this.validationRepository.GetItemById(entity.ItemId, entityName);
                if(existItem !=null)
                {
                    return new ValidationResult(new[] { new ValidationFailure("ItemId", "Item Id already exists") });
                }
            }
            else
            {
                //use validation repository
                var securityContext = this.securityContextProvider.GetSecurityContext();
                // An update needs the item to exist and the current user's id and roles to grant
                // update permission, and both cases share one failure message.
                bool itemExist = this.validationRepository.EntityExistsWithUpdatePermission(entityName, entity.ItemId, securityContext.UserId, securityContext.Roles.ToArray());
                if (!itemExist)
                {
                    return new ValidationResult(new[] { new ValidationFailure("ItemId", "Item doesn't exist or you don't have enough permission") });
                }

            }

            // This is reached only after the insert or update check passed, and its result, valid
            // or not, is returned as is.
            return this.tagBasedValidationEngine.ValidateByTags(entity);
        }
      
    }
}
