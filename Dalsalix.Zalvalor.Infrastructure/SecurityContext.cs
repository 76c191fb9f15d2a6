using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Infrastructure
{
    /// <summary>
    /// Who is calling: user, tenant, language and roles.
    /// </summary>
    public class SecurityContext
    {
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string TenantId { get; set; }
        public string Language { get; set; }
        public IEnumerable<string> Roles { get; set; } = new string[0];

        public static SecurityContext CreateEmpty()
        {
            return new SecurityContext();
        }
    }

    public interface ISecurityContextProvider
    {
        SecurityContext GetSecurityContext();
    }

    public interface IAppSettings
    {
        string ServiceName { get; }
        string TenantRegistrationDatabaseConnectionString { get; }
        string ZalvalorDataChangeOvserverQueueName { get; }
    }

    public interface IServiceClient
    {
        /// <summary>
        /// Hands the message to the listener of the queue, under the sender's security context.
        /// </summary>
        void SendToQueue<T>(string queueName, object message, SecurityContext context);
    }
}
