/*
 * Changes the permission lists of one stored record. HandleAsync checks the entity name and item
 * id, loads the record, and requires the caller to be its creator. It then checks the caller's
 * rights against the record's current lists, copies each non-null list from the command onto the
 * record, and saves it. The rights check and the list copy are public static so other handlers can
 * call them. ChangeOwnershipCommandHandler calls the check with a command it builds for each owned
 * record.
 */
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    /// <summary>
    /// Changes permissions on one record, and only for its creator who also holds the matching
    /// rights.
    /// </summary>
    public class ChangeSecurityPermissionCommandHandler : ICommandHandler<ChangeSecurityPermissionCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        /// <summary>
        /// Used only to load the full record. Every write goes through commandRepository.
        /// </summary>
        private readonly IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public ChangeSecurityPermissionCommandHandler(ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache, IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider)
        {
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(ChangeSecurityPermissionCommand command)
        {
            var response = new CommandResponse();

            // The resolved type is used twice: to reject an unknown entity name, and to load the
            // record with the right type. An unknown name is reported before the item id is
            // checked.
            var entityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            if(entityType == null)
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "Invalid entity name specified") });
                return response;
            }
            // IsNullOrEmpty lets a whitespace-only id through, so that id is looked up and ends as
            // "No item found to update".
            if(string.IsNullOrEmpty(command.ItemId))
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "ItemId should not be null") });
                return response;
            }
            
            // Throws an invalid cast if the stored item is not an EntityBase.
            var item = (EntityBase)validationRepository.GetFullItemById(command.ItemId, command.EntityName, entityType);
            if(item == null)
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "No item found to update") });
                return response;
            }

            var securityContext = securityContextProvider.GetSecurityContext();
            // CreatedBy must be non-null or this throws. Only the creator passes, whatever roles
            // they hold.
            if (!item.CreatedBy.Equals(securityContext.UserId))
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "You can only update your data") });
                return response;
            }

            // This check must run before ApplyRowLevelSecurityUpdates. That method changes item in
            // place, so a later check would compare against the new lists instead of the stored
            // ones.
            var validationResult = ValidateIfAllowedToModifyRowLevelSecurity(command, item, securityContext);
            if (!validationResult.IsValid)
            {
                response.Errors = validationResult;
                return response;
            }

            EntityBase updatedEntity = ApplyRowLevelSecurityUpdates(item, command);

            // The whole loaded entity is handed to Update, unlike the other handlers, which pass a
            // dictionary of fields. A command with every list null still passes validation and
            // reaches this call with the record unchanged.
            await commandRepository.Update(command.EntityName, updatedEntity);

            return response;
        }

        /// <summary>
        /// Changes the given entity in place and returns it. Lists left null in the command stay as
        /// they are, while an empty array clears the list.
        /// </summary>
        public static EntityBase ApplyRowLevelSecurityUpdates(EntityBase entity , ChangeSecurityPermissionCommand command)
        {
            // The command's arrays are assigned by reference, not copied. Example: a command with
            // RolesAllowedToRead = [] and all other lists null clears only the read roles and
            // leaves the other five lists as stored.
            if (command.RolesAllowedToRead != null)
            {
                entity.RolesAllowedToRead = command.RolesAllowedToRead;
            }
            if ( command.RolesAllowedToUpdate != null)
            {
                entity.RolesAllowedToUpdate = command.RolesAllowedToUpdate;
            }
            if ( command.RolesAllowedToDelete != null)
            {
                entity.RolesAllowedToDelete = command.RolesAllowedToDelete;
            }
            if ( command.IdsAllowedToRead != null)
            {
                entity.IdsAllowedToRead = command.IdsAllowedToRead;
            }
            if ( command.IdsAllowedToUpdate != null)
            {
                entity.IdsAllowedToUpdate = command.IdsAllowedToUpdate;
            }
            if ( command.IdsAllowedToDelete != null)
            {
                entity.IdsAllowedToDelete = command.IdsAllowedToDelete;
            }

            return entity;
        }

        /// <summary>
        /// Public and static so the ownership handler can reuse it with the permissions that would
        /// result. In that case a non-null list also requires the matching current right.
        /// </summary>
        public static ValidationResult ValidateIfAllowedToModifyRowLevelSecurity(ChangeSecurityPermissionCommand command, EntityBase entity, SecurityContext securityContext)
        {


            var currentUserId = securityContext.UserId;
            var currentUserRoles = securityContext.Roles;

            // Delete lists need delete rights and the other four lists need update rights. A null
            // command list demands no right.
            if ((command.IdsAllowedToDelete != null) || (command.RolesAllowedToDelete != null) )
            {
                // A null stored list counts as empty, so it grants nothing and only the caller's
                // id or roles in a non-null list can pass.
                var entityIdsCurrentlyAllowedToDelete = entity.IdsAllowedToDelete ?? new string[0];
                var entityRolesCurrentlyAllowedToDelete = entity.RolesAllowedToDelete ?? new string[0];

                // The id check uses Contains and the role check uses Equals, so both are exact and
                // case-sensitive. Example: caller "u1" with roles ["editor"] passes when
                // RolesAllowedToDelete is ["editor"], but not when it is ["Editor"].
                if (!(entityIdsCurrentlyAllowedToDelete.Contains(currentUserId) ||
                    entityRolesCurrentlyAllowedToDelete.Any(d => currentUserRoles.Any(r => r.Equals(d)))))
                {
                    return new ValidationResult(new[] { new ValidationFailure("Exception", $"You are not allowed change the current record's RLS on IdsAllowedToDelete, RolesAllowedToDelete. Entity Name:{command.EntityName}, ItemId: {entity.ItemId}") });
                }
            }

            // A command that touches both delete and other lists must pass both checks. Only the
            // first failure is returned, so a caller lacking both rights sees just the delete
            // message.
            if ((command.IdsAllowedToRead != null ) ||
                (command.RolesAllowedToRead != null ) ||
                (command.IdsAllowedToUpdate != null ) ||
                (command.RolesAllowedToUpdate != null ))
            {
                var entityIdsCurrentlyAllowedToUpdate = entity.IdsAllowedToUpdate ?? new string[0];
                var entityRolesCurrentlyAllowedToUpdate = entity.RolesAllowedToUpdate ?? new string[0];

                if (!(entityIdsCurrentlyAllowedToUpdate.Contains(currentUserId) ||
                    entityRolesCurrentlyAllowedToUpdate.Any(d => currentUserRoles.Any(r => r.Equals(d)))))
                {
                    return new ValidationResult(new[] { new ValidationFailure("Exception", "You are not allowed change the current record's RLS on IdsAllowedToRead, RolesAllowedToRead, IdsAllowedToUpdate, RolesAllowedToUpdate") });
                }
            }

            // An empty ValidationResult has no failures, so IsValid is true. This is also the
            // result when every list in the command is null.
            return new ValidationResult();
        }

        /// <summary>
        /// This synchronous entry point performs no work and always returns an empty success
        /// response.
        /// </summary>
        public CommandResponse Handle(ChangeSecurityPermissionCommand command)
        {
            return new CommandResponse();
        }
    }
}
