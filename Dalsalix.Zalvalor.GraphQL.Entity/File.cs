namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// A stored file's record; records reach it through a connection to a File child.
    /// </summary>
    public class File : EntityBase
    {
    }

    /// <summary>
    /// The permission lists a record had before they were changed ("For…"), kept under the
    /// archive's own permissions.
    /// </summary>
    public class EntitySecurityPermissionsArchive : EntityBase
    {
        public string ForEntityName { get; set; }
        public string ForItemId { get; set; }
        public string ReferenceId { get; set; }
        public string[] ForIdsAllowedToRead { get; set; }
        public string[] ForIdsAllowedToWrite { get; set; }
        public string[] ForIdsAllowedToUpdate { get; set; }
        public string[] ForIdsAllowedToDelete { get; set; }
        public string[] ForRolesAllowedToRead { get; set; }
        public string[] ForRolesAllowedToWrite { get; set; }
        public string[] ForRolesAllowedToUpdate { get; set; }
        public string[] ForRolesAllowedToDelete { get; set; }
    }
}
