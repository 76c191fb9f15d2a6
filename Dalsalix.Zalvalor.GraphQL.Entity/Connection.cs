namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// A link from a parent record to a child record, each named by entity and id.
    /// </summary>
    public class ConnectionBase : EntityBase
    {
        public string ParentEntityID { get; set; }
        public string ParentEntityName { get; set; }
        public string ChildEntityID { get; set; }
        public string ChildEntityName { get; set; }
    }

    public class Connection : ConnectionBase
    {
        public string[] EmbededInfo { get; set; }
    }
}
