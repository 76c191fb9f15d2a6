using System;

namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    public enum PlatformActivityTypes
    {
        Insert,
        EntityUpdated,
        Deleted
    }

    /// <summary>
    /// A record change published to the platform, with the payload before and after it.
    /// </summary>
    public class PlatformActivity
    {
        public string Id { get; set; }
        public string EntityName { get; set; }
        public PlatformActivityTypes Type { get; set; }
        public string PreviousPlayload { get; set; }
        public string LatestPlayload { get; set; }
        public DateTime PublishTime { get; set; }
        public string ServiceName { get; set; }
    }
}
