/*
 * Has the same fields as ChangeSecurityPermissionCommand and can convert itself into that command,
 * so code written for the plain command can take this one as input.
 */
namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class ChangeSecurityPermissionWithRowLevelSecurityCommand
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

        /// <summary>
        /// Copies each property by hand. The arrays are assigned by reference, not cloned, so later
        /// changes to an array's elements show through both commands. A field added to both classes
        /// must also be added here, or the conversion drops it.
        /// </summary>
        public ChangeSecurityPermissionCommand ToChangeSecurityPermissionCommand()
        {
            return new ChangeSecurityPermissionCommand
            {
                EntityName = this.EntityName,
                IdsAllowedToDelete = this.IdsAllowedToDelete,
                IdsAllowedToRead = this.IdsAllowedToRead,
                IdsAllowedToUpdate = this.IdsAllowedToUpdate,
                ItemId = this.ItemId,
                RolesAllowedToDelete = this.RolesAllowedToDelete,
                RolesAllowedToRead = this.RolesAllowedToRead,
                RolesAllowedToUpdate = this.RolesAllowedToUpdate,
                ReferenceId = this.ReferenceId,
                IsArchiveRequired = this.IsArchiveRequired
            };
        }
    }
}
