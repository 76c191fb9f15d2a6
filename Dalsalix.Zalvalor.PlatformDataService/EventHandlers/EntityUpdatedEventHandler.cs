/*
 * Copies a parent record's changed property values into connected child records. HandleAsync takes
 * the tenant from the security context and asks the repository which child entity types depend on
 * the source type. It then asks which child records are linked to the changed record, and returns
 * an empty response early if either lookup finds nothing. For each link it builds one Update from
 * the tenant's change tracking settings, then sends all updates to the repository in a single
 * call. The repository is the only shared state.
 */
using Microsoft.Extensions.Logging;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Events;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.EventHandlers{
    public class EntityUpdatedEventHandler : IEventHandler<EntityUpdated, CommandResponse>
    {
        private readonly IEventRepository eventRepository;
        private readonly ILogger<EntityUpdatedEventHandler> logger;
        private readonly ISecurityContextProvider securityContextProvider;

        public EntityUpdatedEventHandler(IEventRepository eventRepository, ILogger<EntityUpdatedEventHandler> logger, ISecurityContextProvider securityContextProvider)
        {
            this.logger = logger;
            this.eventRepository = eventRepository;
            this.securityContextProvider = securityContextProvider;
        }
        /// <summary>
        /// Always returns an empty CommandResponse; the outcome is reported only through logging
        /// and the repository's changed-record count.
        /// </summary>
        public async Task<CommandResponse> HandleAsync(EntityUpdated @event)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            logger.LogInformation($"Handling EntityUpdated event for entity Name {@event.SourceEntityName}, id: {@event.SourceEntityId} of tenant {securityContext.TenantId} with updates below:\r\n{@event.PrintUpdates()}");

            // Looks up child entity types for the source type within the tenant, so later lookups
            // only consider types that can be affected.
            var nameOfChildEntitiesToBeUpdated = eventRepository.GetChildEntityNamesForParentEntity(securityContext.TenantId, @event.SourceEntityName);
            //NOTE: no impacted name found
            if (!nameOfChildEntitiesToBeUpdated.Any())
            {
                logger.LogInformation($"There is no impected child entities nor any denormalizedviews for source entity: {@event.SourceEntityName} in tenant {securityContext.TenantId}");
                return new CommandResponse();
            }

            //get child entities connected to the parent
            var sourceToChildConnections = eventRepository.GetDistinctParentAndChildEntityConnections(@event.SourceEntityName, @event.SourceEntityId, nameOfChildEntitiesToBeUpdated);
            if (!sourceToChildConnections.Any())
            {
                logger.LogInformation($"No connection(s) found for source parent entity: {@event.SourceEntityName} parent entity id: {@event.SourceEntityId} and child entities: {string.Join(";", nameOfChildEntitiesToBeUpdated)} of tenant {securityContext.TenantId}");
                return new CommandResponse();
            }

            //get updates which are associated with change tracking settings for the tenant, per child
            var updates = GetUpdatesForImpactedChildEntities(securityContext.TenantId, @event, sourceToChildConnections);

            //apply updates
            var noOfRecordsChanged = await eventRepository.ApplyUpdatesToChildEntitiesAsync(updates);
            logger.LogInformation($"{noOfRecordsChanged} record(s) has been changed for EntityUpdated event for entity Name {@event.SourceEntityName}, id: {@event.SourceEntityId} of tenant {securityContext.TenantId} with updates below:\r\n{@event.PrintUpdates()}");
            return new CommandResponse();
        }

        /// <summary>
        /// Yields at most one Update per connection, and none for a connection whose settings match
        /// no changed property.
        /// </summary>
        private IEnumerable<Update> GetUpdatesForImpactedChildEntities(string tenantId, EntityUpdated @event, IEnumerable<BriefConnection> sourceToChildConnections)
        {
            foreach (var connection in sourceToChildConnections)
            {
                // Settings are fetched per connection, so repeated parent/child type pairs are
                // looked up again each time.
                var settings = eventRepository.GetEntityChangeTrackingSettings(tenantId, connection.ParentEntityName,  connection.ChildEntityName);
                List<KeyValuePair<string, object>> changesToBeApplied = new List<KeyValuePair<string, object>>();
                // Several settings can map different parent properties to child properties, so one
                // Update may carry several changes.
                foreach (var setting in settings)
                {
                    //NOTE: if update contains the property name defined in the setting
                    if (@event.AfterUpdate.ContainsKey(setting.ParentEntityPropertyName))
                    {
                        //NOTE: if the update contains any tag from the ParentEntity and if it is rerequired by the setting then add update with Child propertynameon the childEntity
                        if (!setting.Filters.Any() || setting.Filters.Intersect(connection.Tags).Count() != 0)
                        {
                            changesToBeApplied.Add(new KeyValuePair<string, object>(setting.ChildEntityPropertyName, @event.AfterUpdate[setting.ParentEntityPropertyName]));
                        }
                    }
                }
                // Audit fields are appended only when a real change was found, so a change to only
                // those fields never triggers a child write.
                if(changesToBeApplied.Any())
                {
                    //NOTE: put the last updated and last lastupdatedby values in the update
                    changesToBeApplied.Add(new KeyValuePair<string, object>("LastUpdatedBy", @event.AfterUpdate["LastUpdatedBy"]));
                    changesToBeApplied.Add(new KeyValuePair<string, object>("LastUpdateDate", @event.AfterUpdate["LastUpdateDate"]));

                    // The child record is targeted by its _id, set to the connection's
                    // ChildEntityID.
                    yield return new Update { Changes = changesToBeApplied, EntityName = connection.ChildEntityName, UpdateFilter = new KeyValuePair<string, object>("_id", connection.ChildEntityID) };
                }
            }
        }

        /// <summary>
        /// Synchronous entry point that blocks the caller until the async handling completes.
        /// </summary>
        public CommandResponse Handle(EntityUpdated command)
        {
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
    
    /// <summary>
    /// One write to a single child record: the entity name selects where it is stored, UpdateFilter
    /// picks the record, Changes lists field/value pairs to set.
    /// </summary>
    public class Update
    {
        public string EntityName { get; set; }
        public KeyValuePair<string, object> UpdateFilter { get; set; }
        public List<KeyValuePair<string, object>> Changes { get; set; }
    }
}
