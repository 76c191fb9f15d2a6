/*
 * Marks records of a registered entity for deletion. Records are selected either by explicit item
 * ids or by a SQL-like filter query, and in both cases are restricted to those whose delete
 * permissions name the caller's user id or one of the caller's roles. The command's own validation
 * runs first, then the entity registration check, then the Mongo filter is built and handed with
 * the command to the repository. The response reports the repository's returned update date and
 * the caller as the updater.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class MarkedToDeleteCommandHandler : ICommandHandler<MarkedToDeleteCommand, DmlCommandResponse>
    {
        private readonly IServiceClient serviceBus;
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly UpdateWithFilterValidator updateWithFilterValidator;

        public MarkedToDeleteCommandHandler(IServiceClient serviceBus, ICommandRepository commandRepository, 
            IPrimaryEntityCache primaryEntityCache,IPrimaryEntityBuilder primaryEntityBuilder, 
            ISecurityContextProvider securityContextProvider, UpdateWithFilterValidator updateWithFilterValidator)
        {
            this.serviceBus = serviceBus;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.securityContextProvider = securityContextProvider;
            this.updateWithFilterValidator = updateWithFilterValidator;
        }
        public async Task<DmlCommandResponse> HandleAsync(MarkedToDeleteCommand command)
        {
            var response = new DmlCommandResponse();

            // The command validates itself. Any non-blank message rejects it before any repository
            // access.
            var validationMessage = command.Validate();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                response.SetError("Command", validationMessage);
                return response;
            }

            // A blank entity name is rejected with the same "not registered" message as an unknown
            // one.
            if (string.IsNullOrWhiteSpace(command.EntityName) || !commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");
                return response;
            }

            var securityContext = securityContextProvider.GetSecurityContext();

            FilterDefinition<BsonDocument> filterDefinition;
            // Without a filter query, records are selected by id. The filter requires "_id" to be
            // in ItemIds and either RolesAllowedToDelete to share a value with the caller's roles
            // or IdsAllowedToDelete to contain the caller's user id. For example, a caller with
            // roles {"editor"} matches a record whose RolesAllowedToDelete is ["admin","editor"].
            if (string.IsNullOrWhiteSpace(command.FilterQuery))
            {
                filterDefinition = Builders<BsonDocument>.Filter.In("_id", command.ItemIds)
                              & Builders<BsonDocument>.Filter.Or(Builders<BsonDocument>.Filter.In("RolesAllowedToDelete", securityContext.Roles),
                                  Builders<BsonDocument>.Filter.In("IdsAllowedToDelete", new[] { securityContext.UserId }));
            }
            else
            {
                // The entity's registered type is looked up so the filter builder can map the
                // query's properties onto it.
                var type = primaryEntityCache.GetPrimaryEntityType(command.EntityName);

                // The query is parsed with an empty security context. Delete permissions are
                // attached explicitly on the next statement instead.
                var parsedSQLQuery = SqlQueryParser.GetParsedSQLQuery(command.FilterQuery, primaryEntityCache, SecurityContext.CreateEmpty());

                // One filter is built for the caller's user id on IdsAllowedToDelete, plus one per
                // caller role on RolesAllowedToDelete. For example, roles {"a","b"} give three
                // filters. The filter builder decides how they combine.
                parsedSQLQuery.RowLevelSecurityDataFilters = new[]
                                                             {
                                                                 new DataFilter {PropertyName = "IdsAllowedToDelete", Value = securityContext.UserId}
                                                             }.Concat(securityContext.Roles.Select(role => new DataFilter
                                                                                                           {
                                                                                                               PropertyName = "RolesAllowedToDelete",
                                                                                                               Value = role
                                                                                                           })).ToArray();

                string errorMessage;
                // On failure the builder's message is returned and nothing is marked. On success
                // the built filter is written to filterDefinition for the call below.
                if (!FilterBuilder.TrySQLParsedFilterBuild(type, parsedSQLQuery, out errorMessage, out filterDefinition))
                {
                    response.SetError("FilterQuery", "Invalid filter query specified. Error: " + errorMessage);
                    return response;
                }
            }

            // The repository receives both the command and the permission-restricted filter, and
            // its returned date becomes the response's LastUpdateDate.
            var lastUpdateDate = await commandRepository.MarkedToDeleteAsync(command, filterDefinition);

            response.LastUpdateDate = lastUpdateDate;
            // LastUpdatedBy is set from the caller's security context, not read back from the
            // stored records.
            response.LastUpdatedBy = securityContext.UserId;

            return response;
        }
    }
}
