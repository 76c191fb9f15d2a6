/*
 * Builds change-log records for one insert, update or delete. The three public factories differ
 * only in the change-type code they pass to Create. Create fills a new record with a fresh id, the
 * caller's tenant, user and language, and the command and changed record serialized to JSON by
 * Json.NET. Read permission is copied from a separate access-control record, and the write, update
 * and delete lists are left unset. Create only builds the object; it does not store it.
 */
using System;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// One change of one record: the command that made it and the record's data as JSON, readable
    /// by whoever may read the record it describes.
    /// </summary>
    public class ChangeLogs : EntityBase
    {
        /// <summary>
        /// ChangeType holds the number, not the name, so these values must stay fixed for logs
        /// already written.
        /// </summary>
        public const int InsertedChange = 0;
        public const int UpdatedChange = 1;
        public const int DeletedChange = 2;

        public string EntityName { get; set; }
        public string EntityId { get; set; }
        public int ChangeType { get; set; }
        public string Data { get; set; }
        public string Command { get; set; }
        public string DetailedVersion { get; set; }

        public static ChangeLogs Inserted(string tenantId, string entityName, string itemId, object command, object primaryEntity, string userId, string language, EntityBase accessControlEntity, string detailedVersion)
        {
            return Create(InsertedChange, tenantId, entityName, itemId, command, primaryEntity, userId, language, accessControlEntity, detailedVersion);
        }

        public static ChangeLogs Updated(string tenantId, string entityName, string itemId, object command, object primaryEntity, string userId, string language, EntityBase accessControlEntity, string detailedVersion)
        {
            return Create(UpdatedChange, tenantId, entityName, itemId, command, primaryEntity, userId, language, accessControlEntity, detailedVersion);
        }

        public static ChangeLogs Deleted(string tenantId, string entityName, string itemId, object command, object primaryEntity, string userId, string language, EntityBase accessControlEntity, string detailedVersion)
        {
            return Create(DeletedChange, tenantId, entityName, itemId, command, primaryEntity, userId, language, accessControlEntity, detailedVersion);
        }

        private static ChangeLogs Create(int changeType, string tenantId, string entityName, string itemId, object command, object primaryEntity, string userId, string language, EntityBase accessControlEntity, string detailedVersion)
        {
            // One timestamp is taken, so CreateDate and LastUpdateDate are equal on a new log.
            // ItemId is the log's own new id, while EntityId keeps the changed record's id. A null
            // access-control record, or a null list on it, yields an empty array rather than null.
            // A null entity or command serializes to the text null.
            var now = DateTime.UtcNow;
            return new ChangeLogs
            {
                ItemId = Guid.NewGuid().ToString(),
                TenantId = tenantId,
                EntityName = entityName,
                EntityId = itemId,
                ChangeType = changeType,
                Data = JsonConvert.SerializeObject(primaryEntity),
                Command = JsonConvert.SerializeObject(command),
                DetailedVersion = detailedVersion,
                CreateDate = now,
                CreatedBy = userId,
                LastUpdateDate = now,
                LastUpdatedBy = userId,
                Language = language,
                IdsAllowedToRead = accessControlEntity?.IdsAllowedToRead ?? new string[0],
                RolesAllowedToRead = accessControlEntity?.RolesAllowedToRead ?? new string[0]
            };
        }
    }
}
