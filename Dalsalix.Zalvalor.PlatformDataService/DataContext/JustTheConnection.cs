/*
 * Maps a connection document that links one parent entity record to one child entity record, with
 * audit, language, tag and embedded-info fields; stored fields the class lacks are ignored on
 * read.
 */
using System;
using MongoDB.Bson.Serialization.Attributes;

namespace Dalsalix.Zalvalor.PlatformDataService.DataContext
{
    [BsonIgnoreExtraElements]
    public class JustTheConnection
    {
        /// <summary>
        /// ItemId is stored as the document's _id, which is the field the DataHelpers id filters
        /// match.
        /// </summary>
        [BsonId]
        public string ItemId { get; set; }

        public string ChildEntityID { get; set; }

        public string ChildEntityName { get; set; }

        public DateTime CreateDate { get; set; }

        public string CreatedBy { get; set; }

        public string[] EmbededInfo { get; set; }

        public string Language { get; set; }

        public DateTime LastUpdateDate { get; set; }

        public string LastUpdatedBy { get; set; }

        public string ParentEntityID { get; set; }

        public string ParentEntityName { get; set; }

        public string TenantId { get; set; }

        public string[] Tags { get; set; }
    }
}
