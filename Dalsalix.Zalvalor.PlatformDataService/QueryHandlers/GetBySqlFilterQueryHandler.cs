/*
 * Runs a SQL-like select text against either a denormalized view or a primary entity collection
 * and returns the repository's result as a StringResult. HandleAsync parses the text with the
 * caller's security context. It then rejects unknown entities, empty projections and fields
 * outside the caller's row-level readable set, and caps the page size. Finally it picks the
 * repository call by whether a denormalized view config exists for the parsed entity name.
 * Failures return early as key/message results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GetBySqlFilterQueryHandler : IQueryHandler<GetBySqlFilterQuery, StringResult>
    {
        #region Constructor

        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public GetBySqlFilterQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache,
            ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        #endregion Constructor

        #region Query Handler

        public async Task<StringResult> HandleAsync(GetBySqlFilterQuery query)
        {
            // Rewrites each "/(" to "~" and each "/)" to "^" before parsing, e.g. "a/(b/)" becomes
            // "a~b^". The change is written back to query.Text.
            query.Text = query.Text.Replace("/(", "~").Replace("/)", "^");
            var securityContext = securityContextProvider.GetSecurityContext();

            var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.Text, this.primaryEntityCache, securityContext);

            if (parsedSqlQuery.ParseErrors.Any())
            {
                return new StringResult("Sql Query", parsedSqlQuery.ParseErrors.First());
            }

            // Registration is checked on the entity name taken from the parsed text, so parsing
            // has to succeed first.
            if (!this.queryRepository.IsEntityRegistered(parsedSqlQuery.EntityName))
            {
                return new StringResult("EntityName", "Invalid entity name specified");
            }

            // An empty projection is allowed only for count-only queries or when
            // FromGetFilteredComplex is set.
            if (parsedSqlQuery.Fields.Length == 0 && !parsedSqlQuery.OnlyCount && !query.FromGetFilteredComplex)
            {
                return new StringResult("Sql Query", "\"<*>\" in the GetBySQLFilter is no longer supported. Please specify the projection fields. Eg: Select<Genre,InstrumentType>from<BusinessFile>where<SharingOption=__eql(Marketplace)> instead of Select <*>from<BusinessFile>where<SharingOption=__eql(Marketplace)>");
            }

            var userReadableData = await rowLevelSecurityHandler.GetUserReadableFieldsAsync(parsedSqlQuery.EntityName);

            if (!userReadableData.Any())
            {
                return new StringResult("RLS settings error", $"There is no row-level security configuration for entity {parsedSqlQuery.EntityName} in UserReadableDatas collection");
            }

            var invalidFields = GetInvalidFields(parsedSqlQuery.Fields, userReadableData);
            if (invalidFields.Any())
            {
                return new StringResult("Invalid query fields", $"Fields [{string.Join(", ", invalidFields)}] in the select list are invalid");
            }

            // Caps the page size at 100: 250 becomes 100 and 40 stays 40. Values at or below 100,
            // including zero or negatives, pass unchanged.
            parsedSqlQuery.PageLimit = parsedSqlQuery.PageLimit > 100 ? 100 : parsedSqlQuery.PageLimit;

            var denormalizedViewConfig =
                this.queryRepository.GetDenormalizedViewConfigByViewName(parsedSqlQuery.EntityName);

            // ExcludeCount and IsRoot are set only after every check has passed, right before the
            // parsed query is handed to the repository.
            parsedSqlQuery.ExcludeCount = query.ExcludeCount;
            parsedSqlQuery.IsRoot = true;

            // Without a view config, the entity must resolve to a primary entity type. With one,
            // the view config alone drives the query and no type lookup happens.
            if (denormalizedViewConfig == null)
            {
                var entityType = primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName);

                if (entityType == null)
                {
                    return new StringResult("Entity type not found",
                        $"No type found during assembly scanning for entity {parsedSqlQuery.EntityName}");
                }

                return new StringResult(this.queryRepository.GetResultsBySqlFilter(entityType, parsedSqlQuery));
            }
            return new StringResult(this.queryRepository.GetDenormalizedViewResultsBySqlFilter(denormalizedViewConfig, parsedSqlQuery));
        }

        /// <summary>
        /// Yields, in order, each field with no exact, case-sensitive match among the readable
        /// fields. A duplicate is yielded once per occurrence.
        /// </summary>
        private IEnumerable<string> GetInvalidFields(string[] fields, string[] userReadableData)
        {
            foreach (string field in fields)
            {
                if (!userReadableData.Any(urd => urd.Equals(field)))
                {
                    yield return field;
                }
            }
        }

        /// <summary>
        /// Only HandleAsync is supported, and this throws.
        /// </summary>
        public StringResult Handle(GetBySqlFilterQuery sqlQuery)
        {
            throw new NotSupportedException();
        }

        #endregion Query Handler
    }
}
