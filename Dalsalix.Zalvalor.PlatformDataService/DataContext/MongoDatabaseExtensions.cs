/*
 * Resolves collections by adding "s" to a name: the type name for typed access, the entity name
 * for raw BsonDocument access.
 */
using MongoDB.Bson;
using MongoDB.Driver;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    public static class MongoDatabaseExtensions
    {
        public static IMongoCollection<T> GetCollection<T>(this IMongoDatabase mongoDatabase)
        {
            // For example, T = BriefConnection resolves to "BriefConnections".
            return mongoDatabase.GetCollection<T>($"{typeof(T).Name}s");
        }

        public static IMongoCollection<BsonDocument> GetCollection(this IMongoDatabase mongoDatabase, string entityName)
        {
            return mongoDatabase.GetCollection<BsonDocument>($"{entityName}s");
        }
    }
}
