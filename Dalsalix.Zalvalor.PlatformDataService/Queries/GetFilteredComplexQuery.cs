/*
 * Turns a filter query whose filters may nest further queries into a GetBySqlFilterQuery with a
 * bracketed query text of the form select<...> from<...>
 * where<...>Orderby<...>pageNumber=<...>pageSize=<...>skip=<...>.
 * ConvertGetFilteredComplexQueryToSql gathers each part from a small helper. BuildWhereClause
 * groups filters by property and hands each group to GetClauseValue. For non-simple filters,
 * GetClauseValue parses the filter value as JSON of another GetFilteredComplexQuery and converts
 * it through ConvertGetFilteredComplexQueryToSql again, so nesting recurses. Paging, sorting and
 * count-only settings end up inside the text rather than in separate properties.
 */
using Newtonsoft.Json;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using System.Linq;
using System.Text;

namespace Dalsalix.Zalvalor.PlatformDataService.Queries
{
    public class GetFilteredComplexQuery
    {
        /// <summary>
        /// DataFilters must stay non-null because BuildWhereClause calls GroupBy on it. An empty
        /// array gives where&lt;&gt;. Defaults produce "Orderby&lt;_id
        /// __asc&gt;pageNumber=&lt;0&gt;pageSize=&lt;20&gt;".
        /// </summary>
        public GetFilteredComplexQuery()
        {
            DataFilters = new ComplexDataFilter[0];
            SortOrder = DataStructures.SortOrder.Ascending;
            OrderBy = "_id";
            PageLimit = 20;
            PageNumber = 0;
            OnlyCount = false;
        }

        public ComplexDataFilter[] DataFilters { get; set; }
        public bool OnlyCount { get; set; }

        public string EntityName { get; set; }
        public string OrderBy { get; set; }
        public int? PageLimit { get; set; }
        public int? PageNumber { get; set; }
        public SortOrder? SortOrder { get; set; }
        public string[] Fields { get; set; }
        public bool IsRoot { get; set; }

        /// <summary>
        /// Only EntityName and IsRoot are copied. Ordering and paging on the returned query stay
        /// unset because they are already encoded in Text.
        /// </summary>
        public GetBySqlFilterQuery ToGetBySqlFilterQuery()
        {
            var sql = ConvertGetFilteredComplexQueryToSql(this);

            return new GetBySqlFilterQuery {  Text = sql, EntityName = EntityName, FromGetFilteredComplex = true, IsRoot = IsRoot };
        }

        private static string ConvertGetFilteredComplexQueryToSql(GetFilteredComplexQuery query)
        {
            var selects = GetSelects(query);
            var entityName = GetEntityName(query);
            var whereClauses = BuildWhereClause(query);
            var orderBy = GetOrderBy(query);
            var pageNo = GetPageNo(query);
            var pageSize = GetPageSize(query);
            var skip = GetSkip(query);

            // Example: Fields null, EntityName "Order", one simple filter Status=Open, and the
            // defaults give "select<*> from<Order> where<Status= __eql(Open)>Orderby<_id
            // __asc>pageNumber=<0>pageSize=<20>skip=<0>".
            var sql = $"select<{selects}> from<{entityName}> where<{whereClauses}>Orderby<{orderBy}>pageNumber=<{pageNo}>pageSize=<{pageSize}>skip=<{skip}>";

            return sql;
        }

        private static string GetOrderBy(GetFilteredComplexQuery query)
        {
            // Any SortOrder other than Ascending, including null, becomes __desc. An OrderBy of
            // "itemid" in any letter case is rewritten to _id. A null OrderBy throws here.
            var ascDesc = query.SortOrder == DataStructures.SortOrder.Ascending ? "__asc" : "__desc";
            return $"{(query.OrderBy.Equals("itemid", System.StringComparison.InvariantCultureIgnoreCase) ? "_id" : query.OrderBy)} {ascDesc}";
        }

