/*
 * Resolves the storage URL of a file attached to an item for the current user and returns it
 * inside an anonymous object with url, errorMessage and errorCode. The caller's id and roles go to
 * the repository lookup, an empty address ends the call with errorCode 1, and otherwise the
 * storage service turns the address into file info whose URL is returned, rewritten to HTTPS when
 * the query asks for it.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    /// <summary>
    /// Resolves the address of a file attached to an item, checked against the caller's id and
    /// roles.
    /// </summary>
    public class GetResourceQueryHandler : IQueryHandler<GetResourceQuery, object>
    {
        private readonly IQueryRepository queryRepository;
        private readonly IStorageService storageService;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetResourceQueryHandler(IStorageService storageService, IQueryRepository queryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.storageService = storageService;
            this.queryRepository = queryRepository;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<object> HandleAsync(GetResourceQuery query)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();

            var fileUri = await this.queryRepository.GetFileResolvingConnectionAsync(query.EntityName, query.ItemId, query.Tag, securityContext.UserId, securityContext.Roles.ToArray());

            if (string.IsNullOrWhiteSpace(fileUri))
            {
                // Failures are returned as an object with errorCode 1 rather than thrown; success
                // uses errorCode 0.
                return new { url = string.Empty, errorMessage = "No file can be resolved with provided query parameters", errorCode = 1 };
            }

            var file = await this.storageService.GetFileInfoAsync(fileUri);

            // When Secure is false, the storage URL is returned exactly as given, whatever its
            // scheme.
            if (!query.Secure)
            {
                return new { url = file.Url, errorMessage = string.Empty, errorCode = 0 };
            }

            var uriBuilder = new UriBuilder(file.Url) { Scheme = Uri.UriSchemeHttps, Port = -1 };

            return new { url = uriBuilder.ToString(), errorMessage = string.Empty, errorCode = 0 };
        }

        public object Handle(GetResourceQuery query)
        {
            // Callers must use HandleAsync; this path always throws.
            throw new NotSupportedException();
        }
    }
}
