/*
 * Drives the running service over HTTP through the shared ServiceFixture and checks the replies of
 * Insert, InsertMany, Update, Delete and GetBySQLFilter. All tests share one service and database
 * through the "service" collection, so records outlive each test; tests that count records scope
 * them with a fresh GUID city or id. Commands are judged by StatusCode (0 on success, 1 on
 * refusal) and the first ErrorMessages entry. Reads go through SelectAsync, which posts the query
 * text to GetBySQLFilter as u1 with admin and appuser unless another caller is given.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.PlatformDataService.Tests
{
    /// <summary>
    /// Insert, InsertMany, Update, Delete and GetBySQLFilter through the running service.
    /// </summary>
    [Collection("service")]
    public class RecordJobsTests
    {
        /// <summary>
        /// The one fixture xUnit creates for the collection, injected into every test class that
        /// names it.
        /// </summary>
        private readonly ServiceFixture service;

        public RecordJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        private async Task<JToken> SelectAsync(string text, string userId = "u1", string roles = "admin,appuser")
        {
            // On success the reply carries lower-case results and totalRecordCount.
            return await this.service.QueryAsync("GetBySQLFilter", new { Text = text }, userId, roles);
        }

        [Fact]
        public async Task Insert_stores_the_record_with_default_security_and_a_change_log()
        {
            // Inserted by u7 with no security given, so the read rights checked next are the
            // defaults: u7's id and the admin role.
            var id = await this.service.InsertPersonAsync(new { Name = "Insa", Age = 41, City = "Bergen" }, "u7");

            var security = await this.service.QueryAsync("GetRowLevelSecurity", new { EntityName = "Person", ItemId = id });
            var record = security["Results"][0];
            Assert.Equal(new[] { "u7" }, record["IdsAllowedToRead"].ToObject<string[]>());
            Assert.Equal(new[] { "admin" }, record["RolesAllowedToRead"].ToObject<string[]>());

            // Filtered to change type 0 and asked for as u7, exactly one log must come back,
            // created by u7.
            var logs = await this.service.QueryAsync("GetChangeLogs", new { EntityName = "Person", EntityId = id, ChangeTypes = new[] { 0 } }, "u7");
            Assert.Single(logs);
            Assert.Equal("u7", logs[0].Value<string>("CreatedBy"));
        }

        /// <summary>
        /// Rows cover, in order: an existing ItemId, an unregistered entity, a guest without write
        /// rights, a tag with a non-letter character, a tag with no TagValidators entry, and the
        /// vip tag the fixture registers with a validator type that does not exist.
        /// </summary>
        [Theory]
        [InlineData("Person", "{\"ItemId\":\"dup-1\",\"Name\":\"A\",\"Language\":\"EN\",\"Tags\":[\"person\"]}", "admin", "Item Id already exists")]
        [InlineData("Planet", "{\"ItemId\":\"x-1\",\"Language\":\"EN\",\"Tags\":[\"person\"]}", "admin", "Entity Planet not registered.")]
        [InlineData("Person", "{\"ItemId\":\"x-2\",\"Language\":\"EN\",\"Tags\":[\"person\"]}", "guest", "You are not allowed write in entity: Person")]
        [InlineData("Person", "{\"ItemId\":\"x-3\",\"Language\":\"EN\",\"Tags\":[\"per$on\"]}", "admin", "One ore more invalid character found in tag some of your tag names.Use only alphaneumaric English letters.")]
        [InlineData("Person", "{\"ItemId\":\"x-4\",\"Language\":\"EN\",\"Tags\":[\"unknown\"]}", "admin", "No tag registration found for TagName: unknown that AppliesToEntity: Person in tenant: tenant1. Are you missing tag validator entry in collection TagValidators?")]
        [InlineData("Person", "{\"ItemId\":\"x-5\",\"Language\":\"EN\",\"Tags\":[\"vip\"]}", "admin", "No tag validator instance of type:  found for TagName: vip that AppliesToEntity: Person in tenant: tenant1.")]
        public async Task Insert_refuses_a_mistake_with_its_message(string entityName, string json, string roles, string message)
        {
            // Stores dup-1 before each row so the duplicate case has a record to collide with;
            // after the first row this insert is itself refused as a duplicate, and its reply is
            // not checked.
            await this.service.CommandAsync("Insert", new { EntityName = "Person", JsonString = "{\"ItemId\":\"dup-1\",\"Name\":\"A\",\"Language\":\"EN\",\"Tags\":[\"person\"]}" });

            // Entity, body and roles come from the row; the user stays u1.
            var reply = await this.service.CommandAsync("Insert", new { EntityName = entityName, JsonString = json }, roles: roles);

            Assert.Equal(1, reply.Value<int>("StatusCode"));
            Assert.Equal(message, reply["ErrorMessages"][0].Value<string>());
        }

        [Fact]
        public async Task InsertMany_stores_each_record_and_gathers_the_errors()
        {
            // A GUID city tags this test's records, so the count below ignores records other tests
            // left behind.
            var city = Guid.NewGuid().ToString("N");
            var reply = await this.service.CommandAsync("InsertMany", new
            {
                InsertCommands = new[]
                {
                    new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{city}-1\",\"City\":\"{city}\",\"Language\":\"EN\",\"Tags\":[\"person\"]}}" },
                    new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{city}-2\",\"City\":\"{city}\",\"Language\":\"EN\",\"Tags\":[\"person\"]}}" },
                    new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{city}-3\",\"City\":\"{city}\",\"Tags\":[\"person\"]}}" }
                }
            });

            // The third command has no Language; only its error comes back while the other two are
            // stored, so one failure does not stop the batch.
            Assert.Equal(new[] { "'Language' must not be empty." }, reply["ErrorMessages"].ToObject<string[]>());
            var found = await this.SelectAsync($"select<ItemId> from<Person> where<City= __eql({city})> pageNumber=<0> pageSize=<10>");
            // Two of three found confirms that only the invalid record was skipped.
            Assert.Equal(2, found.Value<int>("totalRecordCount"));
        }

        [Fact]
        public async Task Update_changes_the_fields_and_their_mirrors_and_copies_tracked_fields_to_children()
        {
            // The person is the parent; the address, connected with lives-at, is the child whose
            // OwnerName starts as a copy of the person's Name.
            var personId = await this.service.InsertPersonAsync(new { Name = "Old Name", Age = 20 });
            var addressId = await this.service.LivesAtAsync(personId, new { Street = "Main", OwnerName = "Old Name" });

            // Only ItemId and Name are sent, so the update must leave Age at 20.
            var reply = await this.service.CommandAsync("Update", new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{personId}\",\"Name\":\"New Name\"}}" });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            var person = await this.SelectAsync($"select<Name,Age> from<Person> where<ItemId= __eql({personId})> pageNumber=<0> pageSize=<1>");
            Assert.Equal("New Name", person["results"][0].Value<string>("Name"));
            Assert.Equal(20, person["results"][0].Value<int>("Age"));
            // GetDistinct over NameMirror with the person's filter gives one group whose _id is
            // the lower-cased new name, showing the update rewrote the mirror too.
            var mirror = await this.service.QueryAsync("GetDistinct", new { EntityName = "Person", DistinctPropertyName = "NameMirror", FilterQuery = $"select<ItemId> from<Person> where<ItemId= __eql({personId})> pageNumber=<0> pageSize=<1>" });
            Assert.Equal("new name", mirror["results"][0].Value<string>("_id"));
            // The child's OwnerName now matches the parent's new Name without the test touching
            // the address.
            var address = await this.SelectAsync($"select<OwnerName> from<Address> where<ItemId= __eql({addressId})> pageNumber=<0> pageSize=<1>");
            Assert.Equal("New Name", address["results"][0].Value<string>("OwnerName"));
        }

        /// <summary>
        /// Rows: an undeclared property is rejected by name; u2 cannot reach u1's record; an id
        /// that does not exist gets the same message as missing rights.
        /// </summary>
        [Theory]
        [InlineData("{\"ItemId\":\"upd-1\",\"Colour\":\"red\"}", "u1", "Supplied josn string contains one or more properties which is not defined by the primary entity.Found = [\"Colour\"]")]
        [InlineData("{\"ItemId\":\"upd-1\",\"Name\":\"B\"}", "u2", "Item doesn't exist or you don't have enough permission")]
        [InlineData("{\"ItemId\":\"upd-none\",\"Name\":\"B\"}", "u1", "Item doesn't exist or you don't have enough permission")]
        public async Task Update_refuses_a_mistake_with_its_message(string json, string userId, string message)
        {
            // Inserted by u1 with default security, so u2 has no rights on it; after the first run
            // the insert is refused as a duplicate and the record stays.
            await this.service.CommandAsync("Insert", new { EntityName = "Person", JsonString = "{\"ItemId\":\"upd-1\",\"Name\":\"A\",\"Language\":\"EN\",\"Tags\":[\"person\"]}" });

            // Runs with only the appuser role, so admin rights play no part in these refusals.
            var reply = await this.service.CommandAsync("Update", new { EntityName = "Person", JsonString = json }, userId, "appuser");

            // StartsWith allows text after the expected message.
            Assert.StartsWith(message, reply["ErrorMessages"][0].Value<string>());
        }

        [Fact]
        public async Task Delete_removes_the_record_for_a_caller_with_delete_rights_only()
        {
            var id = await this.service.InsertPersonAsync(new { Name = "Del" });
            var json = $"{{\"ItemId\":\"{id}\",\"Language\":\"EN\",\"Tags\":[\"person\"]}}";

            // The refusal is tried first, while the record still exists, and the admin delete
            // follows.
            var refused = await this.service.CommandAsync("Delete", new { EntityName = "Person", JsonString = json }, "u2", "appuser");
            var deleted = await this.service.CommandAsync("Delete", new { EntityName = "Person", JsonString = json });

            Assert.Equal("Not Enough Permission to Delete", refused["ErrorMessages"][0].Value<string>());
            Assert.Equal(0, deleted.Value<int>("StatusCode"));
            var found = await this.SelectAsync($"select<Name> from<Person> where<ItemId= __eql({id})> pageNumber=<0> pageSize=<1>");
            // A total of zero on the admin's own read confirms removal.
            Assert.Equal(0, found.Value<int>("totalRecordCount"));
        }

        [Fact]
        public async Task GetBySQLFilter_returns_a_page_of_readable_fields_with_the_total()
        {
            var city = Guid.NewGuid().ToString("N");
            // Cleo at 17 falls below the Age filter, so three of the four match.
            foreach (var (name, age) in new[] { ("Cleo", 17), ("Bea", 30), ("Abe", 45), ("Dan", 60) })
            {
                await this.service.InsertPersonAsync(new { Name = name, Age = age, City = city });
            }

            // Sorted by Name descending the matches are Dan, Bea, Abe; with two per page,
            // pageNumber 1 is the second page and holds only Abe, so page numbers count from 0.
            var page = await this.SelectAsync($"select<Name,Age> from<Person> where<City= __eql({city}) __and Age= __gte(18)> Orderby<Name __desc> pageNumber=<1> pageSize=<2>");

            Assert.Equal(3, page.Value<int>("totalRecordCount"));
            Assert.Equal(new[] { "Abe" }, page["results"].Select(r => r.Value<string>("Name")));
            // u9 with only appuser sees none of u1's records, because the read filter adds the
            // caller's id and roles.
            var other = await this.SelectAsync($"select<Name> from<Person> where<City= __eql({city})> pageNumber=<0> pageSize=<10>", "u9", "appuser");
            Assert.Equal(0, other.Value<int>("totalRecordCount"));
        }

        /// <summary>
        /// Rows: CreatedBy may not be selected, Planet is not an entity, and Colour is not a Person
        /// property.
        /// </summary>
        [Theory]
        [InlineData("select<Name,CreatedBy> from<Person> where<> pageNumber=<0> pageSize=<1>", "Fields [CreatedBy] in the select list are invalid")]
        [InlineData("select<Name> from<Planet> where<> pageNumber=<0> pageSize=<1>", "Invalid entity name specified")]
        [InlineData("select<Name> from<Person> where<Colour= __eql(red)> pageNumber=<0> pageSize=<1>", "Property Colour is not defined in Person")]
        public async Task GetBySQLFilter_refuses_a_mistake_with_its_message(string text, string message)
        {
            var reply = await this.SelectAsync(text);

            // Some refusals come back under data.Errors with ErrorMessage, others under
            // errorMessages; the check reads whichever the reply has.
            var error = reply["data"] != null ? reply["data"]["Errors"][0].Value<string>("ErrorMessage") : reply["errorMessages"][0].Value<string>();
            Assert.Equal(message, error);
        }
    }
}
