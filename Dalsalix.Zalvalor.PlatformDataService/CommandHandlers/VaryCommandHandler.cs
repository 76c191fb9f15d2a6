/*
 * Adds to or subtracts from one integer property of a stored record. HandleAsync checks in turn
 * that a value was given, the entity type is known, the named field exists and is an int, the
 * record exists, and the caller has update permission. It then guards against overflow before
 * asking the repository to apply the change. Afterwards it reads the record again and saves a
 * change log entry built from it. Each failed check returns at once with one error under the key
 * "Exception", so only the first problem is reported.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.GraphQL.TagValidator;
using FluentValidation.Results;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class VaryCommandHandler: ICommandHandler<VaryCommand,CommandResponse>
    {
        private readonly ICommandRepository commandRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly IValidationRepository validationRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public VaryCommandHandler(ICommandRepository commandRepository,IPrimaryEntityCache primaryEntityCache, IValidationRepository validationRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            this.commandRepository = commandRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.validationRepository = validationRepository;
        }

        /// <summary>
        /// True when adding value to oldvalue stays within int range. Example: oldvalue 2147483640
        /// and value 10 give int.MaxValue - 10 = 2147483637, which is below oldvalue, so the
        /// increase is refused.
        /// </summary>
        private bool CanbeIncreased(int oldvalue,int value)
        {
            return oldvalue <= int.MaxValue - value;
        }

        /// <summary>
        /// True when subtracting value from oldvalue stays within int range. Example: oldvalue
        /// -2147483640 and value 10 give int.MinValue + 10 = -2147483638, which is above oldvalue,
        /// so the decrease is refused.
        /// </summary>
        private bool CanbeDecreased(int oldvalue, int value)
        {
            return oldvalue >= int.MinValue + value;
        }

        public async Task<CommandResponse> HandleAsync(VaryCommand command)
        {
            var response = new CommandResponse();
            if (!command.Value.HasValue)
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", "Value must be an integer")
                }));
                return response;
            }
            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(command.EntityName);
            if (primaryEntityType == null)
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", "Invalid entity name specified")
                }));
                return response;
            }
            // The field name is matched ignoring case. Only a property declared exactly as int is
            // accepted, so long and int? fields are rejected.
            var property = primaryEntityType.GetProperties().FirstOrDefault(x => x.Name.Equals(command.Field, StringComparison.InvariantCultureIgnoreCase));
                
            if (property == null || property.PropertyType != typeof(int))
            {
                if (property == null)
                {
                    response.Errors = new ValidationResult((new[]
                    {
                        new ValidationFailure("Exception", $"{command.Field} field doesn't exist in the Entity")
                    }));
                    return response;
                }
                if (property.PropertyType != typeof(int))
                {
                    response.Errors = new ValidationResult((new[]
                    {
                        new ValidationFailure("Exception", "The field you want to update is not an integer field")
                    }));
                    return response;
                }
                return response;
            }
            // Loaded to confirm that the record exists and to read the current value of the field.
            var entityItem = validationRepository.GetFullItemById(command.ItemId, command.EntityName, primaryEntityType);
            if(entityItem == null)
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", $"No data found for Id = {command.ItemId} ")
                }));
                return response;
            }
            var securityContext = securityContextProvider.GetSecurityContext();
            // Permission is checked against the caller's user id and roles, and only after the
            // record is known to exist.
            if (!validationRepository.EntityExistsWithUpdatePermission(command.EntityName, command.ItemId, securityContext.UserId, securityContext.Roles.ToArray()))
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", "Not enough permission to update")
                }));
                return response;
            }
            // The overflow checks use the value read here. Operations other than Increase and
            // Decrease skip both checks and go straight to the repository.
            var oldValue = entityItem.GetType().GetProperty(property.Name).GetValue(entityItem);
            if (command.Operation == OperationType.Increase && !CanbeIncreased(Convert.ToInt32(oldValue),Convert.ToInt32(command.Value)))
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", "Increment operation failed due to integer overflow")
                }));
                return response;
            }
            if (command.Operation == OperationType.Decrease && !CanbeDecreased(Convert.ToInt32(oldValue), Convert.ToInt32(command.Value)))
            {
                response.Errors = new ValidationResult((new[]
                {
                    new ValidationFailure("Exception", "Decrement operation failed due to integer underflow")
                }));
                return response;
            }
            await commandRepository.Vary(command.EntityName, command.ItemId, command.Field, command.Operation, command.Value);
            // Read again after Vary so that the change log holds the stored state after the
            // change, marked with the vary flag.
            var newEntityItem = validationRepository.GetFullItemById(command.ItemId, command.EntityName, primaryEntityType);
            var log = ChangeLogs.Updated(securityContext.TenantId, command.EntityName, command.ItemId, command, newEntityItem, securityContext.UserId, securityContext.Language, (EntityBase)newEntityItem, PlatformDataServiceConstants.VARYFLAG);
            await commandRepository.SaveChangeLogsAsync(new[] { log });
            return response;
        }

        public CommandResponse Handle(VaryCommand command)
        {
            return new CommandResponse();
        }
    }
}
