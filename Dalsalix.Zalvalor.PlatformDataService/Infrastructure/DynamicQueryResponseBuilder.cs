/*
 * Builds the JSON strings returned for dynamic queries. Every success response goes through
 * CreateDynamicJson, which wraps a JSON array text in an object holding StatusCode 0, an empty
 * ErrorMessages array, TotalRecordCount and Results. Count and average results become one-element
 * arrays with a record count of 1. Each CreateJsonResponse overload first turns a find cursor, an
 * aggregation pipeline or any object into array text. Errors use a separate shape that has
 * StatusCode 1 and only ErrorMessages.
 */
using System.Linq;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using JsonConvert = Newtonsoft.Json.JsonConvert;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public static class DynamicQueryResponseBuilder
    {
        public static string CreateDynamicJson(long totalRecordCount, string resultJson)
        {
            var jsonObject = new JObject
            {
                ["StatusCode"] = 0,
                ["ErrorMessages"] = JToken.FromObject(new string[] { }),
                ["TotalRecordCount"] = totalRecordCount,
                ["Results"] = JArray.Parse(resultJson)
            };

            return jsonObject.ToString();
        }

        public static string CreateCountResponse(long result)
        {
            // For a result of 42 this yields [{"Count":42}].
            var resultJson = $"[{{\"Count\":{result}}}]";
            return CreateDynamicJson(1, resultJson);
        }

        public static string CreateAverageResponse(decimal result)
        {
            // The decimal is formatted with the invariant culture, so the JSON number keeps its
            // decimal point whatever the current culture.
            var resultJson = $"[{{\"Average\":{result.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}]";
            return CreateDynamicJson(1, resultJson);
        }

        public static string CreateErrorResponse(string errorMessage)
        {
            // The error shape has no TotalRecordCount or Results keys, unlike the success
            // envelope.
            return JsonConvert.SerializeObject(new
            {
                StatusCode = 1,
                ErrorMessages = new[] { errorMessage }
            });
        }

        private static string RenderJsonResultArray(System.Collections.Generic.IEnumerable<BsonDocument> documents)
        {
            var jsonBuilder = new System.Text.StringBuilder();
            jsonBuilder.Append("[");

            foreach (var document in documents)
            {
                var baseDictionary = document.ToDictionary();
                // The dictionary indexer throws if a document has no _id field.
                var id = baseDictionary["_id"];

                // The _t discriminator and _id are dropped, and the id is added back under the key
                // ItemId.
                baseDictionary.Remove("_t");
                baseDictionary.Remove("_id");
                baseDictionary.Add("ItemId", id);

                var json = JsonConvert.SerializeObject(baseDictionary);

                jsonBuilder.Append(json);
                jsonBuilder.Append(",");
            }

            // Removes the trailing comma. With no documents the builder holds only "[" (length 1),
            // so nothing is removed and the result is "[]".
            if (jsonBuilder.Length >= 2)
                jsonBuilder.Remove(jsonBuilder.Length - 1, 1);
            jsonBuilder.Append("]");
            return jsonBuilder.ToString();
        }

        public static string CreateJsonResponse(long totalRecordCount, IFindFluent<BsonDocument, BsonDocument> result)
        {
            var resultJson = RenderJsonResultArray(result.ToEnumerable());
            return CreateDynamicJson(totalRecordCount, resultJson);
        }

        public static string CreateJsonResponse(long totalRecordCount, IAggregateFluent<BsonDocument> result)
        {
            // Blocks on the async list. Relaxed extended JSON writes ObjectIds and dates as
            // {"$oid": ...} and {"$date": ...} objects, which JArray.Parse reads.
            var resultJson = result.ToListAsync().Result.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.RelaxedExtendedJson });
            return CreateDynamicJson(totalRecordCount, resultJson);
        }

        /// <summary>
        /// The object must serialize to a JSON array, such as a list, or parsing in
        /// CreateDynamicJson fails.
        /// </summary>
        public static string CreateJsonResponse(long totalRecordCount, object result)
        {
            var resultJson = JsonConvert.SerializeObject(result);
            return CreateDynamicJson(totalRecordCount, resultJson);
        }
    }
}
