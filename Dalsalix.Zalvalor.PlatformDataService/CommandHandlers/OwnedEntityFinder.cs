/*
 * Walks an ownership tree from a root entity and lazily yields everything reached through owned
 * connections. The tree supplies tag names: GetRootParents gives the first-level tags and
 * GetChildsOfParent gives the tags below a given one. For each tag, the repository returns the
 * connections from the current entity. Output is depth-first with children first: each
 * connection's descendants come out before its child entity, then the connection itself, and the
 * root comes last when requested. Because these methods are iterators, no repository call happens
 * until enumeration, and enumerating twice repeats every query.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.PlatformDataService.Commands;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class OwnedEntityFinder
    {
        private readonly ICommandRepository connectionRepository;

        public OwnedEntityFinder(ICommandRepository connectionRepository)
        {
            this.connectionRepository = connectionRepository;
        }

        /// <summary>
        /// Example: take root Project 1, root tag T1 with child tag T2, connection c1 from Project
        /// 1 to Task 5 under T1, and c2 from Task 5 to Note 9 under T2. The output is Note 9, c2,
        /// Task 5, c1, then Project 1 if includeRoots is true.
        /// </summary>
        public IEnumerable<OwnedEntity> GetOwnedEntitiesOfTheRootEntity(bool includeRoots, string rootEntityName, string rootEntityId, IEnumerable<OwnershipNode> ownershipTree)
        {
            var rootParents = ownershipTree.GetRootParents();
            foreach (var rootParent in rootParents)
            {
                var parentToChildConnections = connectionRepository.GetOwnedConnections(rootEntityName, rootEntityId, rootParent);
                foreach (var parentToChildConnection in parentToChildConnections)
                {
                    var ownedEntities = GetOwnedEntities(rootParent, parentToChildConnection, ownershipTree);
                    foreach (var ownedEntity in ownedEntities)
                    {
                        yield return ownedEntity;
                    }

                    var childEntity = connectionRepository.GetOwnedEntity(parentToChildConnection.ChildEntityName, parentToChildConnection.ChildEntityID);
                    if (childEntity != null)
                    {
                        yield return new OwnedEntity(parentToChildConnection.ChildEntityName, childEntity);
                    }

                    yield return new OwnedEntity("Connection", parentToChildConnection);
                }
            }

            if (includeRoots)
            {
                var rootEntity = connectionRepository.GetOwnedEntity(rootEntityName, rootEntityId);
                yield return new OwnedEntity(rootEntityName, rootEntity);
            }
        }

        /// <summary>
        /// Each call descends one tag level. Recursion ends where the tag has no child tags in the
        /// tree or the entity has no connections under them.
        /// </summary>
        public IEnumerable<OwnedEntity> GetOwnedEntities(string parentTag, Connection parentConnection, IEnumerable<OwnershipNode> ownershipTree)
        {
            var childOfParents = ownershipTree.GetChildsOfParent(parentTag);
            foreach (var childOfParent in childOfParents)
            {
                var parentToChildConnections = connectionRepository.GetOwnedConnections(parentConnection.ChildEntityName, parentConnection.ChildEntityID, childOfParent);
                foreach (var parentToChildConnection in parentToChildConnections)
                {
                    var ownedEntities = GetOwnedEntities(childOfParent, parentToChildConnection, ownershipTree);
                    foreach (var ownedEntity in ownedEntities)
                    {
                        yield return ownedEntity;
                    }

                    var childEntity = connectionRepository.GetOwnedEntity(parentToChildConnection.ChildEntityName, parentToChildConnection.ChildEntityID);
                    if(childEntity != null)
                    {
                        yield return new OwnedEntity(parentToChildConnection.ChildEntityName, childEntity);
                    }

                    yield return new OwnedEntity("Connection", parentToChildConnection);
                }
            }
        }
    }

    /// <summary>
    /// Keeps the name the item was found under plus the wrapped entity's item id, read, update and
    /// delete ids and roles, and tags; connections are wrapped under the name Connection.
    /// </summary>
    public class OwnedEntity : EntityBase
    {
        public string EntityName { get; }

        public OwnedEntity(string entityName, EntityBase entity)
        {
            EntityName = entityName;
            ItemId = entity.ItemId;
            IdsAllowedToUpdate = entity.IdsAllowedToUpdate;
            RolesAllowedToUpdate = entity.RolesAllowedToUpdate;
            IdsAllowedToRead = entity.IdsAllowedToRead;
            RolesAllowedToRead = entity.RolesAllowedToRead;
            IdsAllowedToDelete = entity.IdsAllowedToDelete;
            RolesAllowedToDelete = entity.RolesAllowedToDelete;
            Tags = entity.Tags;
        }
    }
}
