/*
 * Derives the permission lists of a connection between two records from the records it joins.
 * Compute first turns any null permission array on the parent and on the child into an empty one,
 * and writes that back onto both entities. It then sets each of the connection's eight lists (ids
 * and roles, for read, write, update and delete) to the set union of the parent's list and the
 * child's list.
 */
using Dalsalix.Zalvalor.GraphQL.Entity;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.CommandHandlers
{
    public class ConnectionRowLevelSecurityComputer
    {
        /// <summary>
        /// Returns the same connection object it was given, now changed. Example: a parent
        /// IdsAllowedToRead of [a, b] and a child IdsAllowedToRead of [b, c] give the connection
        /// [a, b, c]. Union drops duplicates and keeps the parent's entries first.
        /// </summary>
        public static Connection Compute(Connection connection, EntityBase parentEntity, EntityBase childEntity)
        {
            // Nulls are replaced before the unions below because Enumerable.Union throws on a null
            // source. The replacement stays on both entities after the call returns.
            childEntity.IdsAllowedToDelete = FixIfNullOrEmpty(childEntity.IdsAllowedToDelete);
            childEntity.IdsAllowedToRead = FixIfNullOrEmpty(childEntity.IdsAllowedToRead);
            childEntity.IdsAllowedToUpdate = FixIfNullOrEmpty(childEntity.IdsAllowedToUpdate);
            childEntity.IdsAllowedToWrite = FixIfNullOrEmpty(childEntity.IdsAllowedToWrite);
            childEntity.RolesAllowedToDelete = FixIfNullOrEmpty(childEntity.RolesAllowedToDelete);
            childEntity.RolesAllowedToRead = FixIfNullOrEmpty(childEntity.RolesAllowedToRead);
            childEntity.RolesAllowedToUpdate = FixIfNullOrEmpty(childEntity.RolesAllowedToUpdate);
            childEntity.RolesAllowedToWrite = FixIfNullOrEmpty(childEntity.RolesAllowedToWrite);

            parentEntity.IdsAllowedToDelete = FixIfNullOrEmpty(parentEntity.IdsAllowedToDelete);
            parentEntity.IdsAllowedToRead = FixIfNullOrEmpty(parentEntity.IdsAllowedToRead);
            parentEntity.IdsAllowedToUpdate = FixIfNullOrEmpty(parentEntity.IdsAllowedToUpdate);
            parentEntity.IdsAllowedToWrite = FixIfNullOrEmpty(parentEntity.IdsAllowedToWrite);
            parentEntity.RolesAllowedToDelete = FixIfNullOrEmpty(parentEntity.RolesAllowedToDelete);
            parentEntity.RolesAllowedToRead = FixIfNullOrEmpty(parentEntity.RolesAllowedToRead);
            parentEntity.RolesAllowedToUpdate = FixIfNullOrEmpty(parentEntity.RolesAllowedToUpdate);
            parentEntity.RolesAllowedToWrite = FixIfNullOrEmpty(parentEntity.RolesAllowedToWrite);

            connection.IdsAllowedToDelete = parentEntity.IdsAllowedToDelete.Union(childEntity.IdsAllowedToDelete).ToArray();
            connection.IdsAllowedToRead = parentEntity.IdsAllowedToRead.Union(childEntity.IdsAllowedToRead).ToArray();
            connection.IdsAllowedToUpdate = parentEntity.IdsAllowedToUpdate.Union(childEntity.IdsAllowedToUpdate).ToArray();
            connection.IdsAllowedToWrite = parentEntity.IdsAllowedToWrite.Union(childEntity.IdsAllowedToWrite).ToArray();
            connection.RolesAllowedToDelete = parentEntity.RolesAllowedToDelete.Union(childEntity.RolesAllowedToDelete).ToArray();
            connection.RolesAllowedToRead = parentEntity.RolesAllowedToRead.Union(childEntity.RolesAllowedToRead).ToArray();
            connection.RolesAllowedToUpdate = parentEntity.RolesAllowedToUpdate.Union(childEntity.RolesAllowedToUpdate).ToArray();
            connection.RolesAllowedToWrite = parentEntity.RolesAllowedToWrite.Union(childEntity.RolesAllowedToWrite).ToArray();
            return connection;
        }

        /// <summary>
        /// Only null is replaced. A non-null array, whether empty or not, comes back as the same
        /// instance.
        /// </summary>
        private static string[] FixIfNullOrEmpty(string[] rolesOrIds)
        {
            return rolesOrIds ?? new string[]{ };
        }
    }
}
