/*
 * Provides shared state and a helper for handlers that act on items chosen by a SQL-like query.
 * GetOwnedEntities parses the query with the caller's security context, builds a MongoDB filter
 * for the queried entity type and checks that the entity is registered. It then fetches the
 * matching ids and expands each id through OwnedEntityFinder into the items it owns. The tuple
 * carries one error and a null list on any failure, and an error-free response with the list on
 * success.
 */
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public abstract class DataModifierCommandHandlerBase
    {
        protected readonly OwnedEntityFinder ownedEntityFinder;
        protected readonly ICommandRepository commandRepository;
        protected readonly IPrimaryEntityCache primaryEntityCache;
        protected readonly ISecurityContextProvider securityContextProvider;
        public DataModifierCommandHandlerBase(OwnedEntityFinder ownedEntityFinder, ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.ownedEntityFinder = ownedEntityFinder;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public System.Tuple<CommandResponse, IEnumerable<OwnedEntity>> GetOwnedEntities(DataModifierCommandBase command)
        {
            var response = new CommandResponse();
            if (string.IsNullOrWhiteSpace(command.EntityQuery))
            {
                response.SetError("Command.EntityQuery", "Enitity query is require");
                return new System.Tuple<CommandResponse, IEnumerable<OwnedEntity>>(response, null);
            }

            var securityContext = securityContextProvider.GetSecurityContext();
            // The parsed query supplies the entity name that every later step uses.
            var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(command.EntityQuery, primaryEntityCache,
                securityContext);

            // The filter is built against the parsed entity's cached type, and on failure the
            // reason is returned in filterError.
            if (!FilterBuilder.TrySQLParsedFilterBuild(primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName),
                    parsedSqlQuery, out string filterError, out FilterDefinition<BsonDocument> filter))
            {
                response.SetError("Invalid filter query specified", filterError);

                return new System.Tuple<CommandResponse, IEnumerable<OwnedEntity>>(response, null);
            }

            if (!commandRepository.EntityRegistered(parsedSqlQuery.EntityName))
            {
                response.SetError("Exception", $"Entity {parsedSqlQuery.EntityName} not registered.");
                return new System.Tuple<CommandResponse, IEnumerable<OwnedEntity>>(response, null);
            }

            var entityIds = commandRepository.GetEntityIdsByFilter(parsedSqlQuery.EntityName, filter);
            if (!entityIds.Any())
            {
                // When nothing matches, the error is keyed by the query text itself.
                response.SetError(command.EntityQuery, "No entity found for the provided query");
                return new System.Tuple<CommandResponse, IEnumerable<OwnedEntity>>(response, null);
            }

            // SelectMany is deferred, so the finder runs only when the caller enumerates the
            // result, and again on each further enumeration. IncludeRoots and OwnershipTree pass
            // straight through to the finder for every root id.
            var ownedEntities =
                entityIds.SelectMany(
                    rootEntity =>
                        ownedEntityFinder.GetOwnedEntitiesOfTheRootEntity(command.IncludeRoots, parsedSqlQuery.EntityName,
                            rootEntity, command.OwnershipTree));

            return new System.Tuple<CommandResponse, IEnumerable<OwnedEntity>>(response, ownedEntities);
        }
    }
}
