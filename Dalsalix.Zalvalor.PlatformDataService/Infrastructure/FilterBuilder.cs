/*
 * Builds MongoDB filters from two inputs: simple equality data filters, and parsed query
 * conditions with operators. For parsed queries, each condition is first typed through a lookup
 * function, either the entity's CLR type or a denormalized view's layout, and converted to a
 * matching BsonValue. The where skeleton's brackets and joiners then combine the conditions in
 * order. Row-level security lists are AND-ed onto the result. Each builder returns false with a
 * message at the first problem and leaves the filter empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;
using MongoDB.Driver;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;

namespace Dalsalix.Zalvalor.PlatformDataService.Infrastructure
{
    /// <summary>
    /// Turns parsed queries and data filters into MongoDB filters over stored documents. Every value
    /// goes in as a typed BsonValue, converted to the type of the property it is compared with.
    /// </summary>
    public static class FilterBuilder
    {
        /// <summary>
        /// Matches documents whose IsMarkedToDelete is false or null; in MongoDB a null in $in also
        /// matches a missing field, so records that never had the flag still pass.
        /// </summary>
        public static readonly FilterDefinition<BsonDocument> IsMarkedToDeleteFilter =
            Builders<BsonDocument>.Filter.In("IsMarkedToDelete", new BsonValue[] { false, BsonNull.Value });

        private static FilterDefinitionBuilder<BsonDocument> Filter => Builders<BsonDocument>.Filter;

        /// <summary>
        /// Each data filter is an equality on one of the data items, all of them AND-ed.
        /// </summary>
        public static bool TryBuildFilter(DataFilter[] filters, PrimaryDataItemDefination[] dataItems, out string error, out FilterDefinition<BsonDocument> filter)
        {
            error = string.Empty;
            filter = Filter.Empty;
            var conditions = new List<FilterDefinition<BsonDocument>>();
            // A null filter array is treated as empty, which returns true with the empty filter,
            // matching every document.
            foreach (var dataFilter in filters ?? new DataFilter[0])
            {
                var dataItem = dataItems.FirstOrDefault(di => di.DataItemName == dataFilter.PropertyName);
                if (dataItem == null)
                {
                    error = $"Property {dataFilter.PropertyName} is not defined";
                    return false;
                }

                // DataType is a bare System type name: Int32 resolves to System.Int32, so the text
                // 5 becomes a BSON int. An unknown name falls back to string, and the value is
                // then compared as text.
                var type = Type.GetType($"System.{dataItem.DataType}") ?? typeof(string);
                if (!TryConvert(dataFilter.PropertyName, dataFilter.Value, type, out var value, out error))
                {
                    return false;
                }

                conditions.Add(Filter.Eq(FieldName(dataFilter.PropertyName), value));
            }

            if (conditions.Any())
            {
                filter = Filter.And(conditions);
            }

            return true;
        }

        public static bool TrySQLParsedFilterBuild(Type type, ParsedSQLQuery query, out string error, out FilterDefinition<BsonDocument> filter)
        {
            filter = Filter.Empty;
            if (query.ParseErrors.Any())
            {
                error = query.ParseErrors.First();
                return false;
            }

            if (type == null)
            {
                error = $"Entity {query.EntityName} is not registered";
                return false;
            }

            // The lookup accepts both _id and ItemId for the id, since _id is mapped back to
            // ItemId. A name the type lacks gives null, and so an undefined-property error.
            return TryBuild(query, property => (property == "_id" ? type.GetProperty("ItemId") : type.GetProperty(property))?.PropertyType, out error, out filter);
        }

        /// <summary>
        /// A view document holds &lt;Entity&gt;_&lt;Property&gt; typed by that entity's property,
        /// &lt;Entity&gt;_Id, and DenormalizedViewBase's own properties.
        /// </summary>
        public static bool TrySQLParsedFilterBuildForDenormalizedView(DenormalizedViewConfig denormalizedViewConfig, IPrimaryEntityCache primaryEntityCache, ParsedSQLQuery query, out string error, out FilterDefinition<BsonDocument> filter)
        {
            filter = Filter.Empty;
            if (query.ParseErrors.Any())
            {
                error = query.ParseErrors.First();
                return false;
            }

            // Looks first at the view's own properties, then at the first configured entity whose
            // name plus underscore prefixes the property. Order_Total is typed as Order's Total,
            // and Order_Id as string; null means the property is not defined.
            Type ViewPropertyType(string property)
            {
                var viewProperty = typeof(DenormalizedViewBase).GetProperty(property == "_id" ? "ItemId" : property);
                if (viewProperty != null)
                {
                    return viewProperty.PropertyType;
                }

                var viewEntity = denormalizedViewConfig.DenormalizedViewEntities.FirstOrDefault(e => property.StartsWith(e.EntityName + "_"));
                if (viewEntity == null)
                {
                    return null;
                }

                var entityProperty = property.Substring(viewEntity.EntityName.Length + 1);
                return entityProperty == "Id" ? typeof(string) : primaryEntityCache.GetPrimaryEntityType(viewEntity.EntityName)?.GetProperty(entityProperty)?.PropertyType;
            }

            return TryBuild(query, ViewPropertyType, out error, out filter);
        }

        private static bool TryBuild(ParsedSQLQuery query, Func<string, Type> propertyType, out string error, out FilterDefinition<BsonDocument> filter)
        {
            error = string.Empty;
            filter = Filter.Empty;
            var conditions = new List<FilterDefinition<BsonDocument>>();
            foreach (var parsedFilter in query.DataFilters)
            {
                var type = propertyType(parsedFilter.PropertyName);
                if (type == null)
                {
                    error = $"Property {parsedFilter.PropertyName} is not defined in {query.EntityName}";
                    return false;
                }

                if (!TryBuildCondition(parsedFilter, type, out var condition, out error))
                {
                    return false;
                }

                conditions.Add(condition);
            }

            // Security filters are grouped by property, each group becomes one $in, and the groups
            // are OR-ed, so a row passes if any list matches, such as IdsAllowedToRead in [u1] or
            // RolesAllowedToRead in [r1, r2]. On an array field, $in matches when any element is
            // listed.
            var securityFilters = query.RowLevelSecurityDataFilters.GroupBy(f => f.PropertyName)
                .Select(g => Filter.In(g.Key, g.Select(f => new BsonString(f.Value)))).ToArray();

            var parts = new List<FilterDefinition<BsonDocument>>();
            if (conditions.Any())
            {
                // Without a skeleton the conditions are simply AND-ed. With one, the parse must
                // use up every token and every condition, so a skeleton naming two properties for
                // three conditions, or leaving a bracket open, fails here.
                var tokens = Tokenize(query.WhereSkeleton);
                var skeleton = new SkeletonParser(tokens, conditions);
                var where = tokens.Any() ? skeleton.Or() : Filter.And(conditions);
                if (where == null || (tokens.Any() && (skeleton.Position != tokens.Count || !skeleton.AllConditionsTaken)))
                {
                    error = "The where clause's brackets, __and and __or do not fit its conditions";
                    return false;
                }

                parts.Add(where);
            }

            if (securityFilters.Any())
            {
                parts.Add(Filter.Or(securityFilters));
            }

            // The where clause and security are AND-ed; with neither, the empty filter matches all
            // documents.
            if (parts.Any())
            {
                filter = Filter.And(parts);
            }

            return true;
        }

        private static bool TryBuildCondition(ParsedSQLFilter parsedFilter, Type type, out FilterDefinition<BsonDocument> condition, out string error)
        {
            condition = null;
            var field = FieldName(parsedFilter.PropertyName);
            // A regex takes its first value as the pattern, unconverted, whatever the property's
            // type.
            if (parsedFilter.Operator == Operators.Regex)
            {
                error = string.Empty;
                condition = Filter.Regex(field, new BsonRegularExpression(parsedFilter.Values.First().Value));
                return true;
            }

            var values = new List<BsonValue>();
            foreach (var complexValue in parsedFilter.Values)
            {
                // Every value is converted before the operator is applied; the first that fails
                // ends the build with its error.
                if (!TryConvert(parsedFilter.PropertyName, complexValue.Value, type, out var value, out error))
                {
                    return false;
                }

                values.Add(value);
            }

            error = string.Empty;
            switch (parsedFilter.Operator)
            {
                case Operators.Ne:
                    condition = Filter.Ne(field, values.First());
                    break;
                case Operators.Gt:
                    condition = Filter.Gt(field, values.First());
                    break;
                case Operators.Gte:
                    condition = Filter.Gte(field, values.First());
                    break;
                case Operators.Lt:
                    condition = Filter.Lt(field, values.First());
                    break;
                case Operators.Lte:
                    condition = Filter.Lte(field, values.First());
                    break;
                case Operators.In:
                    condition = Filter.In(field, values);
                    break;
                case Operators.Nin:
                    condition = Filter.Nin(field, values);
                    break;
                // __or compares the field with each value and any match counts. __and uses $all,
                // so an array field must hold every value.
                case Operators.Or:
                    condition = Filter.Or(values.Select(value => Filter.Eq(field, value)));
                    break;
                case Operators.And:
                    condition = Filter.All(field, values);
                    break;
                // __inc is an inclusive range: values 10 and 20 give field >= 10 and field <= 20.
                // Values after the second are ignored.
                case Operators.Inc:
                    if (values.Count < 2)
                    {
                        error = $"__inc on {parsedFilter.PropertyName} needs a first and a last value";
                        return false;
                    }

                    condition = Filter.Gte(field, values[0]) & Filter.Lte(field, values[1]);
                    break;
                default:
                    condition = Filter.Eq(field, values.First());
                    break;
            }

            return true;
        }

        private static string FieldName(string propertyName)
        {
            // ItemId carries BsonId and is stored as _id, so filters on it must use that name.
            return propertyName == "ItemId" ? "_id" : propertyName;
        }

        /// <summary>
        /// Converts the text to the property's type (an array's or list's element type), as the
        /// driver stores it.
        /// </summary>
        private static bool TryConvert(string propertyName, string text, Type type, out BsonValue value, out string error)
        {
            error = string.Empty;
            value = null;
            // int? becomes int, and int[] or List<int> becomes int, so a single element value is
            // built for array properties. A string is not a generic type, so it stays string even
            // though it is enumerable.
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsArray)
            {
                type = type.GetElementType();
            }
            else if (type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type))
            {
                type = type.GetGenericArguments()[0];
            }

            try
            {
                if (type == typeof(string) || type == typeof(object))
                {
                    value = new BsonString(text);
                }
                else if (type == typeof(DateTime))
                {
                    // Text without a zone is read as UTC and the result is kept in UTC, so it
                    // compares with dates stored in UTC.
                    value = new BsonDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal));
                }
                else if (type == typeof(Guid))
                {
                    value = new BsonString(Guid.Parse(text).ToString());
                }
                else if (type.IsEnum)
                {
                    // Enum names match in any case and become their number: the second member
                    // becomes 1.
                    value = new BsonInt32(Convert.ToInt32(Enum.Parse(type, text, true)));
                }
                else
                {
                    // Other types go through Convert.ChangeType with the invariant culture, so 1.5
                    // parses with a dot whatever the server's culture.
                    value = BsonValue.Create(Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
                }

                return true;
            }
            catch (Exception)
            {
                error = $"Value '{text}' of {propertyName} can not be converted to {type.Name}";
                return false;
            }
        }

        #region Where skeleton

        /// <summary>
        /// The skeleton's brackets, joiners (in lower case) and property names, in order.
        /// </summary>
        private static List<string> Tokenize(string whereSkeleton)
        {
            // The capture group keeps the delimiters in the split output, and empty pieces are
            // dropped: (Age__orAge)__andName gives (, Age, __or, Age, ), __and, Name. Property
            // names are kept but never checked; only their positions matter.
            return Regex.Split(whereSkeleton, @"(__and|__or|\(|\))", RegexOptions.IgnoreCase)
                .Where(token => token.Length > 0)
                .Select(token => token.Equals("__and", StringComparison.OrdinalIgnoreCase) || token.Equals("__or", StringComparison.OrdinalIgnoreCase) ? token.ToLower() : token)
                .ToList();
        }

        /// <summary>
        /// Reads the skeleton's tokens: __or joins terms, __and joins factors (so __and binds
        /// first); a factor is a bracketed expression or a property, which takes the next
        /// condition in order. A skeleton that does not fit gives null.
        /// </summary>
        private class SkeletonParser
        {
            private readonly List<string> tokens;
            private readonly List<FilterDefinition<BsonDocument>> conditions;
            /// <summary>
            /// next counts the conditions handed out, and Position counts the tokens read; both
            /// only move forward.
            /// </summary>
            private int next;

            public SkeletonParser(List<string> tokens, List<FilterDefinition<BsonDocument>> conditions)
            {
                this.tokens = tokens;
                this.conditions = conditions;
            }

            public int Position { get; private set; }

            public bool AllConditionsTaken => this.next == this.conditions.Count;

            public FilterDefinition<BsonDocument> Or() => this.Joined("__or", this.And, Filter.Or);

            private FilterDefinition<BsonDocument> And() => this.Joined("__and", this.Factor, Filter.And);

            private FilterDefinition<BsonDocument> Joined(string joiner, Func<FilterDefinition<BsonDocument>> operand, Func<IEnumerable<FilterDefinition<BsonDocument>>, FilterDefinition<BsonDocument>> combine)
            {
                // Reads one operand, then another after each joiner, stopping at the first null.
                // Any null makes the whole result null, and a single operand is returned unwrapped
                // rather than as a one-item $and or $or.
                var operands = new List<FilterDefinition<BsonDocument>> { operand() };
                while (operands.Last() != null && this.Position < this.tokens.Count && this.tokens[this.Position] == joiner)
                {
                    this.Position++;
                    operands.Add(operand());
                }

                return operands.Contains(null) ? null : operands.Count == 1 ? operands[0] : combine(operands);
            }

            private FilterDefinition<BsonDocument> Factor()
            {
                // A factor cannot start at the end, at a closing bracket or at a joiner; returning
                // null here rejects an empty bracket or a doubled joiner.
                if (this.Position >= this.tokens.Count || new[] { ")", "__and", "__or" }.Contains(this.tokens[this.Position]))
                {
                    return null;
                }

                // Any token other than an opening bracket counts as a property and takes the next
                // condition. In the example, the two Age tokens take conditions 0 and 1 inside the
                // bracket and Name takes condition 2, giving (c0 or c1) and c2.
                if (this.tokens[this.Position++] != "(")
                {
                    return this.next < this.conditions.Count ? this.conditions[this.next++] : null;
                }

                var inner = this.Or();
                // The inner expression must be followed by its closing bracket, which is then
                // consumed.
                if (inner == null || this.Position >= this.tokens.Count || this.tokens[this.Position] != ")")
                {
                    return null;
                }

                this.Position++;
                return inner;
            }
        }

        #endregion
    }
}