        /// <summary>
        /// Always returns "0"; the query has no skip of its own.
        /// </summary>
        private static string GetSkip(GetFilteredComplexQuery query)
        {
            return "0";
        }

        /// <summary>
        /// A null PageLimit renders as an empty string, giving pageSize=&lt;&gt;.
        /// </summary>
        private static string GetPageSize(GetFilteredComplexQuery query)
        {
            return query.PageLimit.ToString();
        }

        /// <summary>
        /// A null PageNumber likewise renders as pageNumber=&lt;&gt;.
        /// </summary>
        private static string GetPageNo(GetFilteredComplexQuery query)
        {
            return query.PageNumber.ToString();
        }

        private static string BuildWhereClause(GetFilteredComplexQuery query)
        {
            // Filters sharing a PropertyName merge into one clause, in order of first appearance.
            // Only FilterType and Value are kept for each value.
            var queryFilterList = query.DataFilters.GroupBy(x => x.PropertyName).Select(y => new
            {
                Values = y.Select(z => new ComplexDataFilter
                {
                    FilterType = z.FilterType,
                    Value = z.Value
                }).ToArray(),
                PropertyName = y.Key
            }).ToArray();


            var stringBuilder = new StringBuilder();
            var length = 0;
            foreach (var filter in queryFilterList)
            {
                // The counter only places " __and " between clauses, never before the first one.
                if (length != 0)
                {
                    stringBuilder.Append(" __and ");
                }

                var propertyName = filter.PropertyName;
                var values = GetClauseValue(filter.Values, filter.PropertyName);

                stringBuilder.Append($"{propertyName}={values}");
                length++;
            }

            return stringBuilder.ToString();
        }

        private static string GetClauseValue(ComplexDataFilter[] values, string propertyName)
        {
            // One value uses __eql; several use the operator chosen by GetOperator. Example: Tags
            // with values a and b gives " __in(a,b)", so the clause reads "Tags= __in(a,b)".
            var stringBuilder = (!(values.Count() == 1)) ? GetOperator(propertyName) : new StringBuilder(" __eql");
            stringBuilder.Append("(");
            var length = 0;
            foreach (var value in values)
            {
                if (length != 0)
                {
                    stringBuilder.Append(",");
                }

                if (value.FilterType == FilterType.Simple)
                {
                    // Simple values are appended as given; a null or whitespace value becomes an
                    // empty slot, as in "(a,)".
                    stringBuilder.Append(string.IsNullOrWhiteSpace(value.Value) ? string.Empty : value.Value);
                }
                else
                {
                    // The value must be JSON of a GetFilteredComplexQuery. Properties missing from
                    // it keep the constructor defaults, and the converted inner text is wrapped in
                    // braces.
                    var query = JsonConvert.DeserializeObject<GetFilteredComplexQuery>(value.Value);
                    var sql = ConvertGetFilteredComplexQueryToSql(query);
                    stringBuilder.Append($"{{{sql}}}");
                }
                length++;
            }

            stringBuilder.Append(")");

            return stringBuilder.ToString();
        }

        private static StringBuilder GetOperator(string propertyName)
        {
            // The check is a case-insensitive substring match, and "Date" is tested before "Tags",
            // so a name containing both gets __inc. Names matching neither fall back to __or.
            if (propertyName.IndexOf("Date", System.StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                return new StringBuilder(" __inc");
            }
            if (propertyName.IndexOf("Tags", System.StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                return new StringBuilder(" __in");
            }
            return new StringBuilder(" __or");
        }

        private static string GetEntityName(GetFilteredComplexQuery query)
        {
            return query.EntityName;
        }

        private static string GetSelects(GetFilteredComplexQuery query)
        {
            // OnlyCount overrides Fields. Otherwise fields are comma-joined, or * when Fields is
            // null or empty.
            if (query.OnlyCount)
            {
                return "__count";
            }
            return (query.Fields == null || !query.Fields.Any()) ? "*" : string.Join(",", query.Fields);
        }
    }
}
