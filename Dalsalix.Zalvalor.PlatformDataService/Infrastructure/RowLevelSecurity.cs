/*
 * Maps a MongoDB document of permission lists, role and id arrays for update, write, read and
 * delete, with ItemId as the document id; extra stored fields are skipped on read.
 */
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    [BsonIgnoreExtraElements]
    public class RowLevelSecurity
    {
        [BsonId]
        public string ItemId { get; set; }

        public string[] IdsAllowedToUpdate { get; set; }

        public string[] RolesAllowedToUpdate { get; set; }

        public string[] IdsAllowedToWrite { get; set; }

        public string[] RolesAllowedToWrite { get; set; }

        public string[] IdsAllowedToRead { get; set; }

        public string[] RolesAllowedToRead { get; set; }

        public string[] IdsAllowedToDelete { get; set; }

        public string[] RolesAllowedToDelete { get; set; }
    }
}
