/*
 * Replaces row-level security lists on every record matched by a SQL-like query. The query is
 * parsed with the caller's security context and turned into a document filter. The matching
 * records are loaded so each can be checked against the caller's current delete or update rights.
 * Only once every record passes are the command's non-null lists written, in one repository call
 * limited to the checked ids.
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
    public class ChangeSecurityPermissionBySqlQueryCommandHandler : ICommandHandler<ChangeSecurityPermissionBySqlQueryCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public ChangeSecurityPermissionBySqlQueryCommandHandler(ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(ChangeSecurityPermissionBySqlQueryCommand command)
        {
            var response = new CommandResponse();
            var securityContext = securityContextProvider.GetSecurityContext();
            // IsNullOrEmpty lets a whitespace-only query through to the parser.
            if (string.IsNullOrEmpty(command.SqlQuery))
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "SqlQuery should not be null or empty") });
                return response;
            }

            var parsedResult = SqlQueryParser.GetParsedSQLQuery(command.SqlQuery, primaryEntityCache, securityContext);
            var errorMessage = string.Empty;
            // The entity type is checked before the filter is built, so an unknown entity gets its
            // own error rather than a filter error.
            var entityType = primaryEntityCache.GetPrimaryEntityType(parsedResult.EntityName);
            if (entityType == null)
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "Invalid entity name specified") });
                return response;
            }
            if (!FilterBuilder.TrySQLParsedFilterBuild(entityType, parsedResult, out errorMessage, out FilterDefinition<BsonDocument> filter))
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Query Persing Error", errorMessage) });
                return response;
            }
            // The loaded records supply both the current lists used by the checks below and the
            // ids that bound the write.
            var entities = commandRepository.GetEntities(parsedResult.EntityName, filter);
            if (!entities.Any())
            {
                response.Errors = new ValidationResult(new List<ValidationFailure>() { new ValidationFailure("Exception", "No record found for the passed query. Also consider row-level security filter.") });
                return response;
            }

            // The check is all or nothing: the first record that fails returns its error and
            // nothing is written.
            foreach (EntityBase entity in entities)
            {
                var validationResult = ValidateIfAllowedToModifyRowLevelSecurity(command, entity, securityContext);
                if (!validationResult.IsValid)
                {
                    response.Errors = validationResult;
                    return response;
                }
            }

            // Only the lists the command sets are written, so null means leave unchanged while an
            // empty array clears the list.
            Dictionary<string, string[]> updates = CreateRowLevelSecurityUpdates(command);
            // The write is limited to the records checked above, so a record that begins to match
            // after the check is left as it is.
            await commandRepository.UpdateRowLevelSecurity(parsedResult.EntityName, updates, filter & Builders<BsonDocument>.Filter.In("_id", entities.Select(e => e.ItemId)));

            return response;
        }

        /// <summary>
        /// Keys are the stored field names; when every list is null the dictionary is empty.
        /// </summary>
        private static Dictionary<string, string[]> CreateRowLevelSecurityUpdates(ChangeSecurityPermissionBySqlQueryCommand command)
        {
            var updates = new Dictionary<string, string[]>();
            if (command.RolesAllowedToRead != null)
            {
                updates.Add("RolesAllowedToRead", command.RolesAllowedToRead);
            }
            if (command.RolesAllowedToUpdate != null)
            {
                updates.Add("RolesAllowedToUpdate", command.RolesAllowedToUpdate);
            }
            if (command.RolesAllowedToDelete != null)
            {
                updates.Add("RolesAllowedToDelete", command.RolesAllowedToDelete);
            }
            if (command.IdsAllowedToRead != null)
            {
                updates.Add("IdsAllowedToRead", command.IdsAllowedToRead);
            }
            if (command.IdsAllowedToUpdate != null)
            {
                updates.Add("IdsAllowedToUpdate", command.IdsAllowedToUpdate);
            }
            if (command.IdsAllowedToDelete != null)
            {
                updates.Add("IdsAllowedToDelete", command.IdsAllowedToDelete);
            }

            return updates;
        }

        /// <summary>
        /// Rights are judged on the record's lists as stored before the change. Changing either
        /// delete list needs the caller's id in IdsAllowedToDelete or one of their roles in
        /// RolesAllowedToDelete. Changing any read or update list needs the same against the update
        /// lists. Example: caller u1 with role r, and a record with IdsAllowedToUpdate [u1] and
        /// RolesAllowedToDelete []. A command setting only RolesAllowedToDelete fails, while one
        /// setting only IdsAllowedToRead passes.
        /// </summary>
        private static ValidationResult ValidateIfAllowedToModifyRowLevelSecurity(ChangeSecurityPermissionBySqlQueryCommand command, EntityBase entity, SecurityContext securityContext)
        {
            var currentUserId = securityContext.UserId;
            var currentUserRoles = securityContext.Roles;

            if ((command.IdsAllowedToDelete != null) || (command.RolesAllowedToDelete != null))
            {
                // A missing list grants nothing.
                var entityIdsCurrentlyAllowedToDelete = entity.IdsAllowedToDelete ?? new string[0];
                var entityRolesCurrentlyAllowedToDelete = entity.RolesAllowedToDelete ?? new string[0];

                if (!(entityIdsCurrentlyAllowedToDelete.Contains(currentUserId) ||
                    entityRolesCurrentlyAllowedToDelete.Any(d => currentUserRoles.Any(r => r.Equals(d)))))
                {
                    return new ValidationResult(new[] { new ValidationFailure("Exception", "You are not allowed change the current record's RLS on IdsAllowedToDelete, RolesAllowedToDelete") });
                }
            }

            if ((command.IdsAllowedToRead != null) ||
                (command.RolesAllowedToRead != null) ||
                (command.IdsAllowedToUpdate != null) ||
                (command.RolesAllowedToUpdate != null))
            {
                var entityIdsCurrentlyAllowedToUpdate = entity.IdsAllowedToUpdate ?? new string[0];
                var entityRolesCurrentlyAllowedToUpdate = entity.RolesAllowedToUpdate ?? new string[0];

                if (!(entityIdsCurrentlyAllowedToUpdate.Contains(currentUserId) ||
                    entityRolesCurrentlyAllowedToUpdate.Any(d => currentUserRoles.Any(r => r.Equals(d)))))
                {
                    return new ValidationResult(new[] { new ValidationFailure("Exception", "You are not allowed change the current record's RLS on IdsAllowedToRead, RolesAllowedToRead, IdsAllowedToUpdate, RolesAllowedToUpdate") });
                }
            }

            // A command whose lists are all null passes without any check.
            return new ValidationResult();
        }

        public CommandResponse Handle(ChangeSecurityPermissionBySqlQueryCommand command)
        {
            return new CommandResponse();
        }
    }
}
