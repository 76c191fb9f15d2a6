// Stand-in for the platform's sign-in: the caller's identity comes from request headers
// (X-User-Id, X-User-Name, X-Tenant-Id, X-User-Roles as a comma list, X-Language), and a queued
// event is handled under the security context of the one who sent it.
using System;
using System.Linq;
using System.Threading;
using Dalsalix.Zalvalor.Infrastructure;
using Microsoft.AspNetCore.Http;

namespace Dalsalix.Zalvalor.PlatformDataService.Stubs
{
    public class HeaderSecurityContextProvider : ISecurityContextProvider
    {
        private static readonly AsyncLocal<SecurityContext> listenerContext = new AsyncLocal<SecurityContext>();
        private readonly IHttpContextAccessor httpContextAccessor;

        public HeaderSecurityContextProvider(IHttpContextAccessor httpContextAccessor)
        {
            this.httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Runs a queue listener's work under the sender's context.
        /// </summary>
        public static void RunAs(SecurityContext context, Action listen)
        {
            var previous = listenerContext.Value;
            listenerContext.Value = context;
            try
            {
                listen();
            }
            finally
            {
                listenerContext.Value = previous;
            }
        }

        public SecurityContext GetSecurityContext()
        {
            if (listenerContext.Value != null)
            {
                return listenerContext.Value;
            }

            var headers = this.httpContextAccessor.HttpContext?.Request.Headers;
            if (headers == null)
            {
                return SecurityContext.CreateEmpty();
            }

            return new SecurityContext
            {
                UserId = headers["X-User-Id"].FirstOrDefault(),
                UserName = headers["X-User-Name"].FirstOrDefault(),
                TenantId = headers["X-Tenant-Id"].FirstOrDefault(),
                Language = headers["X-Language"].FirstOrDefault() ?? "EN",
                Roles = (headers["X-User-Roles"].FirstOrDefault() ?? string.Empty)
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            };
        }
    }
}
