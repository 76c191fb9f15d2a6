/*
 * Holds the fields shared by the modifier commands: an entity query, two root-related flags, and
 * an ownership tree made of parent/child tag edges.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class DataModifierCommandBase
    {
        public bool IncludeRoots { get; set; }
        public string EntityQuery { get; set; }
        public bool ChangeTheRoots { get; set; }
        public IEnumerable<OwnershipNode> OwnershipTree { get; set; }
    }
}
