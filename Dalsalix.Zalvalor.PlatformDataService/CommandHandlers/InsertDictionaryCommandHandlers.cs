/*
 * Inserts a loosely typed key-value record into a named dictionary collection. Checks run in a
 * fixed order: the name must be registered, the data must be non-null, an "ItemId" key must be
 * present, and that id must not already exist. Each failed check returns a single "Exception"
 * failure. A passing record has ItemId moved to "_id", is stamped with the creator and UTC
 * creation time, is stored, and then gets a change log filed under the entity name "Dictionary".
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using FluentValidation.Results;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class InsertDictionaryCommandHandlers : ICommandHandler<InsertDictionaryCommand, CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IBaseEntityValidator baseEntityValidator;
        private readonly IPrimaryEntityBuilder primaryEntityBuilder;
        private readonly IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public InsertDictionaryCommandHandlers(ICommandRepository commandRepository, IBaseEntityValidator baseEntityValidator, IValidationRepository validationRepository, IPrimaryEntityBuilder primaryEntityBuilder, ISecurityContextProvider securityContextProvider)
        {
            this.commandRepository = commandRepository;
            this.baseEntityValidator = baseEntityValidator;
            this.validationRepository = validationRepository;
            this.primaryEntityBuilder = primaryEntityBuilder;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<CommandResponse> HandleAsync(InsertDictionaryCommand command)
        {
            var response = new CommandResponse();

            if (!commandRepository.DictionaryNameExists(command.Name))
            {
                response.Errors = new ValidationResult(new[]{new ValidationFailure("Exception","Dictionary Name is not registered")});
                return response;
            }

            // This null check has to come before the ContainsKey call below, which could not be
            // made on null data.
            if (command.Data == null)
            {
                response.Errors = new ValidationResult(new[] { new ValidationFailure("Exception", "Dictionary can not be null") });
                return response;
            }

            if (!command.Data.ContainsKey("ItemId"))
            {
                response.Errors = new ValidationResult(new[] { new ValidationFailure("Exception", "A mandatory field \"ItemId\" is Missing") });
                return response;
            }

            // Uniqueness is checked with a separate repository call before the insert, scoped to
            // this dictionary name.
            if (commandRepository.DictionaryItemIdExists(command.Name,command.Data["ItemId"]))
            {
                response.Errors = new ValidationResult(new[] { new ValidationFailure("Exception", "ItemId is already exists") });
                return response;
            }

            // The value is copied to "_id" before "ItemId" is removed, so the stored record keys
            // on "_id" and no longer has an "ItemId" entry. Later code must read "_id".
            command.Data["_id"] = command.Data["ItemId"];
            command.Data.Remove("ItemId");

            var securityContext = securityContextProvider.GetSecurityContext();
            // These stamps overwrite any "CreatedBy" or "CreationTime" values the caller supplied.
            command.Data["CreatedBy"] = securityContext.UserId;
            // Invariant culture gives a fixed month/day/year text with 24-hour time, regardless of
            // the server's locale.
            command.Data["CreationTime"] = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);

            await commandRepository.InsertAsDictionary(command.Data, command.Name);

            // The item id is read from "_id" because "ItemId" was removed above. Access control is
            // a new ChangeLogs object granting read to the caller's user id and to the "anonymous"
            // role.
            var changeLog = ChangeLogs.Inserted(
                tenantId: securityContext.TenantId,
                entityName: "Dictionary",
                itemId: command.Data["_id"],
                command: command,
                primaryEntity: command.Data,
                userId: securityContext.UserId,
                language: securityContext.Language,
                accessControlEntity: new ChangeLogs
                {
                    IdsAllowedToRead = new []{securityContext.UserId},
                    RolesAllowedToRead = new[]{"anonymous"}
                },
                detailedVersion: PlatformDataServiceConstants.INSERT_FLAG);

            await commandRepository.SaveChangeLogsAsync(new[] { changeLog });

            // On success the response is returned as constructed, with no errors set here.
            return response;
        }

        /// <summary>
        /// The synchronous entry point returns an empty response without inserting anything.
        /// </summary>
        public CommandResponse Handle(InsertDictionaryCommand command)
        {
            return new CommandResponse();
        }
    }
}
