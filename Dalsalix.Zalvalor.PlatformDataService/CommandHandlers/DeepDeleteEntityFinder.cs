/*
 * Collects, depth first, every record and connection to remove when a record is deleted together
 * with what hangs below it. FindDeletableEntities follows each relation whose parent entity
 * matches and asks the repository for that relation's connections. It recurses into each child and
 * yields items so that descendants come before the connections that reach them, and the starting
 * record comes last. The visited set is passed down the recursion and shared by all levels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class DeepDeleteEntityFinder
    {
        private readonly ICommandRepository connectionRepository;

        public DeepDeleteEntityFinder(ICommandRepository connectionRepository)
        {
            this.connectionRepository = connectionRepository;
        }

        /// <summary>
        /// Runs lazily: no repository call happens until the result is enumerated.
        /// </summary>
        public IEnumerable<DeletableEntity> FindDeletableEntities(string parentEntityName, string parentId, IEnumerable<Relation> relations, HashSet<string> visited = null)
        {
            // Each record is walked once, so a cycle of relations ends and a record reached twice
            // is yielded once.
            visited = visited ?? new HashSet<string>();
            if (!visited.Add(parentEntityName + "/" + parentId))
            {
                yield break;
            }

            var parentRelations = relations.Where(r => r.ParentEntityName.Equals(parentEntityName));

            foreach (var parentRelation in parentRelations)
            {
                var parentConnections = connectionRepository
                    .GetConnections(parentRelation.ParentEntityName, parentId, parentRelation.ChildEntityName, parentRelation.TagName);

                foreach (var parentChildConnection in parentConnections)
                {
                    var nestedDeletableEntities = FindDeletableEntities(
                        parentChildConnection.ChildEntityName, parentChildConnection.ChildEntityID, relations, visited
                        );
                    foreach (var deletableEntity in nestedDeletableEntities)
                        yield return deletableEntity;
                    // The connection is yielded after its child's subtree. It is yielded even when
                    // the child was already visited and produced nothing.
                    yield return new DeletableEntity{ EntityName = nameof(Connection), ItemId = parentChildConnection.ItemId };
                }
            }

            // Connections of this record outside the walked relation tags are removed as well, but
            // their children are not followed.
            var parentConnectionByNonTags = 
                connectionRepository.GetParentConnectionsExceptTags(parentEntityName, parentId, parentRelations.Select(pr => pr.TagName));
            foreach (var parentConnectionByNonTag in parentConnectionByNonTags)
            {
                yield return new DeletableEntity { EntityName = nameof(Connection), ItemId = parentConnectionByNonTag.ItemId };
            }

            yield return new DeletableEntity { EntityName = parentEntityName, ItemId = parentId };
        }
    }
}
