/*
 * Applies a single-item update request given as JSON. It parses the JSON into a typed entity,
 * loads the stored item by its ItemId, copies each allowed field from the parsed entity onto that
 * item, and validates the merged result. Only when validation passes does it write the changed
 * fields through the command repository, together with server-set audit fields and lowercased
 * mirror copies. After the write it may publish an activity with before and after snapshots,
 * publishes any caller-supplied event, queues a data-change message, and saves a change log built
 * from a fresh read of the item. Rejections at each stage are returned in the response object.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Events;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    /// <summary>
    /// Handler for UpdateCommand. It returns a DmlCommandResponse that carries either errors or the
    /// audit fields of the parsed request.
    /// </summary>
    public class UpdateCommandHandlers : ICommandHandler<UpdateCommand, DmlCommandResponse>
    {
        private readonly ITenants tenants;
        private readonly IAppSettings appSettings;
        private readonly IServiceClient serviceBus;
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IBaseEntityValidator baseEntityValidator;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly GraphQL.TagValidator.IValidationRepository validationRepository;
        private readonly IGenericEventPublisher genericEventPublisher;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IPlatformActivityPublisher platformActivityPublisher;

        public UpdateCommandHandlers(
            ITenants tenants,
            IAppSettings appSettings,
            IServiceClient serviceBus,
            ICommandRepository commandRepository,
            IPrimaryEntityCache primaryEntityCache,
            IBaseEntityValidator baseEntityValidator,
            IPrimaryEntityBuilder primaryEntityBuilder,
            GraphQL.TagValidator.IValidationRepository validationRepository,
            IGenericEventPublisher genericEventPublisher,
            IRowLevelSecurityHandler rowLevelSecurityHandler,
            ISecurityContextProvider securityContextProvider,
            IPlatformActivityPublisher platformActivityPublisher)
        {
            this.tenants = tenants;
            this.serviceBus = serviceBus;
            this.appSettings = appSettings;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.baseEntityValidator = baseEntityValidator;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.validationRepository = validationRepository;
            this.genericEventPublisher = genericEventPublisher;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
            this.securityContextProvider = securityContextProvider;
            this.platformActivityPublisher = platformActivityPublisher;
        }

        /// <summary>
        /// Each early return leaves the store untouched. The write happens only after the entity is
        /// registered, the JSON parses, the item is found and the merged item validates.
        /// </summary>
        public async Task<DmlCommandResponse> HandleAsync(UpdateCommand command)
        {
            DmlCommandResponse response = new DmlCommandResponse();

            #region Validations

            if (!commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");
                return response;
            }
            SecurityContext securityContext = securityContextProvider.GetSecurityContext();

            // The parse yields two results: BaseEntity, read here only for its ItemId, and
            // PrimaryEntity, whose typed property values are what gets written.
            JsonParseResult jsonParseResult = primaryEntityBuilder.ParseJsonToPrimaryEntity(command.EntityName, command.JsonString, securityContext.UserId, securityContext.TenantId, false);

            if (!jsonParseResult.Success)
            {
                // Only the first parse error message is reported, attached to the JsonString
                // field.
                ValidationFailure validationFailure = new ValidationFailure("JsonString", jsonParseResult.ErrorMessages.First());
                response.Errors = new FluentValidation.Results.ValidationResult(new ValidationFailure[] { validationFailure });

                return response;
            }

            // ItemId is read by reflection on the runtime type, so the id comes from the request
            // JSON as parsed.
            var itemIdProperty = jsonParseResult.BaseEntity.GetType().GetProperty(nameof(EntityBase.ItemId));
            var id = itemIdProperty.GetValue(jsonParseResult.BaseEntity, null);

            var type = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            // A null result is reported with a single message that names both a missing item and
            // missing permission.
            var oldData = (EntityBase)validationRepository.GetFullItemById(id.ToString(), command.EntityName, type);
            if (oldData == null)
            {
                response.SetError("ItemId", "Item doesn't exist or you don't have enough permission");
                return response;
            }
            // Snapshot of the stored item before any field is overwritten; it becomes
            // PreviousPlayload when activity publishing is on.
            var oldDataJson = JsonConvert.SerializeObject(oldData);
            #endregion

            #region Handling

            // The raw JSON is read again as a dictionary only to learn which keys the caller sent,
            // so absent fields keep their stored values. The values themselves come from the typed
            // PrimaryEntity.
            var updateValues = JsonConvert.DeserializeObject<Dictionary<string, object>>(command.JsonString);
            var acceptableUpdates = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> item in updateValues)
            {
                // Keys in UpdateIgnoredPropertyNames are dropped regardless of case, so a caller
                // cannot change ownership, access lists, tenant or audit fields.
                if (!UpdateIgnoredPropertyNames.Any(u => u.Equals(item.Key, StringComparison.CurrentCultureIgnoreCase)))
                {
                    var value = jsonParseResult.PrimaryEntity.GetType().GetProperty(item.Key).GetValue(jsonParseResult.PrimaryEntity);
                    // Copying onto oldData builds the merged item that is validated and serialized
                    // as the new state.
                    oldData.GetType().GetProperty(item.Key).SetValue(oldData, value);
                    // Guid values are stored as strings: a Guid property becomes its standard
                    // hyphenated text form in the update set.
                    var updateValue = value is Guid ? value.ToString() : value;
                    acceptableUpdates.Add(item.Key, updateValue);
                }
            }
            var newDataJson = JsonConvert.SerializeObject(oldData);

            // Validation runs on the merged item, stored values included, not on the request
            // alone.
            var validationResult = baseEntityValidator.IsSatisfiedby(oldData, command.EntityName, false);
            if (validationResult.IsValid)
            {
                // Audit fields are added only here. Both are in the ignored list, so these Add
                // calls cannot collide with a key the caller sent.
                acceptableUpdates.Add(nameof(EntityBase.LastUpdateDate), DateTime.UtcNow);
                acceptableUpdates.Add(nameof(EntityBase.LastUpdatedBy), securityContext.UserId);
                
                // Mirrors are derived after the audit fields, so those keys are also candidates
                // for a Mirror counterpart.
                AddMirrorUpdates(command.EntityName, acceptableUpdates);
                await commandRepository.Update(command.EntityName, id.ToString(), acceptableUpdates);

                // Activity publishing is a per-tenant setting looked up on each update.
                if (tenants.GetTenantByID(securityContext.TenantId).ActivityPublishingEnabled)
                {
                    var platformActivity = new PlatformActivity()
                    {
                        Id = Guid.NewGuid().ToString(),
                        EntityName = command.EntityName,
                        Type = PlatformActivityTypes.EntityUpdated,
                        PreviousPlayload = oldDataJson,
                        LatestPlayload = newDataJson,
                        PublishTime = DateTime.UtcNow,
                        ServiceName = appSettings.ServiceName
                    };

                    await platformActivityPublisher.PublishAsync(platformActivity);
                }

                if (command.EventData != null)
                {
                    await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, command.JsonString);
                }

                // The item is read again after the write so the change log records the stored
                // state, not the request.
                var lastItem = (EntityBase)validationRepository.GetFullItemById(id.ToString(), command.EntityName, type);
                var dataChangeEvent = new EntityUpdated();
                // Subscribers receive only the changed fields, including audit and mirror keys,
                // not the full item.
                dataChangeEvent.AfterUpdate = acceptableUpdates;
                dataChangeEvent.SourceEntityId = oldData.ItemId;
                dataChangeEvent.SourceEntityName = command.EntityName;

                // The message goes to the data-change observer queue named in settings, along with
                // the caller's security context.
                serviceBus.SendToQueue<CommandResponse>(
                    appSettings.ZalvalorDataChangeOvserverQueueName,
                    dataChangeEvent,
                    securityContext);

                var changeLog = ChangeLogs.Updated(securityContext.TenantId, command.EntityName, id.ToString(), command, lastItem, securityContext.UserId, securityContext.Language, lastItem, PlatformDataServiceConstants.UPDATE_FLAG);

                await commandRepository.SaveChangeLogsAsync(new ChangeLogs[] { changeLog });

                // Response audit values come from the parsed request entity, not from lastItem or
                // from the audit values written above.
                var entityBase = (EntityBase)jsonParseResult.PrimaryEntity;
                response.LastUpdateDate = entityBase.LastUpdateDate;
                response.LastUpdatedBy = entityBase.LastUpdatedBy;
                response.CreateDate = entityBase.CreateDate;
                response.CreatedBy = entityBase.CreatedBy;
            }
            else
            {
                response.Errors = validationResult;
            }

            #endregion

            return response;
        }

        /// <summary>
        /// Adds a lowercased copy of each non-null value whose key has a matching
        /// "&lt;key&gt;Mirror" data item in the entity definition. For example, Title = "Red Box"
        /// with a TitleMirror item adds TitleMirror = "red box". Arrays are treated as string
        /// arrays and lowercased element by element.
        /// </summary>
        private void AddMirrorUpdates(string entityName, Dictionary<string, object> acceptableUpdates)
        {
            PrimaryEntityDefination primaryEntityDefination = primaryEntityCache.GetPrimaryEntityDefination(entityName);

            // Mirror values are gathered separately because adding to acceptableUpdates while
            // enumerating its Keys would throw.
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
                // A mirror key the caller already sent is overwritten, so the derived value wins
                // over any value sent directly.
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
        /// The synchronous entry point does no work and returns an empty response; updates happen
        /// only through HandleAsync.
        /// </summary>
        public DmlCommandResponse Handle(UpdateCommand command)
        {
            return new DmlCommandResponse();
        }

        /// <summary>
        /// Property names the caller may not set on update, compared case-insensitively. The last
        /// two are filled in by the handler itself.
        /// </summary>
        private static readonly string[] UpdateIgnoredPropertyNames = new string[] { nameof(EntityBase.ItemId), nameof(EntityBase.RolesAllowedToRead), nameof(EntityBase.IdsAllowedToRead), nameof(EntityBase.RolesAllowedToWrite), nameof(EntityBase.IdsAllowedToWrite), nameof(EntityBase.RolesAllowedToUpdate), nameof(EntityBase.IdsAllowedToUpdate), nameof(EntityBase.RolesAllowedToDelete), nameof(EntityBase.IdsAllowedToDelete), nameof(EntityBase.CreateDate), nameof(EntityBase.CreatedBy), nameof(EntityBase.Language), nameof(EntityBase.TenantId), nameof(EntityBase.LastUpdateDate), nameof(EntityBase.LastUpdatedBy) };
    }
}
