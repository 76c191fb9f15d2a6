/*
 * Creates a parent-child link between two stored items. HandleAsync builds a Connection stamped
 * with the caller's tenant and user, runs two validators and loads both items. Any failure returns
 * a DmlCommandResponse with errors before anything is saved. If a denormalized-view configuration
 * applies to the two entity names, it also saves one connection per item pointing at a view
 * document, followed by a flattened BsonDocument of selected properties from both items. The main
 * connection is saved after that, with row-level security computed from both items, and an event
 * is published when the command carries event data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using MongoDB.Bson;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ConnectCommandHandler : ICommandHandler<ConnectCommand, DmlCommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ConnectionValidator connectionValidator;
        private readonly IBaseEntityValidator baseEntityValidator;
        private readonly IValidationRepository validationRepository;
        private readonly IGenericEventPublisher genericEventPublisher;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public ConnectCommandHandler(ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache,
            ConnectionValidator connectionValidator, IBaseEntityValidator baseEntityValidator,
            IValidationRepository validationRepository,
            IGenericEventPublisher genericEventPublisher, ISecurityContextProvider securityContextProvider,
            IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.connectionValidator = connectionValidator;
            this.baseEntityValidator = baseEntityValidator;
            this.validationRepository = validationRepository;
            this.genericEventPublisher = genericEventPublisher;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        public async Task<DmlCommandResponse> HandleAsync(ConnectCommand command)
        {
            // The context is read once, and its tenant and user stamp the connection and its audit
            // fields.
            var securityCtx = securityContextProvider.GetSecurityContext();
            // Creation and update dates come from two separate UtcNow calls, so they can differ by
            // a few ticks.
            var connection = new Connection
            {
                ChildEntityID = command.ChildEntityID,
                ChildEntityName = command.ChildEntityName,
                ParentEntityID = command.ParentEntityID,
                ParentEntityName = command.ParentEntityName,
                ItemId = command.ItemId,
                TenantId = securityCtx.TenantId,
                Tags = command.Tags,
                EmbededInfo = command.EmbededInfo,
                Language = PlatformDataServiceConstants.LANGUAGE_CODE_ENGLISH,
                CreateDate = System.DateTime.UtcNow,
                CreatedBy = securityCtx.UserId,
                LastUpdateDate = System.DateTime.UtcNow,
                LastUpdatedBy = securityCtx.UserId
            };

            ValidationResult validationResult = connectionValidator.Validate(connection);
            if (!validationResult.IsValid)
            {
                return new DmlCommandResponse(validationResult);
            }

            // Runs only after the connection validator passes, and its failures also stop the
            // handler.
            validationResult = baseEntityValidator.IsSatisfiedby(connection, "Connection", true);
            if (!validationResult.IsValid)
            {
                return new DmlCommandResponse(validationResult);
            }

            var childType = primaryEntityCache.GetPrimaryEntityType(command.ChildEntityName);
            var parentType = primaryEntityCache.GetPrimaryEntityType(command.ParentEntityName);

            // Both items are loaded before either null check, so when both are missing only the
            // child error is reported.
            var childEntity =
                validationRepository.GetFullItemById(connection.ChildEntityID, connection.ChildEntityName,
                    childType) as EntityBase;
            var parentEntity =
                validationRepository.GetFullItemById(connection.ParentEntityID, connection.ParentEntityName,
                    parentType) as EntityBase;

            if (childEntity == null)
            {
                var childErrorResponse = new DmlCommandResponse();
                childErrorResponse.SetError("ChildEntity",
                    "No entity found for Entity " + connection.ChildEntityName + " id " +
                    connection.ChildEntityID);
                return childErrorResponse;
            }

            if (parentEntity == null)
            {
                var parentErrorResponse = new DmlCommandResponse();
                parentErrorResponse.SetError("ParentEntity",
                    "No entity found for Entity " + connection.ParentEntityName + " id " +
                    connection.ParentEntityID);
                return parentErrorResponse;
            }

            // This computed connection, not the one built above, is what gets saved at the end.
            var connectionWithComputedRowLevelSecurity = ConnectionRowLevelSecurityComputer.Compute(connection, parentEntity, childEntity);

            //From configs
            var denormalizedViewConfig = commandRepository.GetDenormalizedViewConfigByEntityNames(new[] { connection.ChildEntityName, connection.ParentEntityName });
            // Because && binds tighter than ||, the condition reads as: the config exists and has
            // no tags, or the config exists and one of its tags is in the connection's tags.
            // Example: config tags ["a"] with connection tags ["b","a"] matches; config tags ["a"]
            // with connection tags ["b"] skips the view entirely.
            if (denormalizedViewConfig != null &&
                    (denormalizedViewConfig.Tags == null || denormalizedViewConfig.Tags.Length == 0) ||
                    (denormalizedViewConfig != null && denormalizedViewConfig.Tags != null &&
                    denormalizedViewConfig.Tags.Any(t => connection.Tags.Contains(t))))
            {
                // An id is required whenever a view applies, because it becomes the view
                // document's _id.
                if (string.IsNullOrWhiteSpace(command.DenormalizedViewId))
                {
                    var response = new DmlCommandResponse();
                    response.SetError("DenormalizedViewId", "DenormalizedViewId cannot be empty as there is an existing denormalized view configuration (" + denormalizedViewConfig.ViewName + ") for provided entities to be connected");
                    return response;
                }

                // The id must be unused within this view's name, so that the document insert does
                // not collide with an existing one.
                if (commandRepository.DenormalizedViewIdExists(command.DenormalizedViewId, denormalizedViewConfig.ViewName))
                {
                    var response = new DmlCommandResponse();
                    response.SetError("DenormalizedViewId", "DenormalizedViewId already exists.");
                    return response;
                }

                // The array holds the child first and then the parent. Both items get a connection
                // to the view document, and the document builder looks items up in this array by
                // type name.
                var mixedEntities = new[] { childEntity, parentEntity };
                var denormalizedViewDocument = CreateDenormalizedViewDocument(mixedEntities, connection, denormalizedViewConfig, command.DenormalizedViewId);
                // This is a lazy iterator, enumerated once by the loop below. Enumerating it again
                // would produce new GUIDs and creation dates.
                var parentEntityConnections = CreateConnectionsForParentEntitiesWithDenormalizedView(mixedEntities, connection, denormalizedViewConfig.ViewName, command.DenormalizedViewId);
                foreach (var parentEntityConnection in parentEntityConnections)
                {
                    await commandRepository.SaveConnection(parentEntityConnection);
                }
                // The view document is saved after the connections that reference its id.
                await commandRepository.SaveDenormalizedViewDocumentAsync(denormalizedViewDocument, denormalizedViewConfig.ViewName);
            }

            await commandRepository.SaveConnection(connectionWithComputedRowLevelSecurity);

            if (command.EventData != null)
            {
                // The whole command is serialized as an extra payload next to the event's own type
                // and payload.
                var payload = JsonConvert.SerializeObject(command);
                await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, payload);
            }

            // The success response echoes the audit stamps set on the connection at the start.
            return new DmlCommandResponse
            {
                LastUpdateDate = connection.LastUpdateDate,
                LastUpdatedBy = connection.LastUpdatedBy,
                CreateDate = connection.CreateDate,
                CreatedBy = connection.CreatedBy
            };
        }

        /// <summary>
        /// Callers pass the view name and the view document id as childEntityName and
        /// childEntityId. Each yielded connection therefore has the view document as its child and
        /// one item as its parent. ParentEntityName is the item's runtime class name, so it matches
        /// only when the class name equals the entity name. Permission lists and last-update stamps
        /// are copied from primaryConnection, and CreateDate is set fresh.
        /// </summary>
        private IEnumerable<Connection> CreateConnectionsForParentEntitiesWithDenormalizedView(EntityBase[] entities, Connection primaryConnection, string childEntityName, string childEntityId)
        {
            var securityCtx = securityContextProvider.GetSecurityContext();
            foreach (var parentEntity in entities)
            {
                var connection = new Connection
                {
                    ChildEntityID = childEntityId,
                    ChildEntityName = childEntityName,
                    ParentEntityID = parentEntity.ItemId,
                    ParentEntityName = parentEntity.GetType().Name,
                    ItemId = System.Guid.NewGuid().ToString(),
                    TenantId = primaryConnection.TenantId,
                    Tags = primaryConnection.Tags,
                    EmbededInfo = primaryConnection.EmbededInfo,
                    Language = PlatformDataServiceConstants.LANGUAGE_CODE_ENGLISH,
                    CreateDate = System.DateTime.UtcNow,
                    CreatedBy = securityCtx.UserId,
                    IdsAllowedToDelete = primaryConnection.IdsAllowedToDelete,
                    IdsAllowedToRead = primaryConnection.IdsAllowedToRead,
                    IdsAllowedToUpdate = primaryConnection.IdsAllowedToUpdate,
                    IdsAllowedToWrite = primaryConnection.IdsAllowedToWrite,
                    LastUpdateDate = primaryConnection.LastUpdateDate,
                    LastUpdatedBy = primaryConnection.LastUpdatedBy,
                    RolesAllowedToDelete = primaryConnection.RolesAllowedToDelete,
                    RolesAllowedToRead = primaryConnection.RolesAllowedToRead,
                    RolesAllowedToUpdate = primaryConnection.RolesAllowedToUpdate,
                    RolesAllowedToWrite = primaryConnection.RolesAllowedToWrite
                };

                yield return connection;
            }
        }

        /// <summary>
        /// Builds one flat document. _id is documentId, followed by every public property of
        /// DenormalizedViewBase except ItemId. Each configured entity then adds
        /// "&lt;EntityName&gt;_Id" and one "&lt;EntityName&gt;_&lt;property&gt;" key per view
        /// property. Example: EntityName "Order" with ViewProperties ["Total"] adds the keys
        /// Order_Id and Order_Total.
        /// </summary>
        private BsonDocument CreateDenormalizedViewDocument(EntityBase[] entities, Connection connection, DenormalizedViewConfig denormalizedViewConfig, string documentId)
        {
            var denormalizedView = new DenormalizedViewBase
            {
                ConnectionId = connection.ItemId,
                CreateDate = connection.CreateDate,
                CreatedBy = connection.CreatedBy,
                IdsAllowedToDelete = connection.IdsAllowedToDelete,
                IdsAllowedToRead = connection.IdsAllowedToRead,
                IdsAllowedToUpdate = connection.IdsAllowedToUpdate,
                IdsAllowedToWrite = connection.IdsAllowedToWrite,
                Language = connection.Language,
                LastUpdateDate = connection.LastUpdateDate,
                LastUpdatedBy = connection.LastUpdatedBy,
                RolesAllowedToDelete = connection.RolesAllowedToDelete,
                RolesAllowedToRead = connection.RolesAllowedToRead,
                RolesAllowedToUpdate = connection.RolesAllowedToUpdate,
                RolesAllowedToWrite = connection.RolesAllowedToWrite,
                Tags = connection.Tags,
                TenantId = connection.TenantId,
                EmbededInfo = connection.EmbededInfo
            };

            var keyValues = new Dictionary<string, object>()
            {
                 { "_id", documentId }
            };

            // ItemId is skipped so that the document's identity comes only from the _id entry.
            foreach (var prop in denormalizedView.GetType().GetProperties().Where(p => !p.Name.Equals("ItemId")))
            {
                var value = prop.GetValue(denormalizedView);
                keyValues.Add(prop.Name, value);
            }

            foreach (var denormalizedViewEntity in denormalizedViewConfig.DenormalizedViewEntities)
            {
                // Matching is by runtime type name, ignoring case. First throws when no item in
                // the array has that name.
                var entity = entities.First(e => e.GetType().Name.Equals(denormalizedViewEntity.EntityName, System.StringComparison.InvariantCultureIgnoreCase));

                var entityIdKeyName = denormalizedViewEntity.EntityName + "_Id";
                // Dictionary.Add throws on a repeated key, so an entity name listed twice in the
                // configuration fails here.
                keyValues.Add(entityIdKeyName, entity.ItemId);

                foreach (var vProp in denormalizedViewEntity.ViewProperties)
                {
                    var entityPropertyKeyName = denormalizedViewEntity.EntityName + "_" + vProp;
                    // Each view property name must exist on the item's class. GetProperty returns
                    // null for an unknown name, and the GetValue call on it then throws.
                    var value = entity.GetType().GetProperty(vProp).GetValue(entity);
                    keyValues.Add(entityPropertyKeyName, value);
                }
            }

            return new BsonDocument(keyValues);
        }

        /// <summary>
        /// Only HandleAsync creates the connection; this returns an empty response.
        /// </summary>
        public DmlCommandResponse Handle(ConnectCommand command)
        {
            return new DmlCommandResponse();
        }
    }
}
