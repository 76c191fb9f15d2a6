using System;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// A settings entry stands for itself, but for "owner", which stands for the caller: its user
    /// id among ids, and no role among roles.
    /// </summary>
    public class RoleInterpretor : IRoleInterpretor
    {
        private const string Owner = "owner";
        private readonly ISecurityContextProvider securityContextProvider;

        public RoleInterpretor(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        public string[] InterprateIds(string role)
        {
            return role.Equals(Owner, StringComparison.InvariantCultureIgnoreCase)
                ? new[] { this.securityContextProvider.GetSecurityContext().UserId }
                : new[] { role };
        }

        public string[] InterprateRoles(string role)
        {
            return role.Equals(Owner, StringComparison.InvariantCultureIgnoreCase) ? new string[0] : new[] { role };
        }
    }
}
