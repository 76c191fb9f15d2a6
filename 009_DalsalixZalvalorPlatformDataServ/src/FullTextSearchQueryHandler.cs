using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.Queries;

namespace Dalsalix.Zalvalor.PlatformDataService.QueryHandlers
{
    /// <summary>
    /// Runs a free-text search over an entity or over a denormalized view with that name, applying
    /// the caller's identity and roles and capping pages at 100 rows.
    /// </summary>
    public class FullTextSearchQueryHandler : IQueryHandler<FullTextSearchQuery, StringResult>
    {
        private readonly IQueryRepository queryRepository;
        private readonly IPrimaryEntityCache primaryEntityCache;
        private readonly ISecurityContextProvider securityContextProvider;

        public FullTextSearchQueryHandler(IQueryRepository queryRepository, IPrimaryEntityCache primaryEntityCache, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.primaryEntityCache = primaryEntityCache;
            this.securityContextProvider = securityContextProvider;
        }

        public async Task<StringResult> HandleAsync(FullTextSearchQuery query)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();
            // Row-level security parameters go onto the query before parsing, so the repository
            // search always runs scoped to this user and these roles.
            query.AddRowLevelSecurityParameters(securityContext.UserId, securityContext.Roles.ToArray());
            var parsedSqlQuery = SqlQueryParser.GetParsedSQLQuery(query.Text, primaryEntityCache, securityContext);
            // An empty projection is rejected unless the query only counts or comes from the
            // complex filter path; the message is returned as a result rather than thrown.
            if (parsedSqlQuery.Fields.Length.Equals(0) && !parsedSqlQuery.OnlyCount && !query.FromGetFilteredComplex)
                return new StringResult("Sql Query", "\"<*>\" in the GetBySQLFilter is no longer supported. Please specify the projection fields. Eg: Select<Genre,InstrumentType>from<BusinessFile>where<SharingOption=__eql(Marketplace)> instead of Select <*>from<BusinessFile>where<SharingOption=__eql(Marketplace)>");

