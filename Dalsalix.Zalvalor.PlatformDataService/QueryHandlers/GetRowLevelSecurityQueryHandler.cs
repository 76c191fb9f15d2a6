/*
 * Looks up the row-level security settings of one item of an entity by passing its entity name and
 * item id straight to the repository, with no checks of its own. Only the synchronous Handle
 * works.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetRowLevelSecurityQueryHandler : IQueryHandler<GetRowLevelSecurityQuery, GetRowLevelSecurityQueryResult>
    {
        private readonly IQueryRepository queryRepository;

        public GetRowLevelSecurityQueryHandler(IQueryRepository queryRepository)
        {
            this.queryRepository = queryRepository;
        }

        public GetRowLevelSecurityQueryResult Handle(GetRowLevelSecurityQuery query)
        {
            return this.queryRepository.GetRowLevelSecurity(query.EntityName, query.ItemId);
        }

        public Task<GetRowLevelSecurityQueryResult> HandleAsync(GetRowLevelSecurityQuery query)
        {
            throw new System.NotSupportedException();
        }
    }
}
