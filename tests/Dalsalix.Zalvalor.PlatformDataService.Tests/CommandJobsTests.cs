/*
 * Drives the write commands of the running data service over its command endpoint, pairing each
 * successful call with one call the service must refuse. Records are made through the shared
 * ServiceFixture and then read back with the GetBySQLFilter and GetRowLevelSecurity queries, so
 * each test checks what a command did to the store, not only its reply. Each test scopes its data
 * by fresh Guid ids, often used as a city value, because every test class in the "service"
 * collection writes to the same running service. A refused command answers StatusCode 1 with its
 * text first in ErrorMessages, while a successful one answers StatusCode 0.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.PlatformDataService.Tests
{
    /// <summary>
    /// The remaining commands through the running service, each with its harmless mistake.
    /// </summary>
    [Collection("service")]
    public class CommandJobsTests
    {
        /// <summary>
        /// One running service shared by the "service" collection, so rows written by other tests
        /// stay visible and every read here must filter by ids this test made.
        /// </summary>
        private readonly ServiceFixture service;

        public CommandJobsTests(ServiceFixture service)
        {
            this.service = service;
        }

        /// <summary>
        /// Thirty-two hex digits with no dashes (the "N" format), so the value can sit inside
        /// __eql(...) in query text without quoting.
        /// </summary>
        private static string NewId() => Guid.NewGuid().ToString("N");

        /// <summary>
        /// Builds page 0 of at most 50 rows ordered by ItemId ascending, fails the test unless
        /// errorCode is 0, and answers the results array; this query's reply uses camel-case keys,
        /// unlike the command replies read by AssertError.
        /// </summary>
        private async Task<JToken> SelectAsync(string fields, string entity, string where)
        {
            var reply = await this.service.QueryAsync("GetBySQLFilter", new { Text = $"select<{fields}> from<{entity}> where<{where}> Orderby<ItemId __asc> pageNumber=<0> pageSize=<50>" });
            Assert.Equal(0, reply.Value<int>("errorCode"));
            return reply["results"];
        }

        /// <summary>
        /// Single fails the test when the record is gone, because GetRowLevelSecurity then answers
        /// an empty Results array, which DeepDelete's checks rely on.
        /// </summary>
        private async Task<string[]> ReadersAsync(string entityName, string itemId)
        {
            var reply = await this.service.QueryAsync("GetRowLevelSecurity", new { EntityName = entityName, ItemId = itemId });
            return reply["Results"].Single()["IdsAllowedToRead"].ToObject<string[]>();
        }

        /// <summary>
        /// Only the first error message is compared, so a refusal that carries extra messages still
        /// passes.
        /// </summary>
        private static void AssertError(JToken reply, string message)
        {
            Assert.Equal(1, reply.Value<int>("StatusCode"));
            Assert.Equal(message, reply["ErrorMessages"][0].Value<string>());
        }

        /// <summary>
        /// The Insert reply is not checked; a failed insert shows up later as a failed Connect or
        /// lookup on the returned id.
        /// </summary>
        private async Task<string> InsertFileAsync()
        {
            var fileId = NewId();
            await this.service.CommandAsync("Insert", new { EntityName = "File", JsonString = $"{{\"ItemId\":\"{fileId}\",\"Language\":\"EN\",\"Tags\":[\"file\"]}}" });
            return fileId;
        }

        /// <summary>
        /// A non-null viewId asks Connect to keep a denormalized view record for the pair, as the
        /// lives-at test reads back from PersonAddressView.
        /// </summary>
        private async Task<string> ConnectAsync(string parentName, string parentId, string childName, string childId, string tag, string viewId = null)
        {
            var connectionId = NewId();
            var reply = await this.service.CommandAsync("Connect", new { ParentEntityName = parentName, ParentEntityID = parentId, ChildEntityName = childName, ChildEntityID = childId, ItemId = connectionId, Tags = new[] { tag }, DenormalizedViewId = viewId });
            Assert.Equal(0, reply.Value<int>("StatusCode"));
            return connectionId;
        }

        [Fact]
        public async Task InsertDictionary_stores_data_under_a_registered_dictionary()
        {
            var id = NewId();

            // The second call reuses the same id in the same dictionary and must be refused as a
            // duplicate; the third names Shape, which is not registered.
            var stored = await this.service.CommandAsync("InsertDictionary", new { Name = "Colour", Data = new { ItemId = id, Hex = "#f00" } });
            var again = await this.service.CommandAsync("InsertDictionary", new { Name = "Colour", Data = new { ItemId = id } });
            var unknown = await this.service.CommandAsync("InsertDictionary", new { Name = "Shape", Data = new { ItemId = id } });

            Assert.Equal(0, stored.Value<int>("StatusCode"));
            AssertError(again, "ItemId is already exists");
            AssertError(unknown, "Dictionary Name is not registered");
        }

        [Fact]
        public async Task UpdateWithFilter_changes_every_matching_record()
        {
            // Both people get the same fresh city, so the filter text below matches exactly these
            // two records.
            var city = NewId();
            await this.service.InsertPersonAsync(new { Name = "A", Age = 1, City = city });
            await this.service.InsertPersonAsync(new { Name = "B", Age = 2, City = city });
            var text = $"select<ItemId> from<Person> where<City= __eql({city})> pageNumber=<0> pageSize=<10>";

            var reply = await this.service.CommandAsync("UpdateWithFilter", new { EntityName = "Person", JsonString = "{\"Age\":77}", Text = text });
            // Colour is not a Person property; only the start of the refusal text is compared.
            var mistake = await this.service.CommandAsync("UpdateWithFilter", new { EntityName = "Person", JsonString = "{\"Colour\":\"red\"}", Text = text });
            // Age is valid here, but the tag unknown is not registered for Person in tenant1, so
            // the whole update is refused.
            var invalid = await this.service.CommandAsync("UpdateWithFilter", new { EntityName = "Person", JsonString = "{\"Age\":5,\"Tags\":[\"unknown\"]}", Text = text });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            // Checked after all three calls: both ages are still 77, so neither refused update
            // wrote anything, not even the valid Age 5 of the third call.
            Assert.Equal(new[] { 77, 77 }, (await this.SelectAsync("Age", "Person", $"City= __eql({city})")).Select(r => r.Value<int>("Age")));
            Assert.StartsWith("Supplied josn string contains one or more properties", mistake["ErrorMessages"][0].Value<string>());
            AssertError(invalid, "No tag registration found for TagName: unknown that AppliesToEntity: Person in tenant: tenant1. Are you missing tag validator entry in collection TagValidators?");
        }

        [Fact]
        public async Task Upsert_inserts_new_records_with_default_security_and_merges_existing_ones()
        {
            var city = NewId();
            var existing = await this.service.InsertPersonAsync(new { Name = "Old", Age = 5, City = city });
            var added = NewId();
            // One element carries an existing id and is merged to Name Merged with Age 6; the
            // other carries a new id and is inserted.
            var json = new JArray(
                new JObject { ["ItemId"] = existing, ["Name"] = "Merged", ["Age"] = 6, ["City"] = city, ["Language"] = "EN", ["Tags"] = new JArray("person") },
                new JObject { ["ItemId"] = added, ["Name"] = "New", ["Age"] = 7, ["City"] = city, ["Language"] = "EN", ["Tags"] = new JArray("person") }).ToString();

            // Sent as u4, so the inserted record gets u4 as its only reader, while the merged
            // record keeps u1 from its first insert, as the two ReadersAsync checks show.
            var reply = await this.service.CommandAsync("Upsert", new { EntityName = "Person", JsonString = json }, "u4");
            // Planet is not a registered entity, so even an empty array is refused.
            var mistake = await this.service.CommandAsync("Upsert", new { EntityName = "Planet", JsonString = "[]" });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            // Sorting the names makes the check independent of the query's ItemId order, since
            // both ids are random.
            Assert.Equal(new[] { "Merged", "New" }, (await this.SelectAsync("Name", "Person", $"City= __eql({city})")).Select(r => r.Value<string>("Name")).OrderBy(n => n));
            Assert.Equal(new[] { "u4" }, await this.ReadersAsync("Person", added));
            Assert.Equal(new[] { "u1" }, await this.ReadersAsync("Person", existing));
            AssertError(mistake, "Entity Planet not registered.");
        }

        [Fact]
        public async Task DeleteByFilter_removes_the_records_matching_the_data_filters()
        {
            var city = NewId();
            await this.service.InsertPersonAsync(new { Name = "A", City = city });
            await this.service.InsertPersonAsync(new { Name = "B", City = city });

            var reply = await this.service.CommandAsync("DeleteByFilter", new { EntityName = "Person", Filters = new[] { new { PropertyName = "City", Value = city } } });
            // The identical second call finds nothing left to delete, which also shows the first
            // call removed both records.
            var mistake = await this.service.CommandAsync("DeleteByFilter", new { EntityName = "Person", Filters = new[] { new { PropertyName = "City", Value = city } } });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Empty(await this.SelectAsync("Name", "Person", $"City= __eql({city})"));
            AssertError(mistake, "No item found to delete...");
        }

        [Fact]
        public async Task DeepDelete_removes_the_root_its_related_records_and_their_connections()
        {
            var personId = await this.service.InsertPersonAsync(new { Name = "Root" });
            var fileId = await this.InsertFileAsync();
            // The photo connection links the person as parent to the file as child; the Relations
            // list below tells DeepDelete to follow photo from Person to File.
            var connectionId = await this.ConnectAsync("Person", personId, "File", fileId, "photo");

            var reply = await this.service.CommandAsync("DeepDelete", new
            {
                RootEntity = new { EntityName = "Person", ItemId = personId },
                Relations = new[] { new { TagName = "photo", ParentEntityName = "Person", ChildEntityName = "File" } }
            });
            // A root id that matches no record is refused with a permission message, not a
            // not-found message.
            var mistake = await this.service.CommandAsync("DeepDelete", new { RootEntity = new { EntityName = "Person", ItemId = NewId() }, Relations = new object[0] });
            // A two-way relation: each record is walked once.
            var cyclePersonId = await this.service.InsertPersonAsync(new { Name = "Cycle" });
            var cycleFileId = await this.InsertFileAsync();
            var toFile = await this.ConnectAsync("Person", cyclePersonId, "File", cycleFileId, "photo");
            // The reverse connection closes a loop: Person to File under photo, then File back to
            // Person under the same tag.
            var toPerson = await this.ConnectAsync("File", cycleFileId, "Person", cyclePersonId, "photo");
            var cycle = await this.service.CommandAsync("DeepDelete", new
            {
                RootEntity = new { EntityName = "Person", ItemId = cyclePersonId },
                Relations = new[] { new { TagName = "photo", ParentEntityName = "Person", ChildEntityName = "File" }, new { TagName = "photo", ParentEntityName = "File", ChildEntityName = "Person" } }
            });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal(0, cycle.Value<int>("StatusCode"));
            // A deleted record leaves no row-level security entry, so an empty Results array is
            // how this loop checks that each of the seven records, connections included, is gone.
            foreach (var (entity, id) in new[] { ("Person", personId), ("File", fileId), ("Connection", connectionId), ("Person", cyclePersonId), ("File", cycleFileId), ("Connection", toFile), ("Connection", toPerson) })
            {
                Assert.Empty((await this.service.QueryAsync("GetRowLevelSecurity", new { EntityName = entity, ItemId = id }))["Results"]);
            }

            AssertError(mistake, "Entity Person is not allowed to delete by this request context");
        }

        [Fact]
        public async Task MarkedToDelete_marks_records_by_ids_and_by_filter_query()
        {
            var city = NewId();
            var byId = await this.service.InsertPersonAsync(new { Name = "A", City = city });
            var byQuery = await this.service.InsertPersonAsync(new { Name = "B", City = city });

            // The first call marks one person by id; the second marks the other through a filter
            // query that matches its name and the fresh city.
            await this.service.CommandAsync("MarkedToDelete", new { EntityName = "Person", ItemIds = new[] { byId } });
            await this.service.CommandAsync("MarkedToDelete", new { EntityName = "Person", FilterQuery = $"select<ItemId> from<Person> where<Name= __eql(B) __and City= __eql({city})>" });
            // Neither ItemIds nor FilterQuery is given, so there is nothing to mark and the
            // command is refused.
            var mistake = await this.service.CommandAsync("MarkedToDelete", new { EntityName = "Person" });

            // The marks show only through their effect: a plain Delete of either marked record is
            // refused for lack of permission.
            foreach (var id in new[] { byId, byQuery })
            {
                var delete = await this.service.CommandAsync("Delete", new { EntityName = "Person", JsonString = $"{{\"ItemId\":\"{id}\",\"Language\":\"EN\",\"Tags\":[\"person\"]}}" });
                AssertError(delete, "Not Enough Permission to Delete");
            }

            AssertError(mistake, "One or more item ids are require when FilterQuery is not specified");
        }

        [Fact]
        public async Task Connect_with_a_view_config_stores_the_view_and_Disconnect_removes_it()
        {
            var city = NewId();
            var personId = await this.service.InsertPersonAsync(new { Name = "Vera" });
            var addressId = NewId();
            await this.service.CommandAsync("Insert", new { EntityName = "Address", JsonString = $"{{\"ItemId\":\"{addressId}\",\"City\":\"{city}\",\"Language\":\"EN\",\"Tags\":[\"address\"]}}" });

            // The view id makes Connect store a PersonAddressView record with Person_Name taken
            // from the person and Address_City from the address, which the next line finds by the
            // fresh city.
            var connectionId = await this.ConnectAsync("Person", personId, "Address", addressId, "lives-at", NewId());
            var view = await this.SelectAsync("Person_Name,Address_City", "PersonAddressView", $"Address_City= __eql({city})");
            // The child id names no File record, so Connect is refused.
            var unknownChild = await this.service.CommandAsync("Connect", new { ParentEntityName = "Person", ParentEntityID = personId, ChildEntityName = "File", ChildEntityID = "nofile", ItemId = NewId(), Tags = new[] { "photo" } });
            // Address lists no connectable entities, so it accepts any child.
            await this.ConnectAsync("Address", addressId, "File", await this.InsertFileAsync(), "photo");
            // Disconnect removes the connection together with its view record, so the later select
            // on the city is empty and a second Disconnect of the same id is refused.
            var disconnected = await this.service.CommandAsync("Disconnect", new { ItemId = connectionId });
            var again = await this.service.CommandAsync("Disconnect", new { ItemId = connectionId });

            Assert.Equal("Vera", view.Single().Value<string>("Person_Name"));
            AssertError(unknownChild, "No entity found for Entity File id nofile");
            Assert.Equal(0, disconnected.Value<int>("StatusCode"));
            Assert.Empty(await this.SelectAsync("Person_Name", "PersonAddressView", $"Address_City= __eql({city})"));
            AssertError(again, "Connection does not exist");
        }

        [Fact]
        public async Task ChangeSecurityPermission_lets_the_creator_change_the_lists()
        {
            var id = await this.service.InsertPersonAsync(new { Name = "Own" });

            var reply = await this.service.CommandAsync("ChangeSecurityPermission", new { EntityName = "Person", ItemId = id, IdsAllowedToRead = new[] { "u1", "u3" } });
            // Sent as u2, who did not create the record, so the change is refused; the first call,
            // by the creator, replaces the readers with u1 and u3.
            var mistake = await this.service.CommandAsync("ChangeSecurityPermission", new { EntityName = "Person", ItemId = id, IdsAllowedToRead = new[] { "u2" } }, "u2");

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal(new[] { "u1", "u3" }, await this.ReadersAsync("Person", id));
            AssertError(mistake, "You can only update your data");
        }

        [Fact]
        public async Task ChangeSecurityPermissionBySqlQuery_changes_every_matching_record()
        {
            var city = NewId();
            var first = await this.service.InsertPersonAsync(new { Name = "A", City = city });
            var second = await this.service.InsertPersonAsync(new { Name = "B", City = city });

            // Every record the query selects, here both people in the fresh city, gets u8 as its
            // only reader.
            var reply = await this.service.CommandAsync("ChangeSecurityPermissionBySqlQuery", new { SqlQuery = $"select<ItemId> from<Person> where<City= __eql({city})>", IdsAllowedToRead = new[] { "u8" } });
            // Without SqlQuery the command is refused.
            var mistake = await this.service.CommandAsync("ChangeSecurityPermissionBySqlQuery", new { IdsAllowedToRead = new[] { "u8" } });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal(new[] { "u8" }, await this.ReadersAsync("Person", first));
            Assert.Equal(new[] { "u8" }, await this.ReadersAsync("Person", second));
            AssertError(mistake, "SqlQuery should not be null or empty");
        }

        [Fact]
        public async Task ChangeSecurityPermissionWithRowLevelSecurity_archives_the_old_lists()
        {
            var id = await this.service.InsertPersonAsync(new { Name = "Arch" });
            var reference = NewId();

            // IsArchiveRequired makes the command keep the old lists in an
            // EntitySecurityPermissionsArchive record under the given ReferenceId, which the test
            // reads back below.
            var reply = await this.service.CommandAsync("ChangeSecurityPermissionWithRowLevelSecurity", new { EntityName = "Person", ItemId = id, IdsAllowedToRead = new[] { "u6" }, ReferenceId = reference, IsArchiveRequired = true });
            // A random id matches no record, so there is nothing to update.
            var mistake = await this.service.CommandAsync("ChangeSecurityPermissionWithRowLevelSecurity", new { EntityName = "Person", ItemId = NewId(), IdsAllowedToRead = new[] { "u6" } });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal(new[] { "u6" }, await this.ReadersAsync("Person", id));
            var archive = (await this.SelectAsync("ForItemId,ForIdsAllowedToRead", "EntitySecurityPermissionsArchive", $"ReferenceId= __eql({reference})")).Single();
            Assert.Equal(id, archive.Value<string>("ForItemId"));
            // The archive holds the readers from before the change, u1, while the record itself
            // now lists only u6.
            Assert.Equal(new[] { "u1" }, archive["ForIdsAllowedToRead"].ToObject<string[]>());
            AssertError(mistake, "No item found to update");
        }

        [Fact]
        public async Task ChangeOwnership_replaces_ids_on_the_records_owned_through_connection_tags()
        {
            var city = NewId();
            var personId = await this.service.InsertPersonAsync(new { Name = "Owner", City = city });
            var fileId = await this.InsertFileAsync();
            await this.ConnectAsync("Person", personId, "File", fileId, "photo");
            var query = $"select<ItemId> from<Person> where<City= __eql({city})>";

            // IdsAllowedToRead maps an old id to a new one: u1 becomes u5 on the roots the query
            // selects (IncludeRoots) and on records reached through photo connections, here the
            // file.
            var reply = await this.service.CommandAsync("ChangeOwnership", new { EntityQuery = query, IncludeRoots = true, OwnershipTree = new[] { new { ParentTag = "photo", ChildTag = "photo" } }, IdsAllowedToRead = new JObject { ["u1"] = "u5" } });
            // Without an OwnershipTree the command is refused.
            var mistake = await this.service.CommandAsync("ChangeOwnership", new { EntityQuery = query });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal(new[] { "u5" }, await this.ReadersAsync("Person", personId));
            Assert.Equal(new[] { "u5" }, await this.ReadersAsync("File", fileId));
            AssertError(mistake, "Ownership tree is require");
        }

        [Fact]
        public async Task AnonymizeData_overwrites_the_configured_fields_of_owned_records()
        {
            var city = NewId();
            await this.service.InsertPersonAsync(new { Name = "Secret", City = city });
            var settings = new[] { new { EntityName = "Person", PropertyNameValues = new[] { new { Name = "Name", Value = "***" } } } };

            // With IncludeRoots and an empty ownership tree, only the records the query selects
            // are changed, each getting Name overwritten with ***.
            var reply = await this.service.CommandAsync("AnonymizeData", new { EntityQuery = $"select<ItemId> from<Person> where<City= __eql({city})>", IncludeRoots = true, OwnershipTree = new object[0], AnonymizationSettings = settings });
            // Settings alone, with no EntityQuery, are refused.
            var mistake = await this.service.CommandAsync("AnonymizeData", new { AnonymizationSettings = settings });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            Assert.Equal("***", (await this.SelectAsync("Name", "Person", $"City= __eql({city})")).Single().Value<string>("Name"));
            AssertError(mistake, "Enitity query is require");
        }

        [Fact]
        public async Task Vary_increases_and_decreases_an_integer_and_refuses_an_overflow()
        {
            var id = await this.service.InsertPersonAsync(new { Name = "Count", Age = 30 });

            // Operation 0 adds and 1 subtracts: 30 + 5 = 35, then 35 - 12 = 23.
            await this.service.CommandAsync("Vary", new { EntityName = "Person", ItemId = id, Field = "Age", Value = 5, Operation = 0 });
            await this.service.CommandAsync("Vary", new { EntityName = "Person", ItemId = id, Field = "Age", Value = 12, Operation = 1 });
            // 23 + int.MaxValue is beyond int range, so the command is refused and Age stays 23;
            // the assertion below runs after this call and checks that.
            var overflow = await this.service.CommandAsync("Vary", new { EntityName = "Person", ItemId = id, Field = "Age", Value = int.MaxValue, Operation = 0 });

            Assert.Equal(23, (await this.SelectAsync("Age", "Person", $"ItemId= __eql({id})")).Single().Value<int>("Age"));
            AssertError(overflow, "Increment operation failed due to integer overflow");
        }

        [Fact]
        public async Task ExportEntityData_writes_the_records_as_csv_to_the_storage()
        {
            var city = NewId();
            // Bo's birth time is 23:30 UTC on 1 January; with TimezoneOffset 60 it becomes 00:30
            // on 2 January, so the file shows 1990-01-02, while Al's midnight gives 1985-06-15.
            await this.service.InsertPersonAsync(new { Name = "Bo", City = city, BirthDate = new DateTime(1990, 1, 1, 23, 30, 0, DateTimeKind.Utc) });
            await this.service.InsertPersonAsync(new { Name = "Al", City = city, BirthDate = new DateTime(1985, 6, 15, 0, 0, 0, DateTimeKind.Utc) });
            var fileId = NewId();

            // The column template renames BirthDate to Born in the header and formats it as
            // yyyy-MM-dd; Name has no template and keeps its own name.
            var reply = await this.service.CommandAsync("ExportEntityData", new
            {
                FileId = fileId,
                FileNameWithExtension = "people.csv",
                EntityName = "Person",
                FilterQuery = $"select<Name,BirthDate> from<Person> where<City= __eql({city})> Orderby<Name __asc> pageNumber=<0> pageSize=<10>",
                ColumnTemplates = new[] { new { ColumnName = "BirthDate", AlliesName = "Born", ColumnType = 1, Format = "yyyy-MM-dd" } },
                DataSeparator = ";",
                NewLineSeparator = "\n",
                TimezoneOffset = 60
            });
            // No FileId is given, so validation refuses the command before any export.
            var mistake = await this.service.CommandAsync("ExportEntityData", new { EntityName = "Person", FilterQuery = "select<Name> from<Person>", DataSeparator = ";" });

            Assert.Equal(0, reply.Value<int>("StatusCode"));
            // The file is fetched through the running service's storage route, so the expected
            // text is the whole CSV: ; between fields, \n after every row including the last, and
            // rows in Name order.
            using (var client = new HttpClient())
            {
                Assert.Equal("Name;Born\nAl;1985-06-15\nBo;1990-01-02\n", await client.GetStringAsync($"{this.service.BaseUrl}/storage/{fileId}"));
            }

            AssertError(mistake, "'File Id' must not be empty.");
        }
    }
}
