/*
 * Pairs a SQL query string with arrays of user ids and roles for delete, read and update
 * permissions; it has no entity name or item id.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class ChangeSecurityPermissionBySqlQueryCommand
    {
        public string SqlQuery { get; set; }
        
        public string[] IdsAllowedToDelete { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }

        public string[] RolesAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
    }
}
