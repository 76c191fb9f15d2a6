/*
 * Anonymizes the records owned by a command's target. The base class finds the owned records and
 * builds a response carrying any errors. Each record whose entity name has a setting, and which
 * the caller may update, then gets the setting's properties overwritten with fixed values, one
 * blocking repository update at a time. After all the writes, an optional event is published with
 * the command serialized as JSON.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class AnonymizeDataCommandHandler : DataModifierCommandHandlerBase, ICommandHandler<AnonymizeDataCommand, CommandResponse>
    {
        private readonly IGenericEventPublisher genericEventPublisher;
        public AnonymizeDataCommandHandler(OwnedEntityFinder ownedEntityFinder, ICommandRepository commandRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider, IGenericEventPublisher genericEventPublisher) : base(ownedEntityFinder, commandRepository, primaryEntityCache, securityContextProvider)
        {
            this.genericEventPublisher = genericEventPublisher;
        }

        public async Task<CommandResponse> HandleAsync(AnonymizeDataCommand command)
        {

            // Item1 is the response built while finding the owned records and Item2 is the records
            // themselves; any error returns it before a single write.
            var ownershipDataContext = GetOwnedEntities(command);
            var response = ownershipDataContext.Item1;
            if (response.ErrorMessages.Any())
            {
                return response;
            }

            // Updates finish before the event is published, so an update that throws ends the
            // handler with no event sent.
            ApplyAnonymization(command.AnonymizationSettings, ownershipDataContext.Item2);

            if(command.EventData != null)
            {
                await genericEventPublisher.PublishAsync(command.EventData.EventType,command.EventData.EventPayload, JsonConvert.SerializeObject(command));
            }
            return await Task.FromResult(new CommandResponse());
        }

        private void ApplyAnonymization(List<AnonymizationSetting> anonymizationSettings, IEnumerable<OwnedEntity> ownedEntities)
        {
            // A null or empty settings list leaves every record untouched, and the event can still
            // be published.
            if (anonymizationSettings != null && anonymizationSettings.Any())
            {
                foreach (var entity in ownedEntities)
                {
                    // Only the first setting with a matching entity name is used; a record with no
                    // setting gets null and is skipped in ApplyAnonymizationToEntity.
                    var anonymizationSetting = anonymizationSettings.FirstOrDefault(x => x.EntityName == entity.EntityName);
                    ApplyAnonymizationToEntity(entity, anonymizationSetting);
                }
            }
        }

        private void ApplyAnonymizationToEntity(OwnedEntity entity, AnonymizationSetting anonymizationSetting)
        {
            // Records the caller may not update are skipped without adding an error, so the
            // response still reports success.
            if (anonymizationSetting != null && anonymizationSetting.PropertyNameValues != null && anonymizationSetting.PropertyNameValues.Any() && IsAllowedToUpdate(entity))
            {
                var updates = new Dictionary<string, object>();
                foreach (var update in anonymizationSetting.PropertyNameValues)
                {
                    // Dictionary.Add throws on a repeated key, so each Name may appear only once
                    // in a setting.
                    updates.Add(update.Name, update.Value);
                }

                commandRepository.Update(entity.EntityName, entity.ItemId, updates).Wait();
            }
        }

        /// <summary>
        /// The caller may update if their user id or any of their roles appears in the record's
        /// update lists. A missing list grants nothing.
        /// </summary>
        private bool IsAllowedToUpdate(OwnedEntity entity)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            var isAllowedToUpdate = false;
            if ((entity.IdsAllowedToUpdate ?? new string[0]).Contains(securityContext.UserId))
            {
                isAllowedToUpdate = true;
            }
            else if ((entity.RolesAllowedToUpdate ?? new string[0]).Any(x => securityContext.Roles.Contains(x)))
            {
                isAllowedToUpdate = true;
            }
            return isAllowedToUpdate;
        }

        public CommandResponse Handle(AnonymizeDataCommand command)
        {
            // Blocks on the async path, so it runs the same checks, writes and event publishing.
            return HandleAsync(command).GetAwaiter().GetResult();
        }
    }
}
