/*
 * Inserts one JSON-described entity on behalf of the current caller. It rejects entities that are
 * not registered and callers whose roles do not meet the entity's write roles, then parses the
 * JSON into a primary entity stamped with the caller's user and tenant and validates it. Only
 * valid entities get row-level security attached and are inserted. After the insert it publishes a
 * platform activity if the tenant enables it, publishes a generic event if the command carries
 * one, and saves a change log. Each early exit returns a response carrying a single error.
 */
using System.Linq;
using System.Threading.Tasks;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class InsertCommandHandlers : ICommandHandler<InsertCommand, DmlCommandResponse>
    {
        private readonly IAppSettings appSettings;
        private readonly ITenants tenantInfoRepository;
        private readonly IRoleInterpretor roleInterpretor;
        private readonly ICommandRepository commandRepository;
        private readonly IBaseEntityValidator baseEntityValidator;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly IValidationRepository validationRepository;
        private readonly IGenericEventPublisher genericEventPublisher;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IPlatformActivityPublisher platformActivityPublisher;
        private readonly IRowLevelSecurityRepository rowLevelSecurityRepository;

        public InsertCommandHandlers(IAppSettings appSettings, ITenants tenantInfoRepository, IRoleInterpretor roleInterpretor, ICommandRepository commandRepository, IBaseEntityValidator baseEntityValidator, IValidationRepository validationRepository, IPrimaryEntityBuilder primaryEntityBuilder, IGenericEventPublisher genericEventPublisher, IRowLevelSecurityHandler rowLevelSecurityHandler, ISecurityContextProvider securityContextProvider, IPlatformActivityPublisher platformActivityPublisher, IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            this.appSettings = appSettings;
            this.roleInterpretor = roleInterpretor;
            this.commandRepository = commandRepository;
            this.baseEntityValidator = baseEntityValidator;
            this.validationRepository = validationRepository;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.tenantInfoRepository = tenantInfoRepository;
            this.genericEventPublisher = genericEventPublisher;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
            this.securityContextProvider = securityContextProvider;
            this.platformActivityPublisher = platformActivityPublisher;
            this.rowLevelSecurityRepository = rowLevelSecurityRepository;
        }

        public async Task<DmlCommandResponse> HandleAsync(InsertCommand command)
        {
            var response = new DmlCommandResponse();

            if (!commandRepository.EntityRegistered(command.EntityName))
            {
                response.SetError("Exception", $"Entity {command.EntityName} not registered.");
                return response;
            }

            var primaryEntityRowLevelSecurity = await rowLevelSecurityRepository.GetRowLevelSecurityAsync(command.EntityName);
            // The entity's write roles pass through GetInterprettedRoles, which drops "owner" and
            // expands the rest. An entity whose only write role is "owner" therefore yields an
            // empty list, and the check below rejects every caller.
            var rolesIntersection = GetInterprettedRoles(primaryEntityRowLevelSecurity.RolesAllowedToWrite);
            var securityContext = securityContextProvider.GetSecurityContext();

            // The check passes when at least one interpreted role equals one of the caller's
            // roles, using case-sensitive string Equals. For example, interpreted
            // {"admin","editor"} with caller roles {"editor"} passes, but caller roles {"Editor"}
            // do not.
            if (!rolesIntersection.Any(role => securityContext.Roles.Any(r => r.Equals(role))))
            {
                response.SetError("WritePrivilege", $"You are not allowed write in entity: {command.EntityName}");
                return response;
            }

            // The caller's user id and tenant id are handed to the builder here, so the parsed
            // entity is tied to the security context rather than to whatever the JSON says.
            var jsonParseResult = primaryEntityBuilder.ParseJsonToPrimaryEntity(command.EntityName, command.JsonString, securityContext.UserId, securityContext.TenantId, true);
            if (!jsonParseResult.Success)
            {
                // Only the first parse error message is reported, even when the builder collected
                // several.
                response.SetError("Exception", jsonParseResult.ErrorMessages[0]);
                return response;
            }

            var validationResult = baseEntityValidator.IsSatisfiedby(jsonParseResult.BaseEntity, command.EntityName, true);

            if (validationResult.IsValid)
            {
                // PrimaryEntity is replaced by the object returned from AddRowLevelSecurityAsync.
                // The insert, activity payload, change log and response fields below all use this
                // secured object. The cast requires the parsed entity to derive from EntityBase.
                jsonParseResult.PrimaryEntity = await rowLevelSecurityHandler.AddRowLevelSecurityAsync((EntityBase)jsonParseResult.PrimaryEntity);

                await commandRepository.Insert(command.EntityName, jsonParseResult.PrimaryEntity);

                // if activity publishing enabled
                var tenant = tenantInfoRepository.GetTenantByID(securityContext.TenantId);
                if (tenant.ActivityPublishingEnabled)
                {
                    // For an insert, PreviousPlayload is empty and LatestPlayload is the stored
                    // entity serialized without its null-valued properties.
                    var platformActivity = new PlatformActivity
                    {
                        Id = System.Guid.NewGuid().ToString(),
                        EntityName = command.EntityName,
                        Type = PlatformActivityTypes.Insert,
                        PreviousPlayload = string.Empty,
                        LatestPlayload = JsonConvert.SerializeObject(jsonParseResult.PrimaryEntity, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }),
                        PublishTime = System.DateTime.UtcNow,
                        ServiceName = appSettings.ServiceName
                    };

                    await platformActivityPublisher.PublishAsync(platformActivity);
                }

                // The event is published only when the command carries EventData, and it receives
                // the caller's original JSON string rather than the enriched entity.
                if (command.EventData != null)
                {
                    await genericEventPublisher.PublishAsync(command.EventData.EventType, command.EventData.EventPayload, command.JsonString);
                }

                // The same inserted object is passed both as the primary entity and as the
                // access-control entity. The log is marked with INSERT_FLAG as its detailed
                // version.
                var changeLog = ChangeLogs.Inserted(
                    securityContext.TenantId, 
                    command.EntityName, 
                    jsonParseResult.BaseEntity.ItemId, 
                    command, 
                    jsonParseResult.PrimaryEntity, 
                    securityContext.UserId, 
                    securityContext.Language, 
                    (EntityBase)jsonParseResult.PrimaryEntity,
                    detailedVersion: PlatformDataServiceConstants.INSERT_FLAG);

                // This is reached only after the insert and any publishing calls complete. If one
                // of them throws, no change log is written.
                await commandRepository.SaveChangeLogsAsync(new[] { changeLog });

                // The audit fields are read back from the entity as inserted, so they reflect
                // whatever the builder and the row-level security step set.
                var insertedEntity = (EntityBase)jsonParseResult.PrimaryEntity;
                response.LastUpdateDate = insertedEntity.LastUpdateDate;
                response.LastUpdatedBy = insertedEntity.LastUpdatedBy;
                response.CreateDate = insertedEntity.CreateDate;
                response.CreatedBy = insertedEntity.CreatedBy;
            }
            else
            {
                // The whole validation result is returned, and nothing is inserted or published.
                response.Errors = validationResult;
            }

            return response;
        }

        /// <summary>
        /// A null or empty role list gives an empty array. Otherwise "owner" is removed, and Except
        /// also collapses duplicates, before each remaining role is expanded by the interpreter and
        /// the results are flattened. For example, {"owner","admin","admin"} reduces to {"admin"},
        /// and the result is whatever InterprateRoles("admin") returns.
        /// </summary>
        private string[] GetInterprettedRoles(string[] rolesInSettings)
        {
            if (rolesInSettings == null || rolesInSettings.Length.Equals(0))
                return new string[0];

            var specialRoles = new[] { "owner" };
            return rolesInSettings.Except(specialRoles).SelectMany(role => roleInterpretor.InterprateRoles(role)).ToArray();
        }

        /// <summary>
        /// The synchronous entry point returns an empty response and does no work. All checks and
        /// the insert happen in HandleAsync.
        /// </summary>
        public DmlCommandResponse Handle(InsertCommand command)
        {
            return new DmlCommandResponse();
        }
    }
}
