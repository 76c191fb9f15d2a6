/*
 * Targets one item by entity name and ItemId, with arrays of user ids and roles for delete, read
 * and update, plus a reference id and an archive flag.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class ChangeSecurityPermissionCommand
    {
        public string EntityName { get; set; }

        public string ItemId { get; set; }
        
        public string[] IdsAllowedToDelete { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }

        public string[] RolesAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string ReferenceId { get; set; }
        public bool IsArchiveRequired { get; set; }
    }
}
