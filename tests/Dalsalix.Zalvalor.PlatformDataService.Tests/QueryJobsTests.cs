/*
 * Runs the remaining read queries of the service over its query endpoint, pairing one answered
 * call with one refused call, and at the end calls two typed query handlers straight from the
 * service's own container. Data is made with the fixture's insert and connect helpers and scoped
 * by fresh Guid ids or cities, so counts are not disturbed by other tests sharing the "service"
 * collection. Reply shapes differ from query to query (camel-case or Pascal-case keys, Results or
 * results, different error fields), so each assertion reads its reply by that query's own keys.
 * ErrorOf hides the differences among the error shapes.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.GraphQL.Entity;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.PlatformDataService.DataStructures;
using Dalsalix.Zalvalor.PlatformDataService.Queries;
using Dalsalix.Zalvalor.PlatformDataService.QueryHandlers;
using Dalsalix.Zalvalor.PlatformDataService.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.PlatformDataService.Tests
{
    /// <summary>
    /// The remaining queries through the running service, and the two in-process calls through
    /// the service's own container.
    /// </summary>
    [Collection("service")]
    public class QueryJobsTests
    {
        private readonly ServiceFixture service;

        public QueryJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// The message of whichever error shape the handler answers with.
        /// </summary>
        private static string ErrorOf(JToken reply)
        {
            // The places are tried in a fixed order and the first one present wins, so a reply
            // with data.Errors is read from there even if it also has other error fields.
            return (reply["data"]?["Errors"]?[0]?["ErrorMessage"] ?? reply["errorMessages"]?[0] ?? reply["ErrorMessages"]?[0] ?? reply["Item2"]?[0] ?? reply["errorMessage"]).Value<string>();
        }

        /// <summary>
        /// Three people in a new city, aged 30, 40 and 50 on 2020-01-01.
        /// </summary>
        private async Task<string> PeopleAsync()
        {
            // Ages are 2020 minus the birth year: Ann 30, Bob 40, Cid 50, which sum to 120 and
            // average 40, the figures the aggregate and age tests assert.
            var city = NewId();
            foreach (var (name, year) in new[] { ("Ann", 1990), ("Bob", 1980), ("Cid", 1970) })
            {
                await this.service.InsertPersonAsync(new { Name = name, Age = 2020 - year, City = city, BirthDate = new DateTime(year, 1, 1, 0, 0, 0, DateTimeKind.Utc) });
            }

            return city;
        }

        private async Task<(string personId, string fileId, string connectionId)> PhotoAsync()
        {
            // A person connected as parent to a new file under the photo tag; all three ids are
            // answered for the tests to check against.
            var personId = await this.service.InsertPersonAsync(new { Name = "Pic" });
            var fileId = NewId();
            var connectionId = NewId();
            await this.service.CommandAsync("Insert", new { EntityName = "File", JsonString = $"{{\"ItemId\":\"{fileId}\",\"Language\":\"EN\",\"Tags\":[\"file\"]}}" });
            await this.service.CommandAsync("Connect", new { ParentEntityName = "Person", ParentEntityID = personId, ChildEntityName = "File", ChildEntityID = fileId, ItemId = connectionId, Tags = new[] { "photo" } });
            return (personId, fileId, connectionId);
        }

        [Fact]
        public async Task GetFilteredComplex_answers_from_data_filters()
        {
            var city = await this.PeopleAsync();

            // City narrows the set to the three people; the two Name filters admit Ann or Cid, so
            // filters on one property act as alternatives, and SortOrder 1 orders by Name
            // descending, giving Cid then Ann.
            var reply = await this.service.QueryAsync("GetFilteredComplex", new { EntityName = "Person", Fields = new[] { "Name" }, OrderBy = "Name", SortOrder = 1, DataFilters = new[] { new { PropertyName = "City", Value = city }, new { PropertyName = "Name", Value = "Ann" }, new { PropertyName = "Name", Value = "Cid" } } });
            // Planet is not a registered entity.
            var mistake = await this.service.QueryAsync("GetFilteredComplex", new { EntityName = "Planet", Fields = new[] { "Name" } });

            Assert.Equal(new[] { "Cid", "Ann" }, reply["results"].Select(r => r.Value<string>("Name")));
            Assert.Equal("Invalid entity name specified", ErrorOf(mistake));
        }

        [Fact]
        public async Task FullTextSearch_finds_records_and_view_documents_by_text_score()
        {
            var city = NewId();
            await this.service.InsertPersonAsync(new { Name = "Ann Lee", City = city });
            var personId = await this.service.InsertPersonAsync(new { Name = "Lee", City = "Elsewhere" });
            // LivesAtAsync ties this person, who lives Elsewhere, to an address in the fresh city,
            // so the city word can reach that person only through the view document.
            await this.service.LivesAtAsync(personId, new { City = city });

            // Ann Lee matches both words and Lee only one, yet both are found, and Ann Lee comes
            // first.
            var people = await this.service.QueryAsync("FullTextSearch", new { EntityName = "Person", SearchText = $"lee {city}", Text = "select<Name> from<Person> where<> pageNumber=<0> pageSize=<10>" });
            var views = await this.service.QueryAsync("FullTextSearch", new { EntityName = "PersonAddressView", SearchText = city, Text = "select<Person_Name> from<PersonAddressView> where<> pageNumber=<0> pageSize=<10>" });
            // select<*> is refused; without page settings the text still fails on the select list.
            var mistake = await this.service.QueryAsync("FullTextSearch", new { EntityName = "Person", SearchText = city, Text = "select<*> from<Person> where<>" });

            Assert.Equal(2, people.Value<int>("TotalRecordCount"));
            // Full-text results are lists of Key/Value pairs rather than objects, so the Name
            // entry is found by its key.
            Assert.Equal(new[] { "Ann Lee", "Lee" }, people["Results"].Select(r => r.Single(kv => kv.Value<string>("Key") == "Name").Value<string>("Value")));
            Assert.Equal("Lee", views["Results"].Single().Single(kv => kv.Value<string>("Key") == "Person_Name").Value<string>("Value"));
            Assert.StartsWith("\"<*>\" in the GetBySQLFilter is no longer supported", ErrorOf(mistake));
        }

        [Fact]
        public async Task GetConnections_answers_the_callers_connections_with_parent_and_child()
        {
            var (personId, fileId, _) = await this.PhotoAsync();
            await this.service.LivesAtAsync(personId, new { City = "Oslo" });
            var filters = new[] { new { PropertyName = "ParentEntityID", Value = personId } };

            // The count of 3 takes in the photo connection and the connections LivesAtAsync made
            // for this person.
            var plain = await this.service.QueryAsync("GetConnections", new { DataFilters = filters });
            // Expanded children carry only the listed field Person_Name and their ItemId, so the
            // address child's City Oslo is not returned and IdsAllowedToRead is left out of every
            // child.
            var expanded = await this.service.QueryAsync("GetConnections", new { DataFilters = filters, ExpandParent = true, ParentEntityFields = new[] { "Name" }, ExpandChild = true, ChildEntityFields = new[] { "Person_Name" } });
            // Caller u9 with the appuser role reads none of these connections.
            var stranger = await this.service.QueryAsync("GetConnections", new { DataFilters = filters }, "u9", "appuser");
            // Colour is not a Connection property.
            var mistake = await this.service.QueryAsync("GetConnections", new { DataFilters = new[] { new { PropertyName = "Colour", Value = "red" } } });

            Assert.Equal(3, plain.Value<int>("totalRecordCount"));
            Assert.Equal("Pic", expanded["results"][0]["Parent"].Value<string>("Name"));
            Assert.Contains(fileId, expanded["results"].Select(r => r["Child"].Value<string>("ItemId")));
            Assert.Contains("Pic", expanded["results"].Select(r => r["Child"].Value<string>("Person_Name")));
            Assert.DoesNotContain("Oslo", expanded["results"].Select(r => r["Child"].Value<string>("City")));
            Assert.All(expanded["results"], r => Assert.Null(r["Child"].Value<JArray>("IdsAllowedToRead")));
            Assert.Equal(0, stranger.Value<int>("totalRecordCount"));
            Assert.Equal("Property Colour is not defined", ErrorOf(mistake));
        }

        [Fact]
        public async Task GetConnectionsBySqlFilter_answers_from_query_text()
        {
            var (personId, fileId, _) = await this.PhotoAsync();

            // Tags= __in(photo) keeps only the photo connection of this person, leaving a single
            // row.
            var reply = await this.service.QueryAsync("GetConnectionsBySqlFilter", new { Text = $"select<ParentEntityID,ChildEntityID> from<Connection> where<ParentEntityID= __eql({personId}) __and Tags= __in(photo)> pageNumber=<0> pageSize=<10>" });
            // __like is not an accepted operator.
            var mistake = await this.service.QueryAsync("GetConnectionsBySqlFilter", new { Text = "select<ParentEntityID> from<Connection> where<ParentEntityID= __like(x)>" });

            Assert.Equal(fileId, reply["results"].Single().Value<string>("ChildEntityID"));
            Assert.Equal("Invalid Operator", ErrorOf(mistake));
        }

        [Fact]
        public async Task GetRowLevelSecurity_answers_a_records_lists()
        {
            // Inserted as u3, who becomes the only id allowed to update, while delete is given to
            // the admin role.
            var id = await this.service.InsertPersonAsync(new { Name = "Rls" }, "u3");

            var reply = await this.service.QueryAsync("GetRowLevelSecurity", new { EntityName = "Person", ItemId = id });
            // An unknown id answers an empty Results array rather than an error.
            var unknown = await this.service.QueryAsync("GetRowLevelSecurity", new { EntityName = "Person", ItemId = NewId() });

            Assert.Equal(new[] { "u3" }, reply["Results"][0]["IdsAllowedToUpdate"].ToObject<string[]>());
            Assert.Equal(new[] { "admin" }, reply["Results"][0]["RolesAllowedToDelete"].ToObject<string[]>());
            Assert.Empty(unknown["Results"]);
        }

        [Fact]
        public async Task GetAggregateSum_and_GetAverage_answer_per_group()
        {
            var city = await this.PeopleAsync();
            var filter = $"select<City,Age> from<Person> where<City= __eql({city})>";

            // Age summed per City over the fresh city: 30 + 40 + 50 = 120, and the group's Value
            // is the city.
            var sum = await this.service.QueryAsync("GetAggregateSum", new { EntityName = "Person", GroupByFieldName = "City", AggregateFieldName = "Age", PageLimit = 10, FilterQuery = filter });
            // The average of the three ages, 40, comes back in the Count field of Data.
            var average = await this.service.QueryAsync("GetAverage", new { EntityName = "Person", GroupByFieldName = "City", DistinctPropertyName = "Age", FilterQuery = filter });
            // Neither mistake has a FilterQuery; Name is text, so it is refused as a sum field and
            // as an average property.
            var sumMistake = await this.service.QueryAsync("GetAggregateSum", new { EntityName = "Person", GroupByFieldName = "City", AggregateFieldName = "Name", PageLimit = 10 });
            var averageMistake = await this.service.QueryAsync("GetAverage", new { EntityName = "Person", GroupByFieldName = "City", DistinctPropertyName = "Name" });
            // Without a group field the filtered set forms one group: TotalCount 1 and Sum 120.
            var ungrouped = await this.service.QueryAsync("GetAggregateSum", new { EntityName = "Person", AggregateFieldName = "Age", PageLimit = 10, FilterQuery = filter });
            // Grouping by Age gives three groups of one; PageLimit 2 with PageNumber 1 is the
            // second page, which holds only the third group, 50, as a string.
            var byAge = await this.service.QueryAsync("GetAggregateSum", new { EntityName = "Person", GroupByFieldName = "Age", AggregateFieldName = "Age", PageLimit = 2, PageNumber = 1, FilterQuery = filter });

            Assert.Equal(120, sum["Results"].Single().Value<int>("Sum"));
            Assert.Equal(city, sum["Results"].Single().Value<string>("Value"));
            Assert.Equal(1, ungrouped.Value<int>("TotalCount"));
            Assert.Equal(120, ungrouped["Results"].Single().Value<int>("Sum"));
            Assert.Equal(3, byAge.Value<int>("TotalCount"));
            Assert.Equal("50", byAge["Results"].Single().Value<string>("Value"));
            Assert.Equal(40, average["Data"].Single().Value<int>("Count"));
            Assert.Equal("Aggregate field named Name must be a numeric type", ErrorOf(sumMistake));
            Assert.Equal("property is invalid type", ErrorOf(averageMistake));
        }

        [Fact]
        public async Task GetAverageAge_answers_the_average_age_in_years()
        {
            var city = await this.PeopleAsync();

            // On 2020-06-01 the three are 30, 40 and 50 whole years old, since their 1 January
            // birthdays have passed, so the average is 40.
            var reply = await this.service.QueryAsync("GetAverageAge", new { EntityName = "Person", PropertyName = "BirthDate", ForDate = new DateTime(2020, 6, 1), FilterQuery = $"select<BirthDate> from<Person> where<City= __eql({city})>" });
            // Reading CreatedBy through this query is refused.
            var mistake = await this.service.QueryAsync("GetAverageAge", new { EntityName = "Person", PropertyName = "CreatedBy", ForDate = new DateTime(2020, 6, 1) });

            Assert.Equal(40, reply["Results"].Single().Value<int>("Average"));
            Assert.Equal("Reading provided property CreatedBy is not allowed", ErrorOf(mistake));
        }

        [Fact]
        public async Task GetChangeLogs_answers_the_entries_of_a_readable_record()
        {
            var id = await this.service.InsertPersonAsync(new { Name = "Log", Age = 1 });
            // ChangeTypes 1 selects exactly one entry, the update, and its Data JSON holds the new
            // Age 2.
            await this.service.CommandAsync("Update", new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{id}\",\"Age\":2}}" });

            var updates = await this.service.QueryAsync("GetChangeLogs", new { EntityName = "Person", EntityId = id, ChangeTypes = new[] { 1 } });
            // u9 as appuser cannot read the record, so no entries come back even with change type
            // 0 included.
            var stranger = await this.service.QueryAsync("GetChangeLogs", new { EntityName = "Person", EntityId = id, ChangeTypes = new[] { 0, 1 } }, "u9", "appuser");
            // Without ChangeTypes the reply is a validation entry keyed by the field name instead
            // of an error message.
            var mistake = await this.service.QueryAsync("GetChangeLogs", new { EntityName = "Person", EntityId = id });

            Assert.Equal(2, JObject.Parse(updates.Single().Value<string>("Data")).Value<int>("Age"));
            Assert.Empty(stranger);
            Assert.Equal("ChangeTypes require", mistake.Single().Value<string>("ChangeTypes"));
        }

        [Fact]
        public async Task GetDistinct_and_GetDistinctCount_answer_values_with_their_counts()
        {
            var city = await this.PeopleAsync();
            // A second Ann makes the counts Ann 2, Bob 1, Cid 1.
            await this.service.InsertPersonAsync(new { Name = "Ann", City = city });
            var filter = $"select<Name> from<Person> where<City= __eql({city})>";

            var distinct = await this.service.QueryAsync("GetDistinct", new { EntityName = "Person", DistinctPropertyName = "Name", FilterQuery = filter });
            // SortOrder 1 reverses the default ascending order of the distinct values.
            var descending = await this.service.QueryAsync("GetDistinct", new { EntityName = "Person", DistinctPropertyName = "Name", SortOrder = 1, FilterQuery = filter });
            // Three distinct names give totalRecordCount 3, while PageLimit 2 on page 0 answers
            // two of them, Ann among them with count 2.
            var counted = await this.service.QueryAsync("GetDistinctCount", new { EntityName = "Person", GroupByFieldName = "Name", PageLimit = 2, PageNumber = 0, FilterQuery = filter });
            var distinctMistake = await this.service.QueryAsync("GetDistinct", new { EntityName = "Person", DistinctPropertyName = "Colour" });
            // An unknown field is refused by both queries, each with its own message.
            var countMistake = await this.service.QueryAsync("GetDistinctCount", new { EntityName = "Person", GroupByFieldName = "Colour", PageLimit = 2 });

            Assert.Equal(new[] { ("Ann", 2), ("Bob", 1), ("Cid", 1) }, distinct["results"].Select(r => (r.Value<string>("_id"), r.Value<int>("count"))));
            Assert.Equal(new[] { "Cid", "Bob", "Ann" }, descending["results"].Select(r => r.Value<string>("_id")));
            Assert.Equal(3, counted.Value<int>("totalRecordCount"));
            Assert.Equal(2, counted["data"].Count());
            Assert.Equal(2, counted["data"].Single(d => d.Value<string>("Value") == "Ann").Value<int>("Count"));
            Assert.Equal("Data property does not exist", ErrorOf(distinctMistake));
            Assert.Equal("No field named Colour found for entity Person.", ErrorOf(countMistake));
        }

        [Fact]
        public async Task GetResource_answers_the_url_of_the_file_connected_under_a_tag()
        {
            var (personId, fileId, _) = await this.PhotoAsync();

            // The URL belongs to the file connected under photo and points at the running
            // service's /storage route.
            var reply = await this.service.QueryAsync("GetResource", new { EntityName = "Person", ItemId = personId, Tag = "photo" });
            // No file is connected under avatar.
            var mistake = await this.service.QueryAsync("GetResource", new { EntityName = "Person", ItemId = personId, Tag = "avatar" });

            Assert.Equal($"{this.service.BaseUrl}/storage/{fileId}", reply.Value<string>("url"));
            Assert.Equal("No file can be resolved with provided query parameters", ErrorOf(mistake));
        }

        [Fact]
        public async Task The_generic_handlers_answer_typed_results_in_process()
        {
            var (personId, fileId, connectionId) = await this.PhotoAsync();
            // The handlers come from the running app's container and are called without HTTP, so
            // no headers carry the caller; RunAs supplies it instead.
            var services = this.service.App.Services;
            var caller = new SecurityContext { UserId = "u1", TenantId = "tenant1", Roles = new[] { "admin" } };
            GetBySqlFilterQueryResult<File> files = null;
            GetBySqlFilterQueryResult<File> mistake = null;
            GetConnectionsQueryResult<Connection> connections = null;

            // The calls block with GetResult inside RunAs because RunAs restores the previous
            // context as soon as the action returns, so work awaited after it would run without
            // this caller.
            HeaderSecurityContextProvider.RunAs(caller, () =>
            {
                var bySql = services.GetRequiredService<GenericGetBySqlFilterQueryHandler>();
                // CreatedBy comes back typed on File as u1, the default caller PhotoAsync inserted
                // the file as.
                files = bySql.HandleAsync<File>(new GetBySqlFilterQuery { Text = $"select<ItemId,CreatedBy> from<File> where<ItemId= __eql({fileId})> pageNumber=<0> pageSize=<5>" }).GetAwaiter().GetResult();
                // Name is not a File field, so the typed result carries the refusal in
                // ErrorMessages instead of throwing.
                mistake = bySql.HandleAsync<File>(new GetBySqlFilterQuery { Text = "select<Name> from<File> where<> pageNumber=<0> pageSize=<5>" }).GetAwaiter().GetResult();
                connections = services.GetRequiredService<GetTypedConnectionsQueryHandler>().HandleAsync<Connection>(new GetConnectionsQuery { DataFilters = new[] { new DataFilter { PropertyName = "ParentEntityID", Value = personId } } }).GetAwaiter().GetResult();
            });

            Assert.Equal("u1", files.Results.Single().CreatedBy);
            Assert.Equal("Fields [Name] in the select list are invalid", mistake.ErrorMessages.Single());
            Assert.Equal(connectionId, connections.Results.Single().ItemId);
        }
    }
}
