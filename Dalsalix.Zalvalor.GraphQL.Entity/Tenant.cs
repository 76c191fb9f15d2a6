namespace Dalsalix.Zalvalor.GraphQL.Entity
{
    /// <summary>
    /// A registered tenant; its records live in the database named after its ItemId.
    /// </summary>
    public class Tenant : EntityBase
    {
        public string TenantName { get; set; }
        public string TenantDatabaseConnectionString { get; set; }
        public bool ActivityPublishingEnabled { get; set; }
    }

    public class Site : EntityBase
    {
        public string HostName { get; set; }
    }
}
