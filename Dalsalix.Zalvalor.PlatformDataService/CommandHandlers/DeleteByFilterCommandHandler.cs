/*
 * Deletes the item of one registered entity type that matches the command's filters. HandleAsync
 * checks that the entity is registered and gets the entity definition and entity type from the
 * primary entity cache. It then fetches the matching item to learn its ItemId and checks delete
 * permission for that id with the caller's user id and roles. With permission, it deletes by the
 * same filters, publishes the command's optional event, and saves one change log built from the
 * item read before the delete. Without permission, it returns a "Failure" error and changes
 * nothing.
 */
using Dalsalix.Zalvalor.Infrastructure;

using Newtonsoft.Json;

using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.GraphQL.Entity;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class DeleteByFilterCommandHandler : ICommandHandler<DeleteByFilterCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IValidationRepository validationRepository;
        private readonly IGenericEventPublisher genericEventPublisher;
        private readonly ISecurityContextProvider securityContextProvider;

        public DeleteByFilterCommandHandler(
            ICommandRepository commandRepository,
            IPrimaryEntityCache primaryEntityCache,
            IValidationRepository validationRepository,
            IGenericEventPublisher genericEventPublisher,
            ISecurityContextProvider securityContextProvider)
        {
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.validationRepository = validationRepository;
            this.genericEventPublisher = genericEventPublisher;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(DeleteByFilterCommand command)
        {
            var response = new CommandResponse();

            if (!commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");

                return response;
            }

            // Both cache lookups must return a value. If either is missing, the request ends with
            // an error before any repository read.
            var entityDefinition = primaryEntityCache.GetPrimaryEntityDefination(command.EntityName);

            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            if (entityDefinition == null || primaryEntityType == null)
            {
                response.SetError("Exception", "Primary entity does not exist");
                return response;
            }

            // The item is fetched only to supply the id for the permission check and the content
            // of the change log. The delete below uses the filters again, not this id.
            var item = commandRepository.GetByFilter(command.EntityName, entityDefinition, command.Filters, primaryEntityType);
            if (item == null)
            {
                response.SetError("Exception", "No item found to delete...");
                return response;
            }
            // The cast throws if the repository returns an object that does not derive from
            // EntityBase.
            var entity = (EntityBase)item;
            var id = entity.ItemId;

            var securityContext = securityContextProvider.GetSecurityContext();

            var validate = validationRepository.EntityExistsWithDeletePermission(
                command.EntityName, id, securityContext.UserId, securityContext.Roles.ToArray());
            if (validate)
            {
                // The order is delete, then event, then change log. If the delete throws, nothing
                // is published or logged.
                await commandRepository.DeleteByFilter(command.EntityName, entityDefinition, command.Filters);
                if (command.EventData != null)
                {
                    // The event data is the command's filters serialized to JSON, not the deleted
                    // item.
                    await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, JsonConvert.SerializeObject(command.Filters));
                }

                // The change log holds the item as read before the delete, since it can no longer
                // be read afterwards.
                ChangeLogs changeLogObject = ChangeLogs.Deleted(securityContext.TenantId, command.EntityName, id, command, item, securityContext.UserId, securityContext.Language, entity, PlatformDataServiceConstants.DELETE_FLAG);

                await commandRepository.SaveChangeLogsAsync(new ChangeLogs[] { changeLogObject });
            }
            else
            {
                response.SetError("Failure", "Not Enough Permission to Delete");
            }

            return response;
        }

        /// <summary>
        /// The synchronous path does nothing and returns a response with no errors.
        /// </summary>
        public CommandResponse Handle(DeleteByFilterCommand command)
        {
            return new CommandResponse();
        }
    }
}
