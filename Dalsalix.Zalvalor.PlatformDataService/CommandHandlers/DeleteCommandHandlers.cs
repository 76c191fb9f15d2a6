/*
 * Deletes one entity described by the command's JSON. HandleAsync checks that the entity name is
 * registered and parses the JSON into a typed primary entity using the caller's user name and
 * tenant. It reads that entity's ItemId by reflection and checks delete permission for the id.
 * With permission, it loads the full stored item and deletes the record. Afterwards it publishes a
 * platform activity when the tenant has activity publishing enabled, publishes the command's
 * optional event, and saves a change log. The activity and the log are both built from the item
 * loaded before the delete. Handle does nothing.
 */
using System.Reflection;
using Dalsalix.Zalvalor.Infrastructure;

using Newtonsoft.Json;

using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class DeleteCommandHandlers : ICommandHandler<DeleteCommand, CommandResponse>
    {
        private readonly IAppSettings appSettings;
        private readonly ICommandRepository commandRepository;
        private readonly ITenants tenantInfoRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IValidationRepository validationRepository;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly IGenericEventPublisher genericEventPublisher;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IPlatformActivityPublisher platformActivityPublisher;

        public DeleteCommandHandlers(
            IAppSettings appSettings,
            ITenants tenantInfoRepository,
            ICommandRepository commandRepository,
            IPrimaryEntityCache primaryEntityCache,
            IValidationRepository validationRepository,
            IPrimaryEntityBuilder primaryEntityBuilder,
            IGenericEventPublisher genericEventPublisher,
            ISecurityContextProvider securityContextProvider,
            IPlatformActivityPublisher platformActivityPublisher)
        {
            this.appSettings = appSettings;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.validationRepository = validationRepository;
            this.tenantInfoRepository = tenantInfoRepository;
            this.genericEventPublisher = genericEventPublisher;
            this.securityContextProvider = securityContextProvider;
            this.platformActivityPublisher = platformActivityPublisher;
        }

        public async Task<CommandResponse> HandleAsync(DeleteCommand command)
        {
            var response = new CommandResponse();

            if (!commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");

                return response;
            }

            var securityContext = securityContextProvider.GetSecurityContext();
            var jsonResult = primaryEntityBuilder.ParseJsonToPrimaryEntity(
                command.EntityName,
                 command.JsonString,
                 securityContext.UserName,
                 securityContext.TenantId, true);
            if (!jsonResult.Success)
            {
                // Only the first parse error message is returned to the caller.
                response.SetError("Exception", jsonResult.ErrorMessages[0]);

                return response;
            }

            var entity = jsonResult.PrimaryEntity;
            
            // GetProperty returns null when the parsed type has no public ItemId property, and
            // GetValue then throws. The id is null when the object holds no ItemId. The permission
            // check receives null through id?.ToString(), but later lines call id.ToString()
            // directly, so a null id that passes the check throws there.
            var prop = entity.GetType().GetProperty("ItemId");
            var id = prop.GetValue(entity, null);

            var hasDeletePermission = validationRepository.EntityExistsWithDeletePermission(
                command.EntityName, id?.ToString(), securityContext.UserId, securityContext.Roles.ToArray());
            if (!hasDeletePermission)
            {
                response.SetError("Failure", "Not Enough Permission to Delete");
                return response;
            }

            var entityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);

            // The full stored item is read before the delete because it cannot be read afterwards.
            // It feeds both the activity payload and the change log.
            var oldData = validationRepository.GetFullItemById(id.ToString(), command.EntityName, entityType);
            // The record is deleted before the activity and the event are published, so a failed
            // delete publishes neither.
            await commandRepository.Delete(command.EntityName, jsonResult.PrimaryEntity);
            // The tenant record is looked up on every request, after the delete has already
            // happened.
            if (tenantInfoRepository.GetTenantByID(securityContext.TenantId).ActivityPublishingEnabled)
            {
                var activityToPublish = new PlatformActivity
                {
                    Id = Guid.NewGuid().ToString(),
                    EntityName = command.EntityName,
                    Type = PlatformActivityTypes.Deleted,
                    PreviousPlayload = string.Empty,
                    LatestPlayload = JsonConvert.SerializeObject(oldData, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }),
                    PublishTime = DateTime.UtcNow,
                    ServiceName = appSettings.ServiceName,
                };
                await platformActivityPublisher.PublishAsync(activityToPublish);
            }

            if (command.EventData != null)
            {
                // The event data is the command's raw JSON string.
                await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, command.JsonString);
            }
            // The cast requires the stored item to derive from EntityBase.
            ChangeLogs changeLogObject = ChangeLogs.Deleted(securityContext.TenantId, command.EntityName, id.ToString(), command, oldData, securityContext.UserId, securityContext.Language, (EntityBase)oldData, PlatformDataServiceConstants.DELETE_FLAG);

            // The change log is saved last, so an exception in either publish leaves the record
            // deleted but unlogged.
            await commandRepository.SaveChangeLogsAsync(new ChangeLogs[] { changeLogObject });

            return response;
        }

        /// <summary>
        /// The synchronous path does nothing and returns a response with no errors.
        /// </summary>
        public CommandResponse Handle(DeleteCommand command)
        {
            return new CommandResponse();
        }
    }
}
