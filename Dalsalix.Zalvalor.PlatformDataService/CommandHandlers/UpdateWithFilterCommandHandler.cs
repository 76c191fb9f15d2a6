/*
 * Applies one set of field values to every stored item that matches a query text, rather than to a
 * single item by id. The JSON is parsed into a typed entity, and the allowed fields are copied
 * into an update set together with server-set audit fields and lowercased mirror copies. The query
 * text is then turned into a MongoDB BSON filter. A validator checks the items the filter selects
 * before the repository applies the update set under that filter. No item is loaded and merged,
 * and no change log, activity or queue message is produced here.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using FluentValidation.Results;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Events;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    /// <summary>
    /// Handler for UpdateWithFilterCommand. On success it returns a CommandResponse with no errors
    /// set.
    /// </summary>
    public class UpdateWithFilterCommandHandler : ICommandHandler<UpdateWithFilterCommand, CommandResponse>
    {
        private readonly IServiceClient serviceBus;
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly UpdateWithFilterValidator updateWithFilterValidator;

        public UpdateWithFilterCommandHandler(
            IServiceClient serviceBus,
            ICommandRepository commandRepository,
            IPrimaryEntityCache primaryEntityCache,
            IPrimaryEntityBuilder primaryEntityBuilder,
            ISecurityContextProvider securityContextProvider,
            UpdateWithFilterValidator updateWithFilterValidator)
        {
            this.serviceBus = serviceBus;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.securityContextProvider = securityContextProvider;
            this.updateWithFilterValidator = updateWithFilterValidator;
        }


        /// <summary>
        /// The update set, mirrors included, is complete before the filter is built. Both are then
        /// handed to the repository to find the affected entities.
        /// </summary>
        public async Task<CommandResponse> HandleAsync(UpdateWithFilterCommand command)
        {
            CommandResponse response = new CommandResponse();

            #region Validations

            if (!commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");
                return response;
            }

            SecurityContext securityContext = securityContextProvider.GetSecurityContext();
            // Uses the filter-update parse variant. The result's PrimaryEntity supplies the typed
            // values, and no ItemId is read because the filter selects the items.
            JsonParseResult jsonParseResult = primaryEntityBuilder.ParseJsonToPrimaryEntityForFilterUpdate(command.EntityName, command.JsonString, securityContext.UserId, securityContext.TenantId);

            if (!jsonParseResult.Success)
            {
                // Only the first parse error is returned, attached to JsonString.
                ValidationFailure validationFailure = new ValidationFailure("JsonString", jsonParseResult.ErrorMessages.First());
                response.Errors = new FluentValidation.Results.ValidationResult(new ValidationFailure[] { validationFailure });

                return response;
            }

            // The CLR type is needed both to build the filter and to fetch the affected entities.
            Type type = primaryEntityCache.GetPrimaryEntityType(command.EntityName);

            #endregion

            #region Handling

            // Keys present in the raw JSON decide which fields change. Values come from the typed
            // PrimaryEntity, with Guid values turned into strings.
            var updateValues = JsonConvert.DeserializeObject<Dictionary<string, object>>(command.JsonString);
            var acceptableUpdates = new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> item in updateValues)
            {
                // Identity, access-list, tenant, language and audit fields sent by the caller are
                // dropped, case-insensitively.
                if (!UpdateIgnoredPropertyNames.Any(u => u.Equals(item.Key, StringComparison.CurrentCultureIgnoreCase)))
                {
                    var value = jsonParseResult.PrimaryEntity.GetType().GetProperty(item.Key).GetValue(jsonParseResult.PrimaryEntity);
                    var updateValue = value is Guid ? value.ToString() : value;
                    acceptableUpdates.Add(item.Key, updateValue);
                }
            }

            // These keys cannot already exist because both are in the ignored list.
            acceptableUpdates.Add(nameof(EntityBase.LastUpdateDate), DateTime.UtcNow);
            acceptableUpdates.Add(nameof(EntityBase.LastUpdatedBy), securityContext.UserId);
            
            // Derives lowercased "<key>Mirror" copies for fields that have one. This runs after
            // the audit keys are added, so those can be mirrored too.
            AddMirrorUpdates(command.EntityName, acceptableUpdates);

            // command.Text is parsed as a SQL-style query with the caller's security context, then
            // converted to a MongoDB filter.
            ParsedSQLQuery parsedQuery = SqlQueryParser.GetParsedSQLQuery(command.Text, primaryEntityCache, securityContext);
            string errorField = string.Empty;
            FilterDefinition<BsonDocument> extendedFilters;

            // Any build failure yields one generic error keyed to EntityName.
            if (!FilterBuilder.TrySQLParsedFilterBuild(type, parsedQuery, out errorField, out extendedFilters))
            {
                ValidationFailure validationFailure = new ValidationFailure("EntityName", "Invalid filter query specified");
                response.Errors = new FluentValidation.Results.ValidationResult(new ValidationFailure[] { validationFailure });
                return response;
            }

            // The matched entities are fetched before writing so the validator can reject the
            // whole update; nothing is written if the result is invalid.
            var entitiesForUpdate = commandRepository.GetEntitiesForUpdateFilter(type, acceptableUpdates, extendedFilters);
            var validationResult = updateWithFilterValidator.IsSatisfiedby(entitiesForUpdate);
            if (!validationResult.IsValid)
            {
                response.Errors = validationResult;
                return response;
            }

            // One filtered update applies the same field set to every matching item. Unlike the
            // single-item path, no merged item is validated here.
            await commandRepository.UpdateWithFilter(command.EntityName, extendedFilters, acceptableUpdates);

            #endregion

            return response;
        }

        /// <summary>
        /// Same mirror logic as for single updates. A non-null value whose key has a
        /// "&lt;key&gt;Mirror" data item gets a lowercased copy, arrays element by element as
        /// strings. The copies are collected first to avoid changing the dictionary while
        /// enumerating it.
        /// </summary>
        private void AddMirrorUpdates(string entityName, Dictionary<string, object> acceptableUpdates)
        {
            PrimaryEntityDefination primaryEntityDefination = primaryEntityCache.GetPrimaryEntityDefination(entityName);

            Dictionary<string, object> mirrorUpdates = new Dictionary<string, object>();

            foreach (string key in acceptableUpdates.Keys)
            {
                string possibleMirrorPropertyName = $"{key}Mirror";

                if (primaryEntityDefination.DataItems.Any(di => di.DataItemName.Equals(possibleMirrorPropertyName, StringComparison.InvariantCultureIgnoreCase)) && acceptableUpdates[key] != null)
                {
                    object mirrorValue;

                    if (acceptableUpdates[key].GetType().IsArray)
                    {
                        mirrorValue = (acceptableUpdates[key] as string[]).Select(i => i.ToLower()).ToArray();
                    }
                    else
                    {
                        mirrorValue = acceptableUpdates[key].ToString().ToLower();
                    }

                    mirrorUpdates.Add(possibleMirrorPropertyName, mirrorValue);
                }
            }

            foreach (KeyValuePair<string, object> item in mirrorUpdates)
            {
                // A mirror value the caller sent directly is replaced by the derived one.
                if (acceptableUpdates.ContainsKey(item.Key))
                {
                    acceptableUpdates[item.Key] = item.Value;
                }
                else
                {
                    acceptableUpdates.Add(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Does no work and returns an empty response; updates run only through HandleAsync.
        /// </summary>
        public CommandResponse Handle(UpdateWithFilterCommand command)
        {
            return new CommandResponse();
        }

        /// <summary>
        /// Names the caller may not set on update. The two last-update fields are supplied by the
        /// handler.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = new string[] { nameof(EntityBase.ItemId), nameof(EntityBase.RolesAllowedToRead), nameof(EntityBase.IdsAllowedToRead), nameof(EntityBase.RolesAllowedToWrite), nameof(EntityBase.IdsAllowedToWrite), nameof(EntityBase.RolesAllowedToUpdate), nameof(EntityBase.IdsAllowedToUpdate), nameof(EntityBase.RolesAllowedToDelete), nameof(EntityBase.IdsAllowedToDelete), nameof(EntityBase.CreateDate), nameof(EntityBase.CreatedBy), nameof(EntityBase.Language), nameof(EntityBase.TenantId), nameof(EntityBase.LastUpdateDate), nameof(EntityBase.LastUpdatedBy) };
    }
}
