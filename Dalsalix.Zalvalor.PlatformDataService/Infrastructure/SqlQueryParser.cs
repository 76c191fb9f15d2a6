/*
 * Turns a query text into a ParsedSQLQuery. GetParsedSQLQuery first builds the row-level security
 * filters from the caller's context. It then uses SectionHead to cut the text into keyword
 * sections and hands each section to its own parser through Parse, which records any exception in
 * ParseErrors so the remaining sections still run. The where section is normalized by
 * NormalizeOperators, split into one ParsedSQLFilter per condition, and reduced by
 * BuildWhereSkeleton to its boolean structure, all from the same normalized string. Select, from,
 * orderby and paging each split their section on the token lists in ZalvalorSqlRules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// Takes a query text apart: select&lt;…&gt; from&lt;…&gt; where&lt;…&gt; Orderby&lt;…&gt;
    /// pageNumber=&lt;…&gt; pageSize=&lt;…&gt; skip=&lt;…&gt;. Keywords may be in any case; only
    /// select and from are required. Parsing never throws: what goes wrong is in ParseErrors.
    /// </summary>
    public static class SqlQueryParser
    {
        /// <summary>
        /// Matches a keyword at a word start, then optional spaces and '=', then '&lt;', so
        /// "pageSize = &lt;10&gt;" and "PAGESIZE&lt;10&gt;" both open the pagesize section; the
        /// '&lt;' is part of the match.
        /// </summary>
        private static readonly Regex SectionHead = new Regex(@"\b(select|from|where|orderby|pagenumber|pagesize|skip)\s*=?\s*<", RegexOptions.IgnoreCase);

        /// <summary>
        /// securityContext must not be null, since it is read before any error handling; a null or
        /// empty text finds no heads and ends with the missing select/from error.
        /// </summary>
        public static ParsedSQLQuery GetParsedSQLQuery(string text, IPrimaryEntityCache primaryEntityCache, SecurityContext securityContext)
        {
            var parsedSQLQuery = new ParsedSQLQuery
            {
                RowLevelSecurityDataFilters = GetRowLevelSecurityDataFilters(securityContext)
            };

            var sections = new Dictionary<string, string>();
            // Only the first head of each keyword counts, so a repeated keyword stays inside the
            // section before it and sections.Add never meets a duplicate key; ordering by position
            // lets each section end where the next head starts.
            var heads = SectionHead.Matches(text ?? string.Empty).Cast<Match>()
                .GroupBy(m => m.Groups[1].Value.ToLower()).Select(g => g.First()).OrderBy(m => m.Index).ToArray();
            for (var i = 0; i < heads.Length; i++)
            {
                var start = heads[i].Index + heads[i].Length;
                var end = i + 1 < heads.Length ? heads[i + 1].Index : text.Length;
                // Searches backward over start..end-1, so a section runs to the last '>' before
                // the next head and may itself hold '>'; for "select<Name, Age> from<Person>" the
                // select section is "Name, Age".
                var close = text.LastIndexOf('>', end - 1, end - start);
                if (close == -1)
                {
                    parsedSQLQuery.ParseErrors.Add($"{heads[i].Groups[1].Value}<...> is not closed with '>'");
                    // An unclosed section stops parsing at once, so no section is parsed, not even
                    // those already cut out.
                    return parsedSQLQuery;
                }

                // The key is the lower-cased keyword, so the look-ups below work whatever case the
                // text used.
                sections.Add(heads[i].Groups[1].Value.ToLower(), text.Substring(start, close - start).Trim());
            }

            if (!sections.ContainsKey("select") || !sections.ContainsKey("from"))
            {
                parsedSQLQuery.ParseErrors.Add("A query needs select<...> and from<...>");
                return parsedSQLQuery;
            }

            Parse(parsedSQLQuery, () =>
            {
                var onlyCount = false;
                parsedSQLQuery.Fields = ParseFields(sections["select"], ref onlyCount);
                parsedSQLQuery.OnlyCount = onlyCount;
            });
            // from runs before where because the where step reads EntityName to find the entity
            // type; if from failed, EntityName stays null and no look-up is made.
            Parse(parsedSQLQuery, () => parsedSQLQuery.EntityName = ParseEntityName(sections["from"]));
            if (sections.TryGetValue("where", out var where))
            {
                Parse(parsedSQLQuery, () =>
                {
                    var whereSkeleton = string.Empty;
                    var entityType = parsedSQLQuery.EntityName == null ? null : primaryEntityCache.GetPrimaryEntityType(parsedSQLQuery.EntityName);
                    // If ParseDataFilters throws, these assignments never happen, so DataFilters
                    // and WhereSkeleton keep their empty defaults.
                    parsedSQLQuery.DataFilters = ParseDataFilters(where, ref whereSkeleton, entityType);
                    parsedSQLQuery.WhereSkeleton = whereSkeleton;
                    // "~" and "^" stand for the brackets a value can't hold.
                    foreach (var value in parsedSQLQuery.DataFilters.SelectMany(f => f.Values))
                    {
                        // The swap comes after splitting and skeleton building, which both treat
                        // '(' and ')' as structure, so restored brackets can no longer split a
                        // value.
                        value.Value = value.Value.Replace("~", "(").Replace("^", ")");
                    }
                });
            }
            if (sections.TryGetValue("orderby", out var orderBy))
            {
                Parse(parsedSQLQuery, () => parsedSQLQuery.SortBy = ParseOrderBy(orderBy));
            }
            if (sections.TryGetValue("pagenumber", out var pageNumber))
            {
                // The section holds only what lies between the brackets, since the regex already
                // consumed any '='; pageNumber=<2> gives 2.
                Parse(parsedSQLQuery, () => parsedSQLQuery.PageNumber = ParsePageArgs(pageNumber));
            }
            if (sections.TryGetValue("pagesize", out var pageSize))
            {
                Parse(parsedSQLQuery, () => parsedSQLQuery.PageLimit = ParsePageArgs(pageSize));
            }
            if (sections.TryGetValue("skip", out var skip))
            {
                Parse(parsedSQLQuery, () => ParsePageArgs(skip));
            }

            return parsedSQLQuery;
        }

        /// <summary>
        /// Turns any exception from one step into a ParseErrors entry holding its message, so a bad
        /// section never stops the others; whatever the step assigned before throwing stays set.
        /// </summary>
        private static void Parse(ParsedSQLQuery parsedSQLQuery, Action parse)
        {
            try
            {
                parse();
            }
            catch (Exception ex)
            {
                parsedSQLQuery.ParseErrors.Add(ex.Message);
            }
        }

        /// <summary>
        /// The caller may read a record whose IdsAllowedToRead holds its user id or whose
        /// RolesAllowedToRead holds one of its roles; an empty context gives no filter.
        /// </summary>
        private static DataFilter[] GetRowLevelSecurityDataFilters(SecurityContext securityContext)
        {
            var dataFilters = new List<DataFilter>();
            if (securityContext.UserId != null)
            {
                dataFilters.Add(new DataFilter { PropertyName = "IdsAllowedToRead", Value = securityContext.UserId });
            }

            // A null Roles counts as none, and Distinct keeps one filter per role: UserId u1 with
            // roles admin, admin, editor gives three filters, one on IdsAllowedToRead and two on
            // RolesAllowedToRead.
            dataFilters.AddRange((securityContext.Roles ?? new string[0]).Distinct().Select(role => new DataFilter { PropertyName = "RolesAllowedToRead", Value = role }));
            return dataFilters.ToArray();
        }

        private static int? ParsePageArgs(string s)
        {
            // Splits on spaces, angle brackets and '=' and reads only the first token: "3" or "=
            // 3" give 3, "3 4" gives 3, and an empty or non-numeric first token throws, with the
            // same message for page number, page size and skip.
            var pageLimitArguments =
                s.Split(ZalvalorSqlRules.PageArgumentsTokens,
                    StringSplitOptions.RemoveEmptyEntries);

            if (pageLimitArguments.Length == 0 || !int.TryParse(pageLimitArguments[0], out var i))
                throw new Exception("Invalid PagneNumber Argument");

            return i;
        }
        
        private static string[] ParseFields(string s, ref bool onlyCount)
        {
            // The check is ordinal and case-sensitive; "Name, __count" sets OnlyCount and, since
            // __count is also a split token, leaves Fields as just Name, while "*" yields no
            // fields.
            onlyCount = s.IndexOf("__count", StringComparison.Ordinal) != -1;

            return s.Split(ZalvalorSqlRules.FieldsParseTokens, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string ParseEntityName(string s)
        {
            // Only the first word counts: "Person extra" gives Person; an empty section throws and
            // leaves EntityName null.
            var entityNameArgs = s.Split(ZalvalorSqlRules.EntityNameParseTokens, StringSplitOptions.RemoveEmptyEntries);

            if (!entityNameArgs.Any())
                throw new Exception("EntityName is required!");

            return entityNameArgs[0];
        }

        /// <summary>
        /// Parses the where part into filters and writes the leftover boolean skeleton into
        /// whereSkeleton; a "*" or "&lt;&gt;" anywhere means no filters and an empty whereSkeleton.
        /// </summary>
        private static ParsedSQLFilter[] ParseDataFilters(string s, ref string whereSkeleton, Type entityType = null)
        {
            // The wildcard check, the splitting and the skeleton all work on the normalized text,
            // where each condition reads Property=__op(values) and joiners stand as " __and " or "
            // __or ".
            s = NormalizeOperators(s);
            if (s.IndexOf("*", StringComparison.Ordinal) != -1 || s.IndexOf("<>", StringComparison.Ordinal) != -1)
            {
                whereSkeleton = string.Empty;
                return new ParsedSQLFilter[0];
            }

            var parsedSQLFilters = new List<ParsedSQLFilter>();
            // For "Age=__gt(18)  __and  Name=__eql(Bob)" this gives "Age", "__gt(18", "  __and
            // Name", "__eql(Bob": even indexes carry a property, odd ones an operator and its
            // values, and the empty piece after the last ')' is dropped.
            var parts = s.Split(ZalvalorSqlRules.DatafilterParsingTokens, StringSplitOptions.RemoveEmptyEntries);
            var oldAndNewProperty = new Dictionary<string, string>();
            var dictionaryPropertiesOperatorsInWhereSkeleton = new SortedDictionary<string, string>();
            // Pieces are taken in pairs, so a condition with no '=' leaves a property without a
            // partner, and indexing past the end throws, which Parse records.
            for (var i = 0; i < parts.Length; i += 2)
            {
                // "__gt(18" splits on '(' and ',' into __gt and 18; the first token is always the
                // operator.
                var sideTokens = parts[i+1].Trim().Split(ZalvalorSqlRules.DatafilterValueParsingTokens, StringSplitOptions.RemoveEmptyEntries).Select(t=>t.Trim()).ToArray();
                // Dropping joiners, opening brackets and spaces turns "  __and  Name" or "(Age"
                // into the bare property name.
                var propertyName = parts[i].Trim().Split(ZalvalorSqlRules.DatafilterPropertyParsingTokensStrings, StringSplitOptions.RemoveEmptyEntries)[0];
                propertyName = propertyName.Replace(" ", string.Empty);
                var filter = new ParsedSQLFilter
                {
                    PropertyName = propertyName,
                    Values = ParseValues(sideTokens),
                    Operator = SelectOperator(sideTokens[0])
                };

                if (filter.Operator == Operators.Regex)
                {
                    var newKey = filter.PropertyName;
                    dictionaryPropertiesOperatorsInWhereSkeleton.Add(filter.PropertyName, newKey);
                    filter.PropertyName = newKey;
                }

                parsedSQLFilters.Add(filter);
            }

            // The skeleton is built from the normalized string, so operator names there already
            // match those in ZalvalorSqlRules.OpertorsList.
            whereSkeleton = BuildWhereSkeleton(s, oldAndNewProperty);
            // For "(Age=__gt(18)  __or  Age=__lt(5))  __and  Name=__eql(Bob)" BuildWhereSkeleton
            // leaves "(Age  __or  Age)  __and  Name", and removing spaces gives
            // "(Age__orAge)__andName".
            whereSkeleton = whereSkeleton.Replace(" ", String.Empty);
            whereSkeleton = dictionaryPropertiesOperatorsInWhereSkeleton.Aggregate(whereSkeleton,
                (current, oldProp) => current.Replace(oldProp.Key, oldProp.Value));
            return parsedSQLFilters.ToArray();
        }

        private static string BuildWhereSkeleton(string s, Dictionary<string, string> oldAndNewProperty)
        {
            // Each "operator(" is cut out together with everything up to the first ')' after it,
            // so only property names, joiners and grouping brackets remain; in "__lt(5))" the
            // second ')' survives as the group's closing bracket.
            foreach (var ops in ZalvalorSqlRules.OpertorsList)
            {
                while (true)
                {
                    var index = s.IndexOf(ops + "(", StringComparison.Ordinal);
                    if (index == -1)
                        break;
                    var indexBrac = s.IndexOf(")", index);
                    // An "operator(" with no ')' after it throws, and Parse records the message.
                    if (indexBrac == -1)
                        throw new Exception("Shuffler expression is not valid");
                    s = s.Remove(index, indexBrac - index + 1);
                }
            }

            // Removes the '=' left after each property and any stray angle brackets.
            s = s.Replace("=", String.Empty);
            s = s.Replace("<", String.Empty);
            s = s.Replace(">", String.Empty);
            return s;
        }

        private static Operators SelectOperator(string sideToken)
        {
            // Lower-casing and removing spaces lets "__GT" or "__ gt" match; an unknown token
            // throws, which fails the whole where section.
            sideToken = sideToken.ToLower();
            sideToken = sideToken.Replace(" ", string.Empty);
            switch (sideToken)
            {
                case "__and":
                    return Operators.And;
                case "__or":
                    return Operators.Or;
                case "__eql":
                    return Operators.Eql;
                case "__gt":
                    return Operators.Gt;
                case "__gte":
                    return Operators.Gte;
                case "__lt":
                    return Operators.Lt;
                case "__lte":
                    return Operators.Lte;
                case "__ne":
                    return Operators.Ne;
                case "__inc":
                    return Operators.Inc;
                case "__in":
                    return Operators.In;
                case "__nin":
                    return Operators.Nin;
                case "__reg":
                    return Operators.Regex;
                default:
                    throw new Exception("Invalid Operator");
            }
        }

        private static ComplexValue[] ParseValues(string[] sideTokens)
        {
            // Only __in joins quoted values: the tokens were split on commas, so a quoted value
            // holding commas is rebuilt from the token that opens with a quote through the one
            // that closes with it.
            if (SelectOperator(sideTokens[0]) == Operators.In)
            {
                var collectionObjects = new List<ComplexValue>();
                // Index 0 is the operator token, so values start at 1 unless it is the only token.
                for (var i = (sideTokens.Length > 1 ? 1 : 0); i < sideTokens.Length; i++)
                {
                    // ignoring null empty whitespace
                    if (sideTokens[i].Equals(" ") || string.IsNullOrWhiteSpace(sideTokens[i]) ||
                        string.IsNullOrEmpty(sideTokens[i])) continue;

                    if (sideTokens[i].StartsWith("'"))
                    {
                        var collectedObjects = new System.Text.StringBuilder();
                        var collectedObjectComplete = false;
                        // The inner loop shares i with the outer one, so after the closing token
                        // the outer loop goes on with the next token.
                        for (; i < sideTokens.Length; i++)
                        {
                            collectedObjects.AppendFormat("{0}, ", sideTokens[i].Trim('\''));
                            collectedObjectComplete = sideTokens[i].EndsWith("'");
                            if (collectedObjectComplete) break;
                        }

                        if (!collectedObjectComplete)
                        {
                            throw new Exception("Quoted value did not ended properly");
                        }

                        // For __in('New, York', Oslo) the tokens 'New and York' collect as "New,
                        // York, " and trim to "New, York", then Oslo follows as its own value; the
                        // space after each comma is rebuilt as exactly one.
                        collectionObjects.Add(new ComplexValue
                            {Value = collectedObjects.ToString().TrimEnd().TrimEnd(','), FilterType = DataStructures.FilterType.Simple});
                    }
                    else
                    {
                        collectionObjects.Add(new ComplexValue {Value = sideTokens[i], FilterType = DataStructures.FilterType.Simple});
                    }
                }

                return collectionObjects.ToArray();
            }

            var outVals = new List<ComplexValue>();
            // Every other operator, __nin included, takes each comma-separated token as its own
            // value, so __gte(18) gives one value, 18.
            for (var i = (sideTokens.Length > 1 ? 1 : 0); i < sideTokens.Length; i++)
            {
                // ignoring null empty whitespace
                if (sideTokens[i].Equals(" ") || string.IsNullOrWhiteSpace(sideTokens[i]) ||
                    string.IsNullOrEmpty(sideTokens[i])) continue;
                // A value opening with '{' is refused with an exception that Parse records.
                if (sideTokens[i][0] == '{')
                {
                    throw new Exception("Parsing failed due to developer's stupidity");
                }

                outVals.Add( new ComplexValue
                {
                    Value = sideTokens[i],
                    FilterType = DataStructures.FilterType.Simple
                });
            }

            return outVals.ToArray();
        }
        
        /// <summary>
        /// "Age = __gt(18) __and Name= __eql(Bob)" becomes "Age=__gt(18) &amp; Name=__eql(Bob)"
        /// after the first pass and "Age=__gt(18)  __and  Name=__eql(Bob)" after the second.
        /// </summary>
        private static string NormalizeOperators(string command)
        {
            var operators = ZalvalorSqlRules.Operators;
            var operatorsExt = ZalvalorSqlRules.OperatorsExt;
            var operatorSymbols = ZalvalorSqlRules.OperatorSymbols;
            var operatorSymbolExts = ZalvalorSqlRules.OperatorSymbolExts;
            for (var i = 0; i < operators.Length; i++)
            {
                command = command.Replace(operators[i], operatorSymbols[i]);
            }

            // This pass must follow the first, since only once __and and __or are single symbols
            // can "=&" and "=|" be told apart from joiners; OperatorSymbolExts lists those two
            // first so they are replaced before the bare symbols.
            for (var i = 0; i < operators.Length; i++)
            {
                command = command.Replace(operatorSymbolExts[i], operatorsExt[i]);
            }

            return command;
        }

        private static DataStructures.SortObjects[] ParseOrderBy(string s)
        {
            var orderByFilter = new List<DataStructures.SortObjects>();
            // Pieces come in property and direction pairs: "Age __asc, Name __desc" gives Age
            // ascending, then Name descending.
            var orderByArgs =
                s.Split(ZalvalorSqlRules.OrderByTokens, StringSplitOptions.RemoveEmptyEntries);

            // An odd count, such as a bare "Age", throws.
            if ((orderByArgs.Length & 1) == 1)
                throw new Exception("Invalid Sort Order Argument");

            for (var i = 0; i < orderByArgs.Length; i += 2)
            {
                // Only the exact lower-case "__asc" sorts ascending; any other word, "__ASC"
                // included, sorts descending.
                var sortByArg = new DataStructures.SortObjects
                {
                    PropName = orderByArgs[i],
                    SortOrder = orderByArgs[i + 1].Equals("__asc") ? DataStructures.SortOrder.Ascending : DataStructures.SortOrder.Descending
                };

                orderByFilter.Add(sortByArg);
            }

            return orderByFilter.ToArray();
        }
    }
}
