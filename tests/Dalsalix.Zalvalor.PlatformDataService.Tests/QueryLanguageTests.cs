/*
 * Parses query text with SqlQueryParser and, for the where cases, builds a MongoDB filter from the
 * parse with FilterBuilder against the ChangeLogs type, then renders it as shell-mode JSON so each
 * case compares one exact string. Parse gives every call a new PrimaryEntityCache and falls back
 * to an empty security context. Where wraps a bare condition in a full select/from/where/paging
 * query and asserts that the build succeeded. Render serializes the filter through the default
 * BsonDocument serializer. Error cases call FilterBuilder directly and compare the message it
 * hands back.
 */
using System;
using System.Linq;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Infrastructure;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Xunit;

namespace Dalsalix.Zalvalor.PlatformDataService.Tests
{
    /// <summary>
    /// Query text in, parsed query or rendered MongoDB filter out (ChangeLogs: string EntityName,
    /// int ChangeType, DateTime CreateDate, string[] Tags).
    /// </summary>
    public class QueryLanguageTests
    {
        /// <summary>
        /// Used when a test passes no caller; the last assertion of the read-rights test shows that
        /// with it no read-rights clause is added, so "*" renders as { }.
        /// </summary>
        private static readonly SecurityContext NoOne = SecurityContext.CreateEmpty();

        private static ParsedSQLQuery Parse(string text, SecurityContext securityContext = null)
        {
            // The null-coalescing makes NoOne the default, because a parameter default must be a
            // compile-time constant and cannot name the static field.
            return SqlQueryParser.GetParsedSQLQuery(text, new PrimaryEntityCache(), securityContext ?? NoOne);
        }

        private static string Where(string where, SecurityContext securityContext = null)
        {
            // Every where case is built against ChangeLogs, so only its properties (EntityName,
            // ChangeType, CreateDate, Tags, plus ItemId) can be named in a condition.
            var query = Parse($"select<EntityName> from<ChangeLogs> where<{where}> pageNumber=<0> pageSize=<5>", securityContext);
            // The build's error text is the assertion message, so a failed build shows why rather
            // than a bare false.
            Assert.True(FilterBuilder.TrySQLParsedFilterBuild(typeof(ChangeLogs), query, out var error, out var filter), error);
            return Render(filter);
        }

