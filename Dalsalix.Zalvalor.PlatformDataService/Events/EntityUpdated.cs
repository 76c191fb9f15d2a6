/*
 * Holds an entity's id, name and a map of updated values, and renders that map as text with one
 * "key : value" line per entry.
 */
using System;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.PlatformDataService.Events
{
    public class EntityUpdated
    {
        public string SourceEntityId { get; set;}

        public string SourceEntityName { get; set;}

        public Dictionary<string, object> AfterUpdate {get; set;}

        public string PrintUpdates()
        {
            // A null map and an empty map both return the same fixed message.
            if (AfterUpdate == null || AfterUpdate.Count.Equals(0))
            {
                return $"No update from pds update command handler";
            }

            var updates = new System.Text.StringBuilder();
            foreach (var item in AfterUpdate)
            {
                // A null value prints as nothing after the colon, and each entry ends with a line
                // break.
                updates.AppendLine($"{item.Key} : {item.Value}");
            }

            return updates.ToString();
        }

    }
}
