/*
 * Rewrites the read, update and delete permission lists of records found through a SQL-like query
 * and an ownership tree. The query is parsed with the caller's security context and turned into a
 * document filter. The matching root ids are expanded by OwnedEntityFinder into owned records.
 * Each record's six lists are then rebuilt by swapping old identities for new ones taken from the
 * command's replacement maps. Every record is validated before any write, then all the updates are
 * started together and awaited.
 */
using FluentValidation.Results;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ChangeOwnershipCommandHandler : ICommandHandler<ChangeOwnershipCommand, CommandResponse>
    {
        private readonly OwnedEntityFinder ownedEntityFinder;
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public ChangeOwnershipCommandHandler(OwnedEntityFinder ownedEntityFinder, ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.ownedEntityFinder = ownedEntityFinder;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(ChangeOwnershipCommand command)
        {
            var response = new CommandResponse();
            var securityContext = securityContextProvider.GetSecurityContext();
            // Checks run in this order and the first failure returns at once: empty query, empty
            // ownership tree, unusable filter, unregistered entity, no matching ids, no owned
            // records.
            if (string.IsNullOrWhiteSpace(command.EntityQuery))
            {
                response.SetError("Command.EntityQuery", "Enitity query is require");
                return response;
            }
            if (command.OwnershipTree == null || !command.OwnershipTree.Any())
            {
                response.SetError("Command.OwnershipTree", "Ownership tree is require");
                return response;
            }

            // The security context is passed to the parser, so the resulting filter can depend on
            // the caller.
            var parsedQuery = SqlQueryParser.GetParsedSQLQuery(command.EntityQuery, primaryEntityCache, securityContext);
            if (!FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedQuery.EntityName),parsedQuery, out var filterError, out FilterDefinition<BsonDocument> filter))
            {
                response.SetError("Invalid filter query specified", filterError);
                return response;
            }

            if (!commandRepository.EntityRegistered(parsedQuery.EntityName))
            {
                response.SetError("Exception", $"Entity {parsedQuery.EntityName} not registered.");
                return response;
            }


            var entityIds = commandRepository.GetEntityIdsByFilter(parsedQuery.EntityName, filter);
            if (!entityIds.Any())
            {
                response.SetError(command.EntityQuery, "No entity found for the provided query");
                return response;
            }
            // ownedEntities is a deferred query; the Any call, the validation loop and the update
            // call below each enumerate it and call the finder again.
            var ownedEntities = entityIds.SelectMany(rootEntity => ownedEntityFinder.GetOwnedEntitiesOfTheRootEntity(command.IncludeRoots,parsedQuery.EntityName,rootEntity, command.OwnershipTree));
            if (!ownedEntities.Any())
            {
                response.SetError(command.EntityQuery, "There is no ownership for the entities");
                return response;
            }

            // The first record that fails validation returns its result before the update step, so
            // nothing is written for any record.
            foreach(var ownedEntity in ownedEntities)
            {
               var validationResult = ChangeSecurityPermissionCommandHandler.ValidateIfAllowedToModifyRowLevelSecurity(ToChangeSecurityPermissionCommand(command, ownedEntity), ownedEntity, securityContext);
               if(!validationResult.IsValid)
               {
                    return new CommandResponse(validationResult);
               }
            }
            // Each record's update is built from its own current lists. The updates run
            // concurrently, and Task.WhenAll reports a failure only after every update has
            // finished.
            await Task.WhenAll(ownedEntities.Select(ownedEntity => commandRepository.Update(ownedEntity.EntityName, ownedEntity.ItemId, CreateUpdates(ToChangeSecurityPermissionCommand(command, ownedEntity)))));

            return response;
        }

        /// <summary>
        /// Always writes all six lists. A list with no replacement is written back as it was read,
        /// with a null already turned into an empty array by ToChangeSecurityPermissionCommand.
        /// </summary>
        private static Dictionary<string, object> CreateUpdates(ChangeSecurityPermissionCommand command) =>
            new Dictionary<string, object>
            {
                {nameof(command.RolesAllowedToRead), command.RolesAllowedToRead },
                {nameof(command.RolesAllowedToUpdate), command.RolesAllowedToUpdate },
                {nameof(command.RolesAllowedToDelete), command.RolesAllowedToDelete },
                {nameof(command.IdsAllowedToRead), command.IdsAllowedToRead },
                {nameof(command.IdsAllowedToUpdate), command.IdsAllowedToUpdate },
                {nameof(command.IdsAllowedToDelete), command.IdsAllowedToDelete },
            };

        /// <summary>
        /// Null lists are replaced by empty arrays on the record object itself, not only in the
        /// returned command, so ChangeSecurityPermission can enumerate them.
        /// </summary>
        private static ChangeSecurityPermissionCommand ToChangeSecurityPermissionCommand(ChangeOwnershipCommand changeOwnershipCommand,OwnedEntity ownedEntity)
        {
            if(ownedEntity.IdsAllowedToDelete == null)
            {
                ownedEntity.IdsAllowedToDelete = new string[] { };
            }
            if (ownedEntity.IdsAllowedToRead == null)
            {
                ownedEntity.IdsAllowedToRead = new string[] { };
            }
            if (ownedEntity.IdsAllowedToUpdate == null)
            {
                ownedEntity.IdsAllowedToUpdate = new string[] { };
            }
            if (ownedEntity.RolesAllowedToDelete == null)
            {
                ownedEntity.RolesAllowedToDelete = new string[] { };
            }
            if (ownedEntity.RolesAllowedToRead == null)
            {
                ownedEntity.RolesAllowedToRead = new string[] { };
            }
            if (ownedEntity.RolesAllowedToUpdate == null)
            {
                ownedEntity.RolesAllowedToUpdate = new string[] { };
            }
            return new ChangeSecurityPermissionCommand
            {
                IdsAllowedToDelete = ChangeSecurityPermission(ownedEntity.IdsAllowedToDelete, changeOwnershipCommand.IdsAllowedToDelete),
                IdsAllowedToRead = ChangeSecurityPermission(ownedEntity.IdsAllowedToRead, changeOwnershipCommand.IdsAllowedToRead),
                IdsAllowedToUpdate = ChangeSecurityPermission(ownedEntity.IdsAllowedToUpdate, changeOwnershipCommand.IdsAllowedToUpdate),
                RolesAllowedToDelete = ChangeSecurityPermission(ownedEntity.RolesAllowedToDelete, changeOwnershipCommand.RolesAllowedToDelete),
                RolesAllowedToRead = ChangeSecurityPermission(ownedEntity.RolesAllowedToRead, changeOwnershipCommand.RolesAllowedToRead),
                RolesAllowedToUpdate = ChangeSecurityPermission(ownedEntity.RolesAllowedToUpdate, changeOwnershipCommand.RolesAllowedToUpdate)
            };
        }

        /// <summary>
        /// Each key names an identity to remove and its value names the identity to put in its
        /// place. Example: the list [a, b, a, null] with {a: c, x: y} first becomes [a, b]; then a
        /// is swapped for c, giving [b, c]; x is ignored because it is absent. A blank value only
        /// removes the key, and a value already present is not added twice. A null or empty map
        /// returns the list as is, with any nulls and duplicates kept.
        /// </summary>
        private static string[] ChangeSecurityPermission(string[] entitySecurityPermission, Dictionary<string, string> replacements)
        {
            if(replacements == null || !replacements.Any())
            {
                return entitySecurityPermission;
            }

            var securityPermissions =  entitySecurityPermission.Where(permission => permission != null).Distinct().ToList();
            foreach(var replacement in replacements)
            {
                // string.Equals compares ordinally, so matching is case-sensitive.
                if (securityPermissions.Any(permission => permission.Equals(replacement.Key)))
                {
                    securityPermissions.Remove(replacement.Key);
                    if (!string.IsNullOrWhiteSpace(replacement.Value) && securityPermissions.All(existingPermission => existingPermission != replacement.Value))
                    {
                        securityPermissions.Add(replacement.Value);
                    }
                }
            }

            return securityPermissions.ToArray();

        }

        public CommandResponse Handle(ChangeOwnershipCommand command)
        {
            // Blocks on HandleAsync and returns the same response.
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
