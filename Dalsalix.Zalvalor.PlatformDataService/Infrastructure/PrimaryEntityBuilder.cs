/*
 * Turns JSON text into instances of an entity type that the injected cache resolves by name, then
 * stamps audit fields and the tenant on them. Inserts set both creation and update stamps. Updates
 * also keep the JSON's top-level key/value map as Changes, reject keys that are not properties of
 * the type, and strip the row-level security keys from that map. The single-object parse, a
 * filter-update variant without the name and ItemId checks, and a list parse follow this flow.
 * Each catches exceptions raised inside its parse and returns their messages in JsonParseResult.
 */
using Newtonsoft.Json;
using Dalsalix.Zalvalor.GraphQL.Entity;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    public class PrimaryEntityBuilder : IPrimaryEntityBuilder
    {
        private readonly IPrimaryEntityCache primaryEntityCache;

        /// <summary>
        /// Permission property names removed from every update's Changes; matching ignores case, so
        /// a key "rolesallowedtoread" is removed too.
        /// </summary>
        private static readonly string[] RowLevelSecurityProperties = new[]
        {
            nameof(EntityBase.RolesAllowedToRead),
            nameof(EntityBase.IdsAllowedToRead),
            nameof(EntityBase.RolesAllowedToUpdate),
            nameof(EntityBase.IdsAllowedToUpdate),
            nameof(EntityBase.RolesAllowedToDelete),
            nameof(EntityBase.IdsAllowedToDelete)
        };

        public PrimaryEntityBuilder(IPrimaryEntityCache primaryEntityCache)
        {
            this.primaryEntityCache = primaryEntityCache;
        }

        private static void RemoveRowLevelSecurityChanges(Dictionary<string, object> changes)
        {
            // Keys are copied to a list first because removing from a Dictionary while enumerating
            // its Keys would throw.
            var keys = changes.Keys.Where(k => RowLevelSecurityProperties.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList();
            foreach (var key in keys)
            {
                changes.Remove(key);
            }
        }

        /// <summary>
        /// Returns Success only after the name resolves, the JSON deserializes to the registered
        /// type with a non-empty ItemId, and, for updates, every top-level key is a property of
        /// that type. Example: if Title is a property, updating with
        /// {"ItemId":"a1","Title":"x","RolesAllowedToRead":[]} passes the key check, and Changes
        /// ends holding only ItemId and Title.
        /// </summary>
        public JsonParseResult ParseJsonToPrimaryEntity(string entityName, string jsonString, string user, string tenantId, bool forInsert = false)
        {
            var result = new JsonParseResult();

            if (string.IsNullOrEmpty(entityName))
            {
                result.ErrorMessages.Add("Primary entity name require");
                return result;
            }

            // The cache lowercases the name, so "Order" and "order" find the same definition.
            var entityDefination = primaryEntityCache.GetPrimaryEntityDefination(entityName);
            if (entityDefination == null)
            {
                result.ErrorMessages.Add("Primary entity does not exist");
                return result;
            }

            // Looks the type up by the definition's own name, which the cache stored from the type
            // name.
            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(entityDefination.PrimaryEntityName);
            try
            {
                // Json.NET's default settings ignore JSON keys the type lacks; only the update
                // path checks for such keys below.
                var primaryEntity = JsonConvert.DeserializeObject(
                    jsonString,
                    primaryEntityType);

                // entity is null if the JSON is the literal null; reading ItemId then throws, and
                // the catch below reports that exception's message.
                var entity = primaryEntity as EntityBase;

                if (string.IsNullOrEmpty(entity.ItemId))
                {
                    result.ErrorMessages.Add("Entity has no item id");
                    return result;
                }

                // One UtcNow reading makes CreateDate and LastUpdateDate equal; user and tenant
                // come from the caller and replace whatever the JSON held.
                if (forInsert)
                {
                    var currentUTCTimeForInsert = DateTime.UtcNow;
                    entity.CreateDate = currentUTCTimeForInsert;
                    entity.LastUpdateDate = currentUTCTimeForInsert;
                    entity.CreatedBy = user;
                    entity.LastUpdatedBy = user;
                    entity.TenantId = tenantId;
                }
                else
                {
                    // A second parse of the same text as a plain map, holding only the top-level
                    // keys the caller sent; nested objects stay as Json.NET values, not entity
                    // types.
                    result.Changes = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);

                    // These lazy queries only build the error message. Key comparison here is
                    // case-sensitive, so "itemid" counts as unknown even though deserialization
                    // matched it to ItemId.
                    var unknownProperties = result.Changes.Keys.Except(entityDefination.DataItems.Select(di => { return di.DataItemName; }));
                    var expectedProperties = entityDefination.DataItems.Select(di => { return di.DataItemName; }).Except(result.Changes.Keys);

                    // Example: for a type with ItemId, Title and Price, sending ItemId and Colour
                    // gives Found = ["Colour"] and Expected = ["Title","Price"].
                    if (result.Changes.Keys.Except(entityDefination.DataItems.Select(di => { return di.DataItemName; })).Any())
                    {
                        var message = "Found = " + JsonConvert.SerializeObject(unknownProperties.ToList())
                            + ",Expected any of these properties = " +
                            JsonConvert.SerializeObject(expectedProperties.ToList());
                        result.ErrorMessages.Add("Supplied josn string contains one or more properties which is not defined by the primary entity." + message);
                        return result;
                    }

                    // Runs after the unknown-key check, so a payload of only permission keys
                    // passes and ends with an empty map; the typed object still carries whatever
                    // permission values were deserialized.
                    RemoveRowLevelSecurityChanges(result.Changes);

                    // Updates set no creation fields; CreateDate and CreatedBy keep whatever the
                    // JSON supplied.
                    entity.LastUpdateDate = DateTime.UtcNow;
                    entity.LastUpdatedBy = user;
                    entity.TenantId = tenantId;
                }

                // PrimaryEntity and BaseEntity are the same object seen through two types.
                result.PrimaryEntity = primaryEntity;
                result.PrimaryEntityType = primaryEntityType;
                result.Success = true;
                result.BaseEntity = entity;
            }
            catch (Exception ex)
            {
                result.ErrorMessages.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Follows the update path above but has no entity-name check and no ItemId check, so a
        /// payload without ItemId can succeed. A null entityName reaches the cache outside the try,
        /// where lowercasing it throws to the caller.
        /// </summary>
        public JsonParseResult ParseJsonToPrimaryEntityForFilterUpdate(string entityName, string jsonString, string user, string tenantId)
        {
            var result = new JsonParseResult();

            var entityDefination = primaryEntityCache.GetPrimaryEntityDefination(entityName);
            if (entityDefination == null)
            {
                result.ErrorMessages.Add("Primary entity does not exist");
                return result;
            }

            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(entityDefination.PrimaryEntityName);
            try
            {
                var primaryEntity = JsonConvert.DeserializeObject(
                    jsonString,
                    primaryEntityType);

                var entity = primaryEntity as EntityBase;

                result.Changes = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonString);

                var unknownProperties = result.Changes.Keys.Except(entityDefination.DataItems.Select(di => { return di.DataItemName; }));
                var expectedProperties = entityDefination.DataItems.Select(di => { return di.DataItemName; }).Except(result.Changes.Keys);

                if (result.Changes.Keys.Except(entityDefination.DataItems.Select(di => { return di.DataItemName; })).Any())
                {
                    var message = "Found = " + JsonConvert.SerializeObject(unknownProperties.ToList())
                        + ",Expected any of these properties = " +
                        JsonConvert.SerializeObject(expectedProperties.ToList());
                    result.ErrorMessages.Add("Supplied josn string contains one or more properties which is not defined by the primary entity." + message);
                    return result;
                }

                RemoveRowLevelSecurityChanges(result.Changes);

                entity.LastUpdateDate = DateTime.UtcNow;
                entity.LastUpdatedBy = user;
                entity.TenantId = tenantId;

                result.PrimaryEntity = primaryEntity;
                result.PrimaryEntityType = primaryEntityType;
                result.Success = true;
                result.BaseEntity = entity;
            }
            catch (Exception ex)
            {
                result.ErrorMessages.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Parses a JSON array into one result per element, numbering elements from 1 in messages.
        /// An element without ItemId gets a failed result and parsing goes on. An update element
        /// with an unknown key adds its failed result and returns at once, so later elements get no
        /// result.
        /// </summary>
        public List<JsonParseResult> ParseJsonToPrimaryEntityList(string entityName, string jsonString, string user, string tenantId, bool forInsert = false)
        {
            var resultList = new List<JsonParseResult>();

            if (string.IsNullOrEmpty(entityName))
            {
                // Setup failures return a list with exactly one failed result.
                resultList.Add(new JsonParseResult());
                resultList[0].ErrorMessages.Add("Primary entity name require");
                return resultList;
            }

            var entityDefination = primaryEntityCache.GetPrimaryEntityDefination(entityName);
            if (entityDefination == null)
            {
                resultList.Add(new JsonParseResult());
                resultList[0].ErrorMessages.Add("Primary entity does not exist");
                return resultList;
            }

            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(entityDefination.PrimaryEntityName);
            try
            {
                // Builds List<T> for the runtime type so Json.NET creates typed elements; a JSON
                // object instead of an array throws and is caught below.
                var listType = typeof(List<>).MakeGenericType(new[] { primaryEntityType });
                var list = JsonConvert.DeserializeObject(jsonString, listType);
                // For updates the text is parsed again as maps; both lists come from the same
                // array, so index count - 1 pairs each element with its own map, e.g. the third
                // element with changesList[2].
                var changesList = forInsert ? null : JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jsonString);

                var count = 0;
                foreach(var item in (System.Collections.IEnumerable)list)
                {
                    count += 1;
                    var result = new JsonParseResult();

                    var entity = item as EntityBase;

                    if (string.IsNullOrEmpty(entity.ItemId))
                    {
                        result.ErrorMessages.Add(string.Format("Entity {0} has no item id", count));
                        result.Success = false;
                    }
                    else
                    {
                        if (forInsert)
                        {
                            // Each stamp here reads UtcNow separately, so CreateDate and
                            // LastUpdateDate can differ slightly.
                            entity.CreateDate = DateTime.UtcNow;
                            entity.LastUpdateDate = DateTime.UtcNow;
                            entity.CreatedBy = user;
                            entity.LastUpdatedBy = user;
                            entity.TenantId = tenantId;
                        }
                        else
                        {
                            result.Changes = changesList[count - 1];

                            if (result.Changes.Keys.Except(entityDefination.DataItems.Select(di => { return di.DataItemName; })).Any())
                            {
                                result.ErrorMessages.Add(string.Format("Entity {0} contains one or more properties which is not defined by the primary entity", count));
                                resultList.Add(result);
                                return resultList;
                            }

                            RemoveRowLevelSecurityChanges(result.Changes);

                            entity.LastUpdateDate = DateTime.UtcNow;
                            entity.LastUpdatedBy = user;
                            entity.TenantId = tenantId;
                        }

                        // PrimaryEntity here is the EntityBase reference, the same object as the
                        // typed list element.
                        result.PrimaryEntity = entity;
                        result.PrimaryEntityType = primaryEntityType;
                        result.Success = true;
                        result.BaseEntity = entity;
                    }

                    resultList.Add(result);
                }
                
                return resultList;
            }
            catch(Exception ex)
            {
                // An exception adds one failed result, after those already parsed, that carries
                // the message.
                resultList.Add(new JsonParseResult());
                resultList[resultList.Count - 1].ErrorMessages.Add(ex.Message);
            }

            return resultList;
        }
    }
}
