/*
 * Describes an ownership change: six dictionaries of ids and roles, one for each of delete, read
 * and update, plus the inherited entity query, root flags and ownership tree. The tree is a flat
 * list of parent and child tag edges. A node whose child tag equals its parent tag, ignoring case,
 * marks a root. The extension methods read that list to find the roots and then each parent's
 * direct children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class ChangeOwnershipCommand : DataModifierCommandBase
    {
        public Dictionary<string, string> IdsAllowedToDelete { get; set; }
        public Dictionary<string, string> IdsAllowedToRead { get; set; }
        public Dictionary<string, string> IdsAllowedToUpdate { get; set; }

        public Dictionary<string, string> RolesAllowedToDelete { get; set; }
        public Dictionary<string, string> RolesAllowedToRead { get; set; }
        public Dictionary<string, string> RolesAllowedToUpdate { get; set; }
    }

    public class OwnershipNode
    {
        public string ParentTag { get; set; }
        public string ChildTag { get; set; }
    }

    public static class OwnershipTreeExtensions
    {
        /// <summary>
        /// Yields the ParentTag of every self-referencing node; for example, ("Org", "org") yields
        /// "Org". Duplicates are kept, and the order follows the input.
        /// </summary>
        public static IEnumerable<string> GetRootParents(this IEnumerable<OwnershipNode> ownershipNodes)
        {
            return ownershipNodes.Where(ownershipNode => ownershipNode.ChildTag.Equals(ownershipNode.ParentTag,
                StringComparison.InvariantCultureIgnoreCase)).Select(ownershipNode => ownershipNode.ParentTag);
        }
        
        /// <summary>
        /// Matches the parent with a case-sensitive ordinal Equals but drops self-references
        /// ignoring case. So ("Org", "org") is skipped, and parent "org" would not match ParentTag
        /// "Org". Only direct children are returned, with duplicates kept.
        /// </summary>
        public static IEnumerable<string> GetChildsOfParent(this IEnumerable<OwnershipNode> ownershipNodes, string parent)
        {
            return ownershipNodes.Where(ownershipNode => ownershipNode.ParentTag.Equals(parent) && 
            !ownershipNode.ChildTag.Equals(ownershipNode.ParentTag,
                                                                                StringComparison.InvariantCultureIgnoreCase)).Select(ownershipNode => ownershipNode.ChildTag);
        }
    }
}
