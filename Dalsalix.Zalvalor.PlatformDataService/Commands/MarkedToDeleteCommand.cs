/*
 * Selects items to mark for deletion, either by a filter query or by an entity name plus item ids,
 * and can check that one of these is given.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Commands
{
    public class MarkedToDeleteCommand
    {
        public string EntityName { get; set; }

        public string FilterQuery { get; set; }

        public IEnumerable<string> ItemIds { get; set; }

        /// <summary>
        /// Returns an error message, or an empty string when valid. A non-blank FilterQuery passes
        /// whatever the other fields hold. Otherwise EntityName must be non-blank, and then ItemIds
        /// must be non-null and non-empty. A command with neither reports the entity name first.
        /// </summary>
        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(this.FilterQuery))
            {
                if (string.IsNullOrWhiteSpace(this.EntityName))
                {
                    return "EntityName is require when FilterQuery is not specified";
                }

                if (this.ItemIds == null || !this.ItemIds.Any())
                {
                    return "One or more item ids are require when FilterQuery is not specified";
                }
            }

            return string.Empty;
        }
    }
}
