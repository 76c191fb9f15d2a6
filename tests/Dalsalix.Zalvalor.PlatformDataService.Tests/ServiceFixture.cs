/*
 * Starts a node server that the service uses as its MongoDB, then the service itself, and offers
 * helpers that post JSON to the service's command and query routes. InitializeAsync walks up to
 * the folder holding stubs/mongod and copies the example seed with the database port rewritten and
 * one extra tag validator. It then starts the node server, waits for its first output line, and
 * builds and starts the app on another free port aimed at that database. Every request carries
 * tenant1 plus the caller's id and roles as headers. ServiceCollection has xUnit share one fixture
 * across the "service" collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalsalix.Zalvalor.PlatformDataService.Tests
{
    /// <summary>
    /// Starts the MongoDB stand-in with the example's seed and the service as the program builds it,
    /// both on free loopback ports, and calls the service as a signed-in admin of tenant1.
    /// </summary>
    public class ServiceFixture : IAsyncLifetime
    {
        /// <summary>
        /// Kept so DisposeAsync can kill the database process.
        /// </summary>
        private Process mongod;

        public WebApplication App { get; private set; }

        public string BaseUrl { get; private set; }

        public async Task InitializeAsync()
        {
            var root = AppContext.BaseDirectory;
            // Walks up parent folders from the test output until one holds stubs/mongod. If none
            // does, root ends as null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(root, "stubs", "mongod")))
            {
                root = Path.GetDirectoryName(root);
            }

            var mongoPort = FreePort();
            // The file name carries the port, so runs on different ports write different seed
            // files.
            var seed = Path.Combine(Path.GetTempPath(), $"seed-{mongoPort}.json");
            // Rewrites the seed's connection strings from the default port to the chosen one, so
            // tenant data points at this server.
            var seedJson = JObject.Parse(File.ReadAllText(Path.Combine(root, "example", "seed.json")).Replace("127.0.0.1:27017", $"127.0.0.1:{mongoPort}"));
            // A required tag whose validator type does not exist.
            ((JArray)seedJson["tenant1"]["TagValidators"]).Add(new JObject { ["_id"] = "vip", ["TagName"] = "vip", ["AppliesToEntity"] = "Person", ["ValidatorType"] = "NoSuchValidator", ["ValidationRequire"] = true });
            File.WriteAllText(seed, seedJson.ToString());
            this.mongod = Process.Start(new ProcessStartInfo("node", $"server.js {mongoPort} \"{seed}\"")
            {
                WorkingDirectory = Path.Combine(root, "stubs", "mongod"),
                RedirectStandardOutput = true
            });
            // Blocks until the server writes its first line, which is taken as the sign that it is
            // ready before the app connects.
            this.mongod.StandardOutput.ReadLine();

            this.BaseUrl = $"http://127.0.0.1:{FreePort()}";
            // Command-line arguments override the configuration keys of the same name;
            // StorageBaseUrl points back at this service under /storage.
            this.App = Program.Build(new[]
            {
                $"--Urls={this.BaseUrl}",
                $"--TenantRegistrationDatabaseConnectionString=mongodb://127.0.0.1:{mongoPort}",
                $"--StorageBaseUrl={this.BaseUrl}/storage"
            });
            await this.App.StartAsync();
        }

        public async Task DisposeAsync()
        {
            // Stops the app first, then kills the node process; the temporary seed file is left in
            // place.
            await this.App.StopAsync();
            this.mongod.Kill();
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick a free port, which is read back and released for the caller
            // to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Posts the body to a command or query route and reads the JSON reply.
        /// </summary>
        public async Task<JToken> PostAsync(string route, object body, string userId = "u1", string roles = "admin,appuser")
        {
            using (var client = new HttpClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{this.BaseUrl}/AppSuiteDataCore/{route}")
                {
                    Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
                };
                // The user id doubles as the user name, the tenant is fixed to tenant1, and roles
                // go as one comma-separated string.
                request.Headers.Add("X-User-Id", userId);
                request.Headers.Add("X-User-Name", userId);
                request.Headers.Add("X-Tenant-Id", "tenant1");
                request.Headers.Add("X-User-Roles", roles);
                request.Headers.Add("X-Language", "EN");
                var response = await client.SendAsync(request);
                var text = await response.Content.ReadAsStringAsync();
                // Only the HTTP status is asserted: refused commands still answer with a success
                // status and report StatusCode and ErrorMessages in the body, which callers check
                // themselves.
                Assert.True(response.IsSuccessStatusCode, $"{route}: {(int)response.StatusCode} {text}");
                return JToken.Parse(text);
            }
        }

        public Task<JToken> CommandAsync(string name, object body, string userId = "u1", string roles = "admin,appuser")
        {
            return this.PostAsync("DataManipulationCommand/" + name, body, userId, roles);
        }

        public Task<JToken> QueryAsync(string name, object body, string userId = "u1", string roles = "admin,appuser")
        {
            return this.PostAsync("DataManipulationQuery/" + name, body, userId, roles);
        }

        /// <summary>
        /// Inserts a Person with the given fields (ItemId, Language and the "person" tag added).
        /// </summary>
        public async Task<string> InsertPersonAsync(object fields, string userId = "u1")
        {
            var person = JObject.FromObject(fields);
            // An ItemId in the fields is kept, otherwise a new GUID is used; either way it is the
            // returned id.
            var id = person.Value<string>("ItemId") ?? Guid.NewGuid().ToString();
            person["ItemId"] = id;
            person["Language"] = "EN";
            // Tags the caller supplies are kept, while Language is always overwritten with EN.
            person["Tags"] = person["Tags"] ?? new JArray("person");
            var reply = await this.CommandAsync("Insert", new { EntityName = "Person", JsonString = person.ToString() }, userId);
            Assert.Equal(0, reply.Value<int>("StatusCode"));
            return id;
        }

        /// <summary>
        /// Inserts an Address with the given fields (ItemId, Language and the "address" tag added) and
        /// connects the person to it with lives-at and a new view id.
        /// </summary>
        public async Task<string> LivesAtAsync(string personId, object addressFields)
        {
            var address = JObject.FromObject(addressFields);
            var id = Guid.NewGuid().ToString();
            address["ItemId"] = id;
            address["Language"] = "EN";
            address["Tags"] = new JArray("address");
            // The address insert's reply is not checked; only the Connect reply must show
            // StatusCode 0.
            await this.CommandAsync("Insert", new { EntityName = "Address", JsonString = address.ToString() });
            // The link gets its own ItemId and a fresh DenormalizedViewId, with the person as
            // parent and the address as child.
            var reply = await this.CommandAsync("Connect", new { ParentEntityName = "Person", ParentEntityID = personId, ChildEntityName = "Address", ChildEntityID = id, ItemId = Guid.NewGuid().ToString(), Tags = new[] { "lives-at" }, DenormalizedViewId = Guid.NewGuid().ToString() });
            Assert.Equal(0, reply.Value<int>("StatusCode"));
            return id;
        }
    }

    /// <summary>
    /// Test classes marked [Collection("service")] share the one ServiceFixture and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
