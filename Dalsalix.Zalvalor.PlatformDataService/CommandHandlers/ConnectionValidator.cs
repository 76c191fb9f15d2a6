/*
 * Validates a Connection before it is stored. Both entity names and both ids must be non-empty,
 * and both names must be registered in the repository. If the parent has a connectable list, it
 * must contain the child name. Each property rule stops at its first failure, so the repository
 * checks only ever see non-empty names, but the four rules run independently of each other.
 */
using System;
using System.Linq;
using FluentValidation;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ConnectionValidator : AbstractValidator<Connection>
    {
        /// <summary>
        /// The Must predicates query this at validation time, so every Validate call goes to the
        /// repository.
        /// </summary>
        private readonly ICommandRepository commandRepository;
        public ConnectionValidator(ICommandRepository commandRepository)
        {
            this.commandRepository = commandRepository;

            RuleFor(e => e.ParentEntityName)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull().WithMessage("Parent entity name require")
                .NotEmpty().WithMessage("Parent entity name require")
                .Must(HaveParentEntity).WithMessage("Parent entity does not exist")
                .Must(MustHaveExistingConnectableEntitiesIfSpecified).WithMessage("One or many Entity is not configured as connectable to Child");

            RuleFor(e => e.ChildEntityName)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull().WithMessage("Child entity name require")
                .NotEmpty().WithMessage("Child entity name require")
                .Must(HaveChildEntity).WithMessage("Child entity does not exist");

            RuleFor(e => e.ParentEntityID)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull().WithMessage("Parent entity id require")
                .NotEmpty().WithMessage("Parent entity id require");

            RuleFor(e => e.ChildEntityID)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull().WithMessage("Child entity id require")
                .NotEmpty().WithMessage("Child entity id require");
        }

        private bool HaveChildEntity(string childEntityName)
        {
            return commandRepository.EntityRegistered(childEntityName);
        }

        private bool HaveParentEntity(string parentEntityName)
        {
            return commandRepository.EntityRegistered(parentEntityName);
        }

        /// <summary>
        /// Uses the Must overload that also passes the whole Connection, so the parent's list can
        /// be compared with the child name. Example: with the list ["Order"], child "order" passes
        /// because the match ignores case, while child "Invoice" fails.
        /// </summary>
        private bool MustHaveExistingConnectableEntitiesIfSpecified(Connection connection, string parentEntityName)
        {
            // Reached only after HaveParentEntity passed in this cascade. A parent with no
            // connectable entities specified accepts any child.
            var parentEntity = commandRepository.GetEntityByName(parentEntityName);
            if (parentEntity.ConnectableEntities == null || !parentEntity.ConnectableEntities.Any()) return true;
            if (parentEntity.ConnectableEntities.Any(ce => ce.Equals(connection.ChildEntityName, StringComparison.InvariantCultureIgnoreCase)).Equals(false))  return false;
            return true;
        }
    }
}
