/*
 * Replaces the row-level permission lists on one stored item, and can first archive the item's
 * current lists. HandleAsync resolves the entity type from the cache and loads the full item. It
 * converts the command to a ChangeSecurityPermissionCommand and hands the permission check and the
 * list changes to static helpers on ChangeSecurityPermissionCommandHandler. Each failed check
 * returns a CommandResponse with one error and writes nothing. The archive record is inserted
 * before the item is updated, so a missing archive default stops the handler with the item
 * unchanged. The synchronous Handle does no work and returns an empty response.
 */
using System;
using System.Threading.Tasks;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ChangeSecurityPermissionWithRowLevelSecurityCommandHandler : ICommandHandler<ChangeSecurityPermissionWithRowLevelSecurityCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityRepository rowLevelSecurityRepository;

        public ChangeSecurityPermissionWithRowLevelSecurityCommandHandler(
            ICommandRepository commandRepository,
            IPrimaryEntityCache primaryEntityCache,
            IValidationRepository validationRepository,
            ISecurityContextProvider securityContextProvider,
            IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.validationRepository = validationRepository;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }

        public async Task<CommandResponse> HandleAsync(ChangeSecurityPermissionWithRowLevelSecurityCommand command)
        {
            var commandResponse = new CommandResponse();
            // A null type means the name is unknown to the cache. The item lookup below needs this
            // type, so this check runs first.
            var entityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            if (entityType == null)
            {
                commandResponse.Errors = new ValidationResult(new[]
                {
                    new ValidationFailure("Exception", "Invalid entity name specified")
                });

                return commandResponse;
            }

            if (string.IsNullOrEmpty(command.ItemId))
            {
                commandResponse.Errors = new ValidationResult(new[]
                {
                    new ValidationFailure("Exception", "ItemId should not be null")
                });

                return commandResponse;
            }

            // This is a direct cast: a null result stays null and is caught below, but an object
            // that is not an EntityBase throws.
            var entity = (EntityBase)validationRepository.GetFullItemById(command.ItemId, command.EntityName, entityType);
            if (entity == null)
            {
                commandResponse.Errors = new ValidationResult(new[]
                {
                    new ValidationFailure("Exception", "No item found to update")
                });

                return commandResponse;
            }

            var changeSecurityCommand = command.ToChangeSecurityPermissionCommand();
            var securityContext = securityContextProvider.GetSecurityContext();
            // The check uses the converted command, the loaded item and the caller's security
            // context. An invalid result is returned unchanged, so all of its failures reach the
            // caller.
            var validationResult = ChangeSecurityPermissionCommandHandler.ValidateIfAllowedToModifyRowLevelSecurity(
                changeSecurityCommand, entity, securityContext);

            if (!validationResult.IsValid)
            {
                commandResponse.Errors = validationResult;

                return commandResponse;
            }

            if (command.IsArchiveRequired)
            {
                // The archive record's own permissions come from the defaults stored under
                // EntitySecurityPermissionsArchive, not from the item being changed.
                var defaultArchivePermissions = await rowLevelSecurityRepository.GetRowLevelSecurityAsync("EntitySecurityPermissionsArchive");
                if (defaultArchivePermissions == null)
                {
                    commandResponse.Errors = new ValidationResult(new[]
                    {
                        new ValidationFailure("Exception", "An entry required for EntitySecurityPermissionsArchive in  EntityDefaultPermissionSettings for archiving")
                    });

                    return commandResponse;
                }

                var primaryEntityType = primaryEntityCache.GetPrimaryEntityType("EntitySecurityPermissionsArchive");
                // The For-prefixed fields copy the item's current lists before they are
                // overwritten, together with its entity name, item id and the command's reference
                // id. A fresh GUID as ItemId makes every archive a separate record. The unprefixed
                // permission fields take the archive defaults.
                var serializedObject = JsonConvert.SerializeObject(new
                {
                    ForIdsAllowedToRead = entity.IdsAllowedToRead,
                    ForIdsAllowedToWrite = entity.IdsAllowedToWrite,
                    ForIdsAllowedToUpdate = entity.IdsAllowedToUpdate,
                    ForIdsAllowedToDelete = entity.IdsAllowedToDelete,
                    ForRolesAllowedToRead = entity.RolesAllowedToRead,
                    ForRolesAllowedToWrite = entity.RolesAllowedToWrite,
                    ForRolesAllowedToUpdate = entity.RolesAllowedToUpdate,
                    ForRolesAllowedToDelete = entity.RolesAllowedToDelete,
                    ForEntityName = command.EntityName,
                    ForItemId =entity.ItemId,
                    command.ReferenceId,
                    ItemId = Guid.NewGuid().ToString(),
                    defaultArchivePermissions.IdsAllowedToRead,
                    defaultArchivePermissions.IdsAllowedToWrite,
                    defaultArchivePermissions.IdsAllowedToUpdate,
                    defaultArchivePermissions.IdsAllowedToDelete,
                    defaultArchivePermissions.RolesAllowedToRead,
                    defaultArchivePermissions.RolesAllowedToWrite,
                    defaultArchivePermissions.RolesAllowedToUpdate,
                    defaultArchivePermissions.RolesAllowedToDelete
                });

                // Serializing the anonymous object and deserializing it into the cached archive
                // type maps the fields onto that type by property name, so the insert receives an
                // instance of the registered entity.
                await commandRepository.Insert("EntitySecurityPermissionsArchive", JsonConvert.DeserializeObject(serializedObject, primaryEntityType));
            }

            // The result is written back under the command's entity name. A response with no
            // errors means success.
            var updatedEntity = ChangeSecurityPermissionCommandHandler.ApplyRowLevelSecurityUpdates(entity, changeSecurityCommand);
            
            await commandRepository.Update(command.EntityName, updatedEntity);

            return commandResponse;
        }

        /// <summary>
        /// Only HandleAsync performs the change; this returns an empty response without reading the
        /// command.
        /// </summary>
        public CommandResponse Handle(ChangeSecurityPermissionWithRowLevelSecurityCommand command)
        {
            return new CommandResponse();
        }
    }
}
