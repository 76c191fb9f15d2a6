/*
 * Runs a SQL-like filter query for entities of type T and returns typed results with a total
 * count, or a result holding one error message. HandleAsync checks five conditions in a fixed
 * order: parse errors, an unregistered entity, an empty projection, no readable-field
 * configuration and unreadable selected fields. Any failing check returns its message before data
 * is read. GetInvalidFields performs the last of these checks.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    public class GenericGetBySqlFilterQueryHandler 
    {
        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRowLevelSecurityHandler rowLevelSecurityHandler;

        public GenericGetBySqlFilterQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache, 
            ISecurityContextProvider securityContextProvider, IRowLevelSecurityHandler rowLevelSecurityHandler)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
            this.rowLevelSecurityHandler = rowLevelSecurityHandler;
        }

        public async Task<GetBySqlFilterQueryResult<T>> HandleAsync<T>(GetBySqlFilterQuery query)
        {
            // Each "/(" becomes "~" and each "/)" becomes "^" before parsing; the new text is
            // stored back on query.Text, so the caller's object stays changed.
            query.Text = query.Text.Replace("/(", "~").Replace("/)", "^");
            SecurityContext securityContext = this.securityContextProvider.GetSecurityContext();
            ParsedSQLQuery parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.Text, this.primaryEntityCache, securityContext);


            // Only the first parse error is reported, even if the parser found several.
            if (parsedSqlQuery.ParseErrors.Any())
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[] { parsedSqlQuery.ParseErrors.First() }
                };

            if (!this.queryRepository.IsEntityRegistered(parsedSqlQuery.EntityName))
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[] { "Invalid entity name specified" }
                };

           

            if (parsedSqlQuery.Fields.Length.Equals(0) && !parsedSqlQuery.OnlyCount && !query.FromGetFilteredComplex)
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[]
                    {
                        "\"<*>\" in the GetBySQLFilter is no longer supported. Please specify the projection fields. Eg: Select<Genre,InstrumentType>from<BusinessFile>where<SharingOption=__eql(Marketplace)> instead of Select <*>from<BusinessFile>where<SharingOption=__eql(Marketplace)>"
                    }
                };

            // An empty readable-field list counts as missing configuration and rejects the query,
            // so no field is allowed by default.
            var userReadableData = await this.rowLevelSecurityHandler.GetUserReadableFieldsAsync(parsedSqlQuery.EntityName);

            if (!userReadableData.Any())
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[]
                    {
                        string.Format("There is no row-level security configuration for entity {0} in UserReadableDatas collection", parsedSqlQuery.EntityName)
                    }
                };

            // The lazy sequence is enumerated twice: once by Any and again by string.Join when the
            // message is built.
            var invalidFields = GetInvalidFields(parsedSqlQuery.Fields,  userReadableData);

            if (invalidFields.Any())
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[]
                    {
                        string.Format("Fields [{0}] in the select list are invalid", string.Join(", ", invalidFields))
                    }
                };

            // Caps page size at 100, so 500 becomes 100.
            parsedSqlQuery.PageLimit = parsedSqlQuery.PageLimit > 100 ? 100 : parsedSqlQuery.PageLimit;

            parsedSqlQuery.ExcludeCount = query.ExcludeCount;
            parsedSqlQuery.IsRoot = true;

            var errorMessage = string.Empty;

            // The filter depends on T, so a query that passed every check above can still fail
            // here with the builder's own message.
            if (FilterBuilder.TrySQLParsedFilterBuild(typeof(T), parsedSqlQuery, out errorMessage, out var filter) == false)
                return new GetBySqlFilterQueryResult<T>
                {
                    ErrorMessages = new[] { errorMessage }
                };

            // This repository call is synchronous and returns the total count through an out
            // parameter.
            var results = this.queryRepository.GetResultsBySqlFilter<T>(filter, parsedSqlQuery, out var totalRecordCount);

            return new GetBySqlFilterQueryResult<T> { Results = results, TotalRecordCount = totalRecordCount };
        }

        /// <summary>
        /// Yields, in select-list order, each field with no exact case-sensitive match; fields
        /// [Genre, genre] against readable [Genre] yield only genre, and a repeated field is
        /// yielded once per occurrence.
        /// </summary>
        private IEnumerable<string> GetInvalidFields(string[] fields, string[] userReadableData)
        {
            foreach (var field in fields)
            { 
                if(!userReadableData.Any(urd => urd.Equals(field)))
                    yield return field;
            }
        }



    }
}
