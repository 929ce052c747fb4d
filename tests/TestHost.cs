using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.OrderService.Tests
{
    /// <summary>
    /// Starts the hosts on one temporary database, as they run side by side.
    /// </summary>
    public class TestHost : IDisposable
    {
        private readonly string _database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public TestHost()
        {
            UserApis = new WebApplicationFactory<UserApis.Program>().WithWebHostBuilder(UseDatabase);
            Apis = new WebApplicationFactory<Apis.Program>().WithWebHostBuilder(UseDatabase);
        }

        public WebApplicationFactory<Apis.Program> Apis { get; }

        public WebApplicationFactory<UserApis.Program> UserApis { get; }

        /// <summary>
        /// A client signed in as a new user of a new application, so that each test sees only its own rows.
        /// </summary>
        public static HttpClient SignIn<T>(WebApplicationFactory<T> factory, Guid? applicationId = null) where T : class
        {
            var client = factory.CreateClient();
            client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
            client.DefaultRequestHeaders.Add("X-User-Application-Id", (applicationId ?? Guid.NewGuid()).ToString());
            return client;
        }

        public void Dispose()
        {
            UserApis.Dispose();
            Apis.Dispose();
            File.Delete(_database);
        }

        private void UseDatabase(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(configuration => configuration.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["ConnectionStrings:OrderDb"] = "Data Source=" + _database + ";Pooling=false"
            }));
        }
    }

    public static class HttpClientExtensions
    {
        /// <summary>
        /// Sends a JSON request and answers the envelope's data, after checking the status code.
        /// </summary>
        public static async Task<JsonNode> SendAsync(this HttpClient client, string method, string url, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = body == null ? null : JsonContent.Create(body) };
            var response = await client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(expected == response.StatusCode, $"{method} {url}: {(int)response.StatusCode} {text}");
            return JsonNode.Parse(text)?["data"];
        }
    }
}
