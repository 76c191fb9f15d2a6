/*
 * Removes one connection by its ItemId. HandleAsync loads the connection and returns an error if
 * it is not found. Otherwise it looks up a denormalized view config for the parent and child
 * entity names. When both a config and a view document for this connection exist, it removes the
 * connection references for both ends in that view and then deletes the view document. The
 * connection record is deleted after that cleanup, and the optional event is published last.
 */
using Dalsalix.Zalvalor.Infrastructure;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class DisconnectCommandHandler : ICommandHandler<DisconnectCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IGenericEventPublisher genericEventPublisher;

        public DisconnectCommandHandler(ICommandRepository commandRepository, 
            IGenericEventPublisher genericEventPublisher)
        {
            this.commandRepository = commandRepository;
            this.genericEventPublisher = genericEventPublisher;
        }

        public async Task<CommandResponse> HandleAsync(DisconnectCommand command)
        {
            var response = new CommandResponse();
            var connectionInDatabase = commandRepository.GetConnectionById(command.ItemId);
            if (connectionInDatabase == null)
            {
                var notFoundResponse = new CommandResponse();
                notFoundResponse.SetError("Connection Id", "Connection does not exist");
                return notFoundResponse;
            }

            // Names are passed parent first, then child. The call below uses the same order for
            // entityNames and entityIds, so each name stays paired with its id.
            var existingDenormalizedConfig = commandRepository.GetDenormalizedViewConfigByEntityNames(new string[] { connectionInDatabase.ParentEntityName, connectionInDatabase.ChildEntityName });
            if (existingDenormalizedConfig != null)
            {
                var existingView = await commandRepository
                .GetDenormalizedViewByConnectionId(command.ItemId, existingDenormalizedConfig.ViewName);

                if (existingView != null)
                {
                    // Connection references are removed while existingView.ItemId still identifies
                    // the view document, and only then is the document itself deleted.
                    await commandRepository.DeleteConnectionsForEntitiesWithDenormalizedViewDocumentAsync(
                        entityNames: new string[] { connectionInDatabase.ParentEntityName, connectionInDatabase.ChildEntityName },
                        entityIds: new string[] { connectionInDatabase.ParentEntityID, connectionInDatabase.ChildEntityID },
                        existingDenormalizedConfig.ViewName,
                        existingView.ItemId);

                    await commandRepository.DeleteDenormalizedViewDocumentAsync(command.ItemId, existingDenormalizedConfig.ViewName);
                }

            }

            // The connection is deleted whether or not a view config or view document was found.
            await commandRepository.DeleteConnection(connectionInDatabase);

            if (command.EventData != null)
            {
                // The event data is the whole command serialized to JSON, including EventData
                // itself.
                var payload = JsonConvert.SerializeObject(command);
                await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, payload);
            }

            return response;
        }

        /// <summary>
        /// The synchronous path does nothing and returns a response with no errors.
        /// </summary>
        public CommandResponse Handle(DisconnectCommand command)
        {
            return new CommandResponse();
        }
    }
}
