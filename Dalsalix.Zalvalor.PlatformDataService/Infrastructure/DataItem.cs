/*
 * Defines a MongoDB-mapped data item (name, data type, include flag) on top of EntityBase. Create
 * fills those fields plus the ItemId and TenantId inherited from EntityBase.
 */
using MongoDB.Bson.Serialization.Attributes;
using Dalsalix.Zalvalor.GraphQL.Entity;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// Stored fields with no matching property are skipped when reading, instead of causing an
    /// error.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class DataItem : EntityBase
    {
        public string DataItemName { get; set; }
        public string DataType { get; set; }
        public bool Include { get; set; }

        public static DataItem Create(string itemId, string dataItemName, string dataType, bool include,
            string tenantId)
        {
            var dataItem = new DataItem
            {
                DataItemName = dataItemName,
                DataType = dataType,
                Include = include,
                ItemId = itemId,
                TenantId = tenantId
            };

            return dataItem;
        }
    }
}
