/*
 * Builds MongoDB filters that match one document by its _id, ANDed with
 * FilterBuilder.IsMarkedToDeleteFilter; the object overload reads the id from the object's ItemId
 * property by reflection.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public static class DataHelpers
    {
        public static FilterDefinition<BsonDocument> CreateDocumentIDFilter(string entityId)
        {
            return Builders<BsonDocument>.Filter.Eq("_id", entityId) &
                   FilterBuilder.IsMarkedToDeleteFilter;
        }

        public static FilterDefinition<BsonDocument> CreateDocumentIDFilter(object entityObject)
        {
            return Builders<BsonDocument>.Filter.Eq("_id", GetObjectID(entityObject)) & FilterBuilder.IsMarkedToDeleteFilter;
        }


        private static string GetObjectID(object @object)
        {
            // An object with no ItemId property makes GetProperty return null, so this call
            // throws; a non-string ItemId fails the cast.
            return (string)@object.GetType().GetProperty("ItemId").GetValue(@object);
        }
            

    }
}