            // Caps the page size at 100 rows; a request for 250 becomes 100, while 40 stays 40.
            parsedSqlQuery.PageLimit = parsedSqlQuery.PageLimit > 100 ? 100 : parsedSqlQuery.PageLimit;
            var primaryEntityType = primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName);
            // A view config found under the entity name takes precedence; with none, the name is
            // searched as a primary entity.
            var denormalizedViewConfig = queryRepository.GetDenormalizedViewConfigByViewName(parsedSqlQuery.EntityName);
            var jsonResult = string.Empty;
            if (denormalizedViewConfig is null)
            {
                primaryEntityType = primaryEntityCache.GetPrimaryEntityType(parsedSqlQuery.EntityName);
                jsonResult = await this.queryRepository.GetFullTextSearched(primaryEntityType, null, query, parsedSqlQuery);
            }
            else
            {
                jsonResult = await this.queryRepository.GetFullTextSearchedForDenormalizedView(denormalizedViewConfig, primaryEntityType, null, query, parsedSqlQuery);
            }
            return new StringResult(jsonResult);
        }

        /// <summary>
        /// Returns the first token left after splitting on the page tokens and throws when there is
        /// none or it is not an integer.
        /// </summary>
        private static int? ParsePageArgs(string s)
        {
            var pageLimitArguments =
                s.Split(ZalvalorSqlRules.PageArgumentsTokens,
                    StringSplitOptions.RemoveEmptyEntries);

            if (pageLimitArguments.Length == 0 || !int.TryParse(pageLimitArguments[0], out var i))
                throw new Exception("Invalid PagneNumber Argument");

            return i;
        }
        
        /// <summary>
        /// Any occurrence of "__count" in the field list turns on count-only mode, whatever else is
        /// listed.
        /// </summary>
        private static string[] ParseFields(string s, ref bool onlyCount)
        {
            onlyCount = s.IndexOf("__count", StringComparison.Ordinal) != -1;

            return s.Split(ZalvalorSqlRules.FieldsParseTokens, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string ParseEntityName(string s)
        {
            var entityNameArgs = s.Split(ZalvalorSqlRules.EntityNameParseTokens, StringSplitOptions.RemoveEmptyEntries);

            if (!entityNameArgs.Any())
                throw new Exception("EntityName is required!");

            return entityNameArgs[0];
        }

        /// <summary>
        /// Parses the where part into filters and writes the leftover boolean skeleton into
        /// shuffler; a "*" or "&lt;&gt;" anywhere means no filters and an empty shuffler.
        /// </summary>
        private static ParsedSQLFilter[] ParseDataFilters(string s, ref string shuffler, Type entity = null)
        {
            s = OperatorRefactor(s);
            if (s.IndexOf("*", StringComparison.Ordinal) != -1 || s.IndexOf("<>", StringComparison.Ordinal) != -1)
            {
                shuffler = string.Empty;
                return new ParsedSQLFilter[0];
            }

            var parsedSQLFilters = new List<ParsedSQLFilter>();
            var parts = s.Split(ZalvalorSqlRules.DatafilterParsingTokens, StringSplitOptions.RemoveEmptyEntries);
            var oldAndNewProperty = new Dictionary<string, string>();
            var dictionaryPropertiesOperatorsInShuffler = new SortedDictionary<string, string>();
            // Split parts come in pairs of property then operator-and-values, so an odd count
            // makes parts[i+1] go out of range.
            for (var i = 0; i < parts.Length; i += 2)
            {
                var sideTokens = parts[i+1].Trim().Split(ZalvalorSqlRules.DatafilterValueParsingTokens, StringSplitOptions.RemoveEmptyEntries).Select(t=>t.Trim()).ToArray();
                // Only the first token before the property tokens is kept, and spaces are removed
                // so "First Name" matches "FirstName".
                var propertyExpComp = parts[i].Trim().Split(ZalvalorSqlRules.DatafilterPropertyParsingTokensStrings, StringSplitOptions.RemoveEmptyEntries)[0];
                propertyExpComp = propertyExpComp.Replace(" ", string.Empty);
                var filter = new ParsedSQLFilter
                {
                    PropertyName = propertyExpComp,
                    Values = ParseValues(sideTokens),
                    Operator = SelectOperator(sideTokens[0])
                };

                if (filter.Operator == Operators.__reg)
                {
                    var newKey = filter.PropertyName;
                    // SortedDictionary.Add throws on a duplicate key, so the same property
                    // appearing twice with __reg fails the parse.
                    dictionaryPropertiesOperatorsInShuffler.Add(filter.PropertyName, newKey);
                    filter.PropertyName = newKey;
                }

                parsedSQLFilters.Add(filter);
            }

            // The skeleton is built from the refactored string, so operator names there already
            // match those in ZalvalorSqlRules.OpertorsList.
            shuffler = BuildShuffler(s, oldAndNewProperty);
            shuffler = shuffler.Replace(" ", String.Empty);
            shuffler = dictionaryPropertiesOperatorsInShuffler.Aggregate(shuffler,
                (current, oldProp) => current.Replace(oldProp.Key, oldProp.Value));
            return parsedSQLFilters.ToArray();
        }

        /// <summary>
        /// Deletes every "operator(...)" call up to its first closing bracket, then strips "=",
        /// "&lt;" and "&gt;" to leave the joining expression.
        /// </summary>
        private static string BuildShuffler(string s, Dictionary<string, string> dic)
        {
            foreach (var ops in ZalvalorSqlRules.OpertorsList)
            {
                while (true)
                {
                    var index = s.IndexOf(ops + "(", StringComparison.Ordinal);
                    if (index == -1)
                        break;
                    var indexBrac = s.IndexOf(")", index);
                    // An operator call with no closing bracket cannot be cut out, so the whole
                    // filter is rejected.
                    if (indexBrac == -1)
                        throw new Exception("Shuffler expression is not valid");
                    s = s.Remove(index, indexBrac - index + 1);
                }
            }

            s = s.Replace("=", String.Empty);
            s = s.Replace("<", String.Empty);
            s = s.Replace(">", String.Empty);
            return s;
        }

        /// <summary>
        /// Matching ignores case and spaces, so "__ EQL" reads as __eql; anything unlisted throws.
        /// </summary>
        private static Operators SelectOperator(string sideToken)
        {
            sideToken = sideToken.ToLower();
            sideToken = sideToken.Replace(" ", string.Empty);
            switch (sideToken)
            {
                case "__and":
                    return Operators.__and;
                case "__or":
                    return Operators.__or;
                case "__eql":
                    return Operators.__eql;
                case "__gt":
                    return Operators.__gt;
                case "__gte":
                    return Operators.__gte;
                case "__lt":
                    return Operators.__lt;
                case "__lte":
                    return Operators.__lte;
                case "__ne":
                    return Operators.__ne;
                case "__inc":
                    return Operators.__inc;
                case "__in":
                    return Operators.__in;
                case "__nin":
                    return Operators.__nin;
                case "__reg":
                    return Operators.__reg;
                default:
                    throw new Exception("Invalid Operator");
            }
        }

        /// <summary>
        /// The first token is the operator; when more tokens follow, values start at index 1, and
        /// blank tokens are skipped.
        /// </summary>
        private static ComplexValue[] ParseValues(string[] sideTokens)
        {
            if (SelectOperator(sideTokens[0]) == Operators.__in)
            {
                var collectionObjects = new List<ComplexValue>();
                for (var i = (sideTokens.Length > 1 ? 1 : 0); i < sideTokens.Length; i++)
                {
                    // ignoring null empty whitespace
                    if (sideTokens[i].Equals(" ") || string.IsNullOrWhiteSpace(sideTokens[i]) ||
                        string.IsNullOrEmpty(sideTokens[i])) continue;

                    // A value opening with a quote swallows following tokens until one ends with a
                    // quote, rejoining them with ", ", so 'a, b' stays one value.
                    if (sideTokens[i].StartsWith("'"))
                    {
                        var collectedObjects = new System.Text.StringBuilder();
                        var collcetedObjectComplete = false;
                        for (; i < sideTokens.Length; i++)
                        {
                            collectedObjects.AppendFormat("{0}, ", sideTokens[i].Trim('\''));
                            collcetedObjectComplete = sideTokens[i].EndsWith("'");
                            if (collcetedObjectComplete) break;
                        }

                        // Running out of tokens before the closing quote rejects the query instead
                        // of keeping a partial value.
                        if (!collcetedObjectComplete)
                        {
                            throw new Exception("Quoted value did not ended properly");
                        }

                        collectionObjects.Add(new ComplexValue
                            {Value = collectedObjects.ToString().TrimEnd().TrimEnd(','), FilterType = DataStructures.FilterType.Source});
                    }
                    else
                    {
                        collectionObjects.Add(new ComplexValue {Value = sideTokens[i], FilterType = DataStructures.FilterType.Source});
                    }
                }

                return collectionObjects.ToArray();
            }

            var outVals = new List<ComplexValue>();
            for (var i = (sideTokens.Length > 1 ? 1 : 0); i < sideTokens.Length; i++)
            {
                // ignoring null empty whitespace
                if (sideTokens[i].Equals(" ") || string.IsNullOrWhiteSpace(sideTokens[i]) ||
                    string.IsNullOrEmpty(sideTokens[i])) continue;
                // Values beginning with "{" are rejected on every non-__in operator.
                if (sideTokens[i][0] == '{')
                {
                    throw new Exception("Parsing failed due to developer's stupidity");
                }

                outVals.Add( new ComplexValue
                {
                    Value = sideTokens[i],
                    FilterType = DataStructures.FilterType.Source
                });
            }

            return outVals.ToArray();
        }
        
        /// <summary>
        /// Operator words become their symbols first, then the symbol forms become the extended
        /// operator words; both arrays are indexed by position, so the two lists must line up.
        /// </summary>
        private static string OperatorRefactor(string command)
        {
            var operators = ZalvalorSqlRules.Operators;
            var operatorsToRefactor = ZalvalorSqlRules.OperatorsExt;
            var operatorSymbols = ZalvalorSqlRules.OperatorSymbols;
            var operatorSymbolsToRefactor = ZalvalorSqlRules.OperatorSymbolExts;
            for (var i = 0; i < operators.Length; i++)
            {
                command = command.Replace(operators[i], operatorSymbols[i]);
            }

            for (var i = 0; i < operators.Length; i++)
            {
                command = command.Replace(operatorSymbolsToRefactor[i], operatorsToRefactor[i]);
            }

            return command;
        }

        private static DataStructures.SortObjects[] ParseOrderBy(string s)
        {
            var orderByFilter = new List<DataStructures.SortObjects>();
            var orderByArgs =
                s.Split(ZalvalorSqlRules.OrderByTokens, StringSplitOptions.RemoveEmptyEntries);

            // Sort arguments must come as property/direction pairs, so an odd count throws.
            if ((orderByArgs.Length & 1) == 1)
                throw new Exception("Invalid Sort Order Argument");

            for (var i = 0; i < orderByArgs.Length; i += 2)
            {
                var sortByArg = new DataStructures.SortObjects
                {
                    PropName = orderByArgs[i],
                    SortOrder = orderByArgs[i + 1].Equals("__asc") ? DataStructures.SortOrder.Ascending : DataStructures.SortOrder.Descending
                };

                orderByFilter.Add(sortByArg);
            }

            return orderByFilter.ToArray();
        }

        public StringResult Handle(FullTextSearchQuery query)
        {
            // Blocks on the async path for synchronous callers.
            return HandleAsync(query).GetAwaiter().GetResult();
        }
    }
}