        private static string Render(FilterDefinition<BsonDocument> filter)
        {
            var serializer = BsonSerializer.SerializerRegistry.GetSerializer<BsonDocument>();
            // Shell output mode writes dates as ISODate(...) and regular expressions as /.../,
            // which is the form the expected strings use.
            return filter.Render(new RenderArgs<BsonDocument>(serializer, BsonSerializer.SerializerRegistry)).ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.Shell });
        }

        /// <summary>
        /// __eql renders as plain equality, the comparisons map to $ne/$gt/$gte/$lt/$lte, and
        /// ChangeType values come out as numbers. Quotes keep 'a, b' as one value, __and on Tags
        /// becomes $all, and __inc becomes a $gte/$lte pair. ItemId is written as _id, with ~ and ^
        /// read as brackets, so ~1^ gives "(1)".
        /// </summary>
        [Theory]
        [InlineData("EntityName= __eql(Bob)", "{ \"EntityName\" : \"Bob\" }")]
        [InlineData("ChangeType= __ne(2)", "{ \"ChangeType\" : { \"$ne\" : 2 } }")]
        [InlineData("ChangeType= __gt(1)", "{ \"ChangeType\" : { \"$gt\" : 1 } }")]
        [InlineData("ChangeType= __gte(1)", "{ \"ChangeType\" : { \"$gte\" : 1 } }")]
        [InlineData("ChangeType= __lt(1)", "{ \"ChangeType\" : { \"$lt\" : 1 } }")]
        [InlineData("ChangeType= __lte(1)", "{ \"ChangeType\" : { \"$lte\" : 1 } }")]
        [InlineData("Tags= __in('a, b',c)", "{ \"Tags\" : { \"$in\" : [\"a, b\", \"c\"] } }")]
        [InlineData("Tags= __nin(a,b)", "{ \"Tags\" : { \"$nin\" : [\"a\", \"b\"] } }")]
        [InlineData("EntityName= __or(A,B)", "{ \"$or\" : [{ \"EntityName\" : \"A\" }, { \"EntityName\" : \"B\" }] }")]
        [InlineData("Tags= __and(a,b)", "{ \"Tags\" : { \"$all\" : [\"a\", \"b\"] } }")]
        [InlineData("CreateDate= __inc(2020-01-01T00:00:00Z,2020-12-31T00:00:00Z)", "{ \"CreateDate\" : { \"$gte\" : ISODate(\"2020-01-01T00:00:00Z\"), \"$lte\" : ISODate(\"2020-12-31T00:00:00Z\") } }")]
        [InlineData("EntityName= __reg(Pe.s)", "{ \"EntityName\" : /Pe.s/ }")]
        [InlineData("ItemId= __eql(~1^)", "{ \"_id\" : \"(1)\" }")]
        public void Each_operator_builds_its_typed_condition(string where, string expected)
        {
            Assert.Equal(expected, Where(where));
        }

        /// <summary>
        /// Row one: A __or B __and ChangeType 1 groups as A or (B and 1). Row two brackets the or,
        /// so ChangeType 1 sits beside $or. Row three shows __and( opening a bracket directly.
        /// </summary>
        [Theory]
        [InlineData("EntityName= __eql(A) __or EntityName= __eql(B) __and ChangeType= __eql(1)",
            "{ \"$or\" : [{ \"EntityName\" : \"A\" }, { \"EntityName\" : \"B\", \"ChangeType\" : 1 }] }")]
        [InlineData("(EntityName= __eql(A) __or EntityName= __eql(B)) __and ChangeType= __eql(1)",
            "{ \"$or\" : [{ \"EntityName\" : \"A\" }, { \"EntityName\" : \"B\" }], \"ChangeType\" : 1 }")]
        [InlineData("ChangeType= __eql(1) __and(Tags= __and(a) __or Tags= __eql(b))",
            "{ \"ChangeType\" : 1, \"$or\" : [{ \"Tags\" : { \"$all\" : [\"a\"] } }, { \"Tags\" : \"b\" }] }")]
        public void Brackets_group_and_and_binds_before_or(string where, string expected)
        {
            Assert.Equal(expected, Where(where));
        }

        [Fact]
        public void The_callers_read_rights_are_anded_in_one_in_per_property()
        {
            // A caller with an id and roles adds an $or of IdsAllowedToRead $in [id] and
            // RolesAllowedToRead $in [roles], merged into the same document as the where
            // condition.
            var caller = new SecurityContext { UserId = "u1", Roles = new[] { "admin", "appuser" } };

            Assert.Equal(
                "{ \"ChangeType\" : 1, \"$or\" : [{ \"IdsAllowedToRead\" : { \"$in\" : [\"u1\"] } }, { \"RolesAllowedToRead\" : { \"$in\" : [\"admin\", \"appuser\"] } }] }",
                Where("ChangeType= __eql(1)", caller));
            Assert.Equal("{ }", Where("*"));
        }

        [Fact]
        public void The_sections_are_read_in_any_case_and_spacing()
        {
            // Upper and mixed-case keywords, a space before <, spaces around = and an extra skip
            // section all parse without errors; pageSize lands in PageLimit.
            var written = Parse("SELECT<Name, Age> FROM <Person> WHERE<*> orderby<Name __asc, Age __desc> PageNumber = <2> pageSize=<10> skip=<0>");
            // Text generated from a GetFilteredComplexQuery with OnlyCount set must parse back
            // with no fields and a single sort on _id.
            var complex = Parse(new Queries.GetFilteredComplexQuery { EntityName = "Person", OnlyCount = true }.ToGetBySqlFilterQuery().Text);

            Assert.Empty(written.ParseErrors);
            Assert.Equal(new[] { "Name", "Age" }, written.Fields);
            Assert.Equal("Person", written.EntityName);
            Assert.Equal(new[] { SortOrder.Ascending, SortOrder.Descending }, written.SortBy.Select(s => s.SortOrder));
            Assert.Equal((2, 10), (written.PageNumber.Value, written.PageLimit.Value));
            Assert.Empty(complex.ParseErrors);
            Assert.True(complex.OnlyCount);
            Assert.Empty(complex.Fields);
            Assert.Equal("_id", complex.SortBy.Single().PropName);
        }

        /// <summary>
        /// Each row pairs a text with the exact error FilterBuilder returns: unknown operator, sort
        /// without __asc or __desc, empty from, missing sections, non-numeric page size, unknown
        /// property, unconvertible value, __inc with one value, unclosed bracket.
        /// </summary>
        [Theory]
        [InlineData("select<A> from<ChangeLogs> where<EntityName= __like(a)>", "Invalid Operator")]
        [InlineData("select<A> from<ChangeLogs> Orderby<EntityName>", "Invalid Sort Order Argument")]
        [InlineData("select<A> from<> where<*>", "EntityName is required!")]
        [InlineData("select<A> where<*>", "A query needs select<...> and from<...>")]
        [InlineData("select<A> from<ChangeLogs> pageSize=<ten>", "Invalid PagneNumber Argument")]
        [InlineData("select<A> from<ChangeLogs> where<Colour= __eql(red)>", "Property Colour is not defined in ChangeLogs")]
        [InlineData("select<A> from<ChangeLogs> where<ChangeType= __eql(one)>", "Value 'one' of ChangeType can not be converted to Int32")]
        [InlineData("select<A> from<ChangeLogs> where<CreateDate= __inc(2020-01-01)>", "__inc on CreateDate needs a first and a last value")]
        [InlineData("select<A> from<ChangeLogs> where<(EntityName= __eql(a)>", "The where clause's brackets, __and and __or do not fit its conditions")]
        public void A_mistake_answers_with_a_message(string text, string message)
        {
            var query = Parse(text);

            // Parse errors are not asserted on the parse; they come back as the build's error, so
            // parse and type mistakes are reported the same way.
            Assert.False(FilterBuilder.TrySQLParsedFilterBuild(typeof(ChangeLogs), query, out var error, out _));
            Assert.Equal(message, error);
        }

        [Fact]
        public void An_unregistered_type_and_an_unknown_data_item_are_refused()
        {
            // With no type given, the message names the entity from the query text.
            Assert.False(FilterBuilder.TrySQLParsedFilterBuild(null, Parse("select<A> from<Planet>"), out var error, out _));
            Assert.Equal("Entity Planet is not registered", error);
            // TryBuildFilter works from data item definitions instead of a type: DataType picks
            // the conversion, so Age "3" becomes the number 3, and ItemId is written as _id.
            var dataItems = new[] { new PrimaryDataItemDefination { DataItemName = "ItemId", DataType = "String" }, new PrimaryDataItemDefination { DataItemName = "Age", DataType = "Int32" } };
            Assert.True(FilterBuilder.TryBuildFilter(new[] { new DataFilter { PropertyName = "ItemId", Value = "a" }, new DataFilter { PropertyName = "Age", Value = "3" } }, dataItems, out _, out var filter));
            Assert.Equal("{ \"_id\" : \"a\", \"Age\" : 3 }", Render(filter));
            Assert.False(FilterBuilder.TryBuildFilter(new[] { new DataFilter { PropertyName = "Colour", Value = "red" } }, dataItems, out error, out _));
            Assert.Equal("Property Colour is not defined", error);
        }
    }
}
