/*
 * Inserts or updates a batch of records of one registered entity type from a JSON array.
 * HandleAsync checks that the entity is registered, deserializes the array into the entity's
 * primary type, requires an ItemId on each item, and loads the stored records with those ids.
 * ValidateEntities and PrepareEntities then match each incoming item to a stored record by ItemId.
 * Unmatched items are treated as new and stamped from a row-level security template built by
 * CreateRowLevelSecurity, while matched stored records receive the incoming values. Validation
 * finishes before anything is written, and nothing is stored if any item fails.
 */
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class UpsertCommandHandler : ICommandHandler<UpsertCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IBaseEntityValidator baseEntityValidator;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityRepository rowLevelSecurityRepository;
        /// <summary>
        /// Properties never copied from an incoming item onto a stored record: the identity, the
        /// eight permission lists, creation and tenant data, language, and the last-update stamps,
        /// which PrepareEntities sets from the security context instead. Names are matched ignoring
        /// case.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = 
        { 
            nameof(EntityBase.ItemId), 
            nameof(EntityBase.RolesAllowedToRead), 
            nameof(EntityBase.IdsAllowedToRead), 
            nameof(EntityBase.RolesAllowedToWrite), 
            nameof(EntityBase.IdsAllowedToWrite), 
            nameof(EntityBase.RolesAllowedToUpdate), 
            nameof(EntityBase.IdsAllowedToUpdate), 
            nameof(EntityBase.RolesAllowedToDelete), 
            nameof(EntityBase.IdsAllowedToDelete), 
            nameof(EntityBase.CreateDate), 
            nameof(EntityBase.CreatedBy), 
            nameof(EntityBase.Language), 
            nameof(EntityBase.TenantId), 
            nameof(EntityBase.LastUpdateDate), 
            nameof(EntityBase.LastUpdatedBy) 
        };

        public UpsertCommandHandler(
            ICommandRepository commandRepository, 
            IPrimaryEntityCache primaryEntityCache, 
            IBaseEntityValidator baseEntityValidator, 
            ISecurityContextProvider securityContextProvider,
            IRowLevelSecurityHandler rowLevelSecurityHandler,
            IRowLevelSecurityRepository rowLevelSecurityRepository
            )
        {
            this.commandRepository = commandRepository;
            this.baseEntityValidator = baseEntityValidator;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }

        public async Task<CommandResponse> HandleAsync(UpsertCommand command)
        {
            var response = new CommandResponse();
            var registeredEntityExists = commandRepository.EntityRegistered(command.EntityName);
            if (registeredEntityExists == false)
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");
                return response;
            }

            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            
            var entityArrayType = primaryEntityType.MakeArrayType();
            // The JSON must be an array. It is read as an array of the primary type, and array
            // covariance lets it be handled as object[].
            var commandEntities = JsonConvert.DeserializeObject(command.JsonString, entityArrayType) as object[];
            // ItemId is read by reflection and turned into a string. A missing value gives null,
            // so a single item without an id rejects the whole batch before any lookup.
            var commandEntityIds = commandEntities.Select(entity => entity.GetType().GetProperty("ItemId").GetValue(entity)?.ToString()).ToArray();
            if (commandEntityIds.Any(string.IsNullOrEmpty))
            {
                response.SetError("ItemId", "Entity has no item id");
                return response;
            }
            var existingEntities = commandRepository.GetAllEntitiesByIds( primaryEntityType, commandEntityIds);

            // Validation runs before the row-level security template exists, so new items are
            // checked without the creation stamps and permissions they will later receive.
            var validationResult = ValidateEntities(
                command.EntityName, primaryEntityType, commandEntities, existingEntities
                );
            if (!validationResult.IsValid)
                return new CommandResponse(validationResult);

            var securityContext = securityContextProvider.GetSecurityContext();
            // Built once per command, so every new item in the batch gets the same timestamps,
            // creator, tenant and permission lists.
            var rowLevelSecurity = await CreateRowLevelSecurity(command.EntityName, securityContext);

            var preparedEntities = PrepareEntities(
                command.EntityName, primaryEntityType, rowLevelSecurity, commandEntities, existingEntities
                );
            // PrepareEntities is an iterator, so its copying and stamping happen only while
            // UpsertAsync enumerates the sequence.
            await commandRepository.UpsertAsync(command.EntityName, preparedEntities);
            
            return response;
        }

        /// <summary>
        /// Loads the stored row-level security settings for the entity and turns them into a
        /// template. CreateDate and LastUpdateDate share one UTC instant, and the creator, updater
        /// and tenant come from the security context. Each id list and role list is passed through
        /// the handler's interpretation. The loaded object is changed in place and returned.
        /// </summary>
        private async Task<PlatformDataService.Infrastructure.Entity> CreateRowLevelSecurity(string entityName, SecurityContext securityContext)
        {
            var rowLevelSecurity = await rowLevelSecurityRepository.GetRowLevelSecurityAsync(entityName);
            var now = DateTime.UtcNow;
            rowLevelSecurity.CreateDate = now;
            rowLevelSecurity.CreatedBy = securityContext.UserId;
            rowLevelSecurity.LastUpdateDate = now;
            rowLevelSecurity.LastUpdatedBy = securityContext.UserId;
            rowLevelSecurity.TenantId = securityContext.TenantId;

            rowLevelSecurity.IdsAllowedToDelete = rowLevelSecurityHandler.GetInterprettedIds(rowLevelSecurity.IdsAllowedToDelete);
            rowLevelSecurity.IdsAllowedToRead = rowLevelSecurityHandler.GetInterprettedIds(rowLevelSecurity.IdsAllowedToRead);
            rowLevelSecurity.IdsAllowedToUpdate = rowLevelSecurityHandler.GetInterprettedIds(rowLevelSecurity.IdsAllowedToUpdate);
            rowLevelSecurity.IdsAllowedToWrite = rowLevelSecurityHandler.GetInterprettedIds(rowLevelSecurity.IdsAllowedToWrite);
            rowLevelSecurity.RolesAllowedToDelete = rowLevelSecurityHandler.GetInterprettedRoles(rowLevelSecurity.RolesAllowedToDelete);
            rowLevelSecurity.RolesAllowedToRead = rowLevelSecurityHandler.GetInterprettedRoles(rowLevelSecurity.RolesAllowedToRead);
            rowLevelSecurity.RolesAllowedToUpdate = rowLevelSecurityHandler.GetInterprettedRoles(rowLevelSecurity.RolesAllowedToUpdate);
            rowLevelSecurity.RolesAllowedToWrite = rowLevelSecurityHandler.GetInterprettedRoles(rowLevelSecurity.RolesAllowedToWrite);

            return rowLevelSecurity;
        }

        /// <summary>
        /// Yields, for each incoming item, the object to store. If two items in one batch share an
        /// ItemId, both match the same stored record, so that record is changed twice and yielded
        /// twice.
        /// </summary>
        private IEnumerable<object> PrepareEntities(
            string entityName, Type primaryEntityType, PlatformDataService.Infrastructure.Entity rowLevelSecurity, IEnumerable<object> commandEntities, IEnumerable<object> existingEntities
            )
        {
            foreach (var commandEntity in commandEntities)
            {
                var commandEntityId = commandEntity.GetType().GetProperty("ItemId").GetValue(commandEntity).ToString();
                var existingEntity = existingEntities.FirstOrDefault(r => (r as EntityBase).ItemId == commandEntityId);
                // No stored record has this id, so the item is new. It takes every audit, tenant
                // and permission field from the template, replacing whatever the client sent.
                // Language is left as sent.
                if (existingEntity == null)
                {
                    (commandEntity as EntityBase).CreateDate = rowLevelSecurity.CreateDate;
                    (commandEntity as EntityBase).LastUpdateDate = rowLevelSecurity.LastUpdateDate;
                    (commandEntity as EntityBase).CreatedBy = rowLevelSecurity.CreatedBy;
                    (commandEntity as EntityBase).LastUpdatedBy = rowLevelSecurity.LastUpdatedBy;
                    (commandEntity as EntityBase).TenantId = rowLevelSecurity.TenantId;
                    (commandEntity as EntityBase).IdsAllowedToDelete = rowLevelSecurity.IdsAllowedToDelete;
                    (commandEntity as EntityBase).IdsAllowedToRead = rowLevelSecurity.IdsAllowedToRead;
                    (commandEntity as EntityBase).IdsAllowedToUpdate = rowLevelSecurity.IdsAllowedToUpdate;
                    (commandEntity as EntityBase).IdsAllowedToWrite = rowLevelSecurity.IdsAllowedToWrite;
                    (commandEntity as EntityBase).RolesAllowedToDelete = rowLevelSecurity.RolesAllowedToDelete;
                    (commandEntity as EntityBase).RolesAllowedToRead = rowLevelSecurity.RolesAllowedToRead;
                    (commandEntity as EntityBase).RolesAllowedToUpdate = rowLevelSecurity.RolesAllowedToUpdate;
                    (commandEntity as EntityBase).RolesAllowedToWrite = rowLevelSecurity.RolesAllowedToWrite;

                    yield return commandEntity;
                    continue;
                }
                // For a stored record, every property of the primary type not in
                // UpdateIgnoredPropertyNames is overwritten with whatever the deserialized item
                // holds for it, null values included.
                var primaryEntityProperties = primaryEntityType.GetProperties();
                foreach (var property in primaryEntityProperties)
                {
                    if (UpdateIgnoredPropertyNames.Any(u => u.Equals(property.Name, StringComparison.CurrentCultureIgnoreCase)))
                        continue;
                    var commandEntityValue = commandEntity.GetType().GetProperty(property.Name).GetValue(commandEntity);
                    existingEntity.GetType().GetProperty(property.Name).SetValue(existingEntity, commandEntityValue);
                }
                // The update stamps come from the template and not from the client, since both
                // names are in the ignored list.
                existingEntity.GetType().GetProperty(nameof(EntityBase.LastUpdateDate)).SetValue(existingEntity, rowLevelSecurity.LastUpdateDate);
                existingEntity.GetType().GetProperty(nameof(EntityBase.LastUpdatedBy)).SetValue(existingEntity, rowLevelSecurity.LastUpdatedBy);

                yield return existingEntity;
            }
        }

        /// <summary>
        /// Checks each item in order and returns the first failing result, or an empty, valid
        /// result when all items pass. A new item is checked on its own with the flag set to true.
        /// For a stored record, the incoming values are first copied onto the stored object, and
        /// the merged result is checked with the flag set to false.
        /// </summary>
        private ValidationResult ValidateEntities(string entityName, Type primaryEntityType, IEnumerable<object> commandEntities, IEnumerable<object> existingEntities)
        {
            foreach (var commandEntity in commandEntities)
            {
                var commandEntityId = commandEntity.GetType().GetProperty("ItemId").GetValue(commandEntity).ToString();
                var existingEntity = existingEntities.FirstOrDefault(r => (r as EntityBase).ItemId == commandEntityId);
                
                if (existingEntity == null)
                {
                    var entityValidation = baseEntityValidator.IsSatisfiedby(commandEntity as EntityBase, entityName, true);
                    if (!entityValidation.IsValid)
                        return entityValidation;
                    continue;
                }

                // This copy changes the stored objects themselves. The same merged objects then
                // reach PrepareEntities, which copies the same values onto them again.
                var primaryEntityProperties = primaryEntityType.GetProperties();
                foreach (var property in primaryEntityProperties)
                {
                    if (UpdateIgnoredPropertyNames.Any(u => u.Equals(property.Name, StringComparison.CurrentCultureIgnoreCase)))
                        continue;
                    var commandEntityValue = commandEntity.GetType().GetProperty(property.Name).GetValue(commandEntity);
                    existingEntity.GetType().GetProperty(property.Name).SetValue(existingEntity, commandEntityValue);
                }

                var mergedEntityValidation = baseEntityValidator.IsSatisfiedby(existingEntity as EntityBase, entityName, false);
                if (!mergedEntityValidation.IsValid)
                    return mergedEntityValidation;
            }

            return new ValidationResult();
        }
    }
}
