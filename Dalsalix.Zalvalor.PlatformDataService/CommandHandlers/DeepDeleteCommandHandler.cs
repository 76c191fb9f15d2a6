/*
 * Deletes a root entity together with the related entities that DeepDeleteEntityFinder reaches
 * through the command's relations. HandleAsync gets that set once and checks delete permission for
 * each entity against the current security context, stopping at the first refusal before anything
 * is changed. Entities named "Connection" are passed to the injected DisconnectCommandHandler
 * concurrently. The others each get a change-log entry built from their stored state, are deleted
 * in one repository call, and have their logs saved after that delete. Handle does no work and
 * returns an empty response.
 */
using Dalsalix.Zalvalor.Infrastructure;

using FluentValidation.Results;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class DeepDeleteCommandHandler : ICommandHandler<DeepDeleteCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IValidationRepository validationRepository;
        private readonly DeepDeleteEntityFinder deepDeleteEntityFinder;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ICommandHandler<DisconnectCommand, CommandResponse> disconnectCommandHandler;

        public DeepDeleteCommandHandler(ICommandRepository commandRepository,
                                        IValidationRepository validationRepository,
                                        DeepDeleteEntityFinder deepDeleteEntityFinder,
                                        ISecurityContextProvider securityContextProvider,
                                         ICommandHandler<DisconnectCommand, CommandResponse> disconnectCommandHandler)
        {
            this.commandRepository = commandRepository;
            this.validationRepository = validationRepository;
            this.deepDeleteEntityFinder = deepDeleteEntityFinder;
            this.securityContextProvider = securityContextProvider;
            this.disconnectCommandHandler = disconnectCommandHandler;
        }

        public async Task<CommandResponse> HandleAsync(DeepDeleteCommand command)
        {
            var response = new CommandResponse();

            // ToArray runs the finder once. The permission loop, the two filters and the
            // change-log loop then all read the same array instead of repeating the search.
            var entitiesToBeDeleted = deepDeleteEntityFinder.FindDeletableEntities(command.RootEntity.EntityName,
                                                                                   command.RootEntity.ItemId,
                                                                                   command.Relations).ToArray();
            var securityContext = securityContextProvider.GetSecurityContext();
            foreach (var entityToBeDeleted in entitiesToBeDeleted)
            {
                // Every check runs before any disconnect or delete, so one refusal leaves all
                // entities untouched. The error names only the first refused entity, and the
                // entities after it are not checked.
                if (!validationRepository.IsExistsAndAllowedToDelete(entityToBeDeleted.EntityName,
                                                                     entityToBeDeleted.ItemId,
                                                                     securityContext.UserId,
                                                                     securityContext.Roles))
                {
                    var validationFailure = new ValidationFailure("Entity to Be deleted", $"Entity {entityToBeDeleted.EntityName} is not allowed to delete by this request context");
                    response.Errors.Errors.Add(validationFailure);
                    return response;
                }
            }

            // Connections go through DisconnectCommandHandler rather than the bulk delete, so each
            // one gets that handler's denormalized-view cleanup. The tasks run concurrently. If
            // one throws, WhenAll rethrows and nothing else is deleted, although other disconnects
            // may already have finished.
            var disconnectTasks = entitiesToBeDeleted.Where(entityToBeDeleted => entityToBeDeleted.EntityName.Equals("Connection"))
                                                     .Select(connectionToBeDeleted => disconnectCommandHandler.HandleAsync(new DisconnectCommand { ItemId = connectionToBeDeleted.ItemId }));
            await Task.WhenAll(disconnectTasks);

            // This filter is lazy and is enumerated twice, once for the change logs and once
            // inside DeepDelete, both over the same array.
            var entitiesToBeDeletedSansConnections = entitiesToBeDeleted.Where(entityToBeDeleted => !entityToBeDeleted.EntityName.Equals("Connection"));
            List<ChangeLogs> changeLogs = new List<ChangeLogs>();
            foreach (var item in entitiesToBeDeletedSansConnections)
            {
                // Each entity is read before the delete so its log records the last stored state.
                // The same object is also cast to EntityBase, so every non-connection entity found
                // must derive from it.
                var entity = commandRepository.GetEntity(item.EntityName, item.ItemId);
                ChangeLogs changeLogObject = ChangeLogs.Deleted(securityContext.TenantId, item.EntityName, item.ItemId, command, entity, securityContext.UserId, securityContext.Language, (EntityBase)entity, PlatformDataServiceConstants.DELETE_FLAG);
                changeLogs.Add(changeLogObject);
            }

            // The change logs are saved only after DeepDelete completes, so a delete that throws
            // writes no logs.
            await commandRepository.DeepDelete(entitiesToBeDeletedSansConnections);
            await commandRepository.SaveChangeLogsAsync(changeLogs);

            return response;
        }

        /// <summary>
        /// The synchronous path does nothing and returns a response with no errors.
        /// </summary>
        public CommandResponse Handle(DeepDeleteCommand command)
        {
            return new CommandResponse();
        }
    }
}
