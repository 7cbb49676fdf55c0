/*
 * Tests HttpFactoryService against a real Kestrel host on loopback. The fixture makes a
 * self-signed localhost certificate, registers three named clients with different certificate
 * policies, starts the host and then calls BeforeRun, in the same order as the example program;
 * one host serves every test in the class. Its handler echoes the method, Authorization, body and
 * X-Pre header as JSON, answers /fail with a 500 and answers /error with a JSON error object. The
 * tests drive the DcgHttpExtensions helpers through the default client and check what reaches the
 * server and what comes back.
 */
using Melmedex.DCG.HttpFactory;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MongoDB.Bson;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Melmedex.DCG.HttpFactory.Tests
{
    /// <summary>
    /// Shape of the echoed JSON; Auth and Pre are empty strings when the request lacks those
    /// headers.
    /// </summary>
    public record Echo(string Method, string Auth, string Body, string Pre);

    // A Kestrel host on loopback joined to HttpFactoryService as the back end's host joins it.
    public sealed class HostFixture : IDisposable
    {
        public X509Certificate2 Certificate { get; }
        public HttpFactoryService Service { get; }
        public IWebHost Host { get; }
        public string Http { get; }
        public string Https { get; }

        public HostFixture()
        {
            // Disposed when the constructor ends; the certificate returned by CreateSelfSigned
            // carries the private key that Kestrel needs for HTTPS.
            using var rsa = RSA.Create(2048);
            // Valid from a day back to a day ahead, so small clock differences cannot make it not
            // yet valid; it chains to no trusted root, which is what lets the tests tell the
            // client policies apart.
            Certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Three policies: the default client turns validation off, Strict keeps ordinary
            // validation, and Thumb accepts this certificate by its SHA-1 thumbprint in lowercase
            // hex.
            Service = new HttpFactoryService(new HttpFactoryServiceSettings
            {
                HttpClients = new List<HttpClientInstance>
                {
                    new HttpClientInstance { ClientName = HttpFactoryService.DefaultInstanceName, SslCertValidation = false },
                    new HttpClientInstance { ClientName = "Strict" },
                    new HttpClientInstance { ClientName = "Thumb", SslCertThumbsToAlwaysAccept = new List<string> { Certificate.GetCertHashString().ToLowerInvariant() } },
                }
            });
            Host = new WebHostBuilder()
                .UseKestrel(options =>
                {
                    // Port 0 lets the OS pick free ports so runs do not clash; the first endpoint
                    // is plain HTTP and the second is HTTPS with the self-signed certificate.
                    options.Listen(IPAddress.Loopback, 0);
                    options.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(Certificate));
                })
                .ConfigureServices(services => Service.ConfigureServices(services))
                .Configure(app => app.Run(Reply))
                .Build();
            // Started before the addresses are read, because ports chosen through port 0 are known
            // only once Kestrel has bound them.
            Host.Start();
            Service.BeforeRun(Host);
            var addresses = Host.ServerFeatures.Get<IServerAddressesFeature>().Addresses;
            Http = addresses.First(a => a.StartsWith("http:"));
            Https = addresses.First(a => a.StartsWith("https:"));
        }

        /// <summary>
        /// /fail and /error give fixed replies for the error-path tests; any other path echoes the
        /// request as an Echo.
        /// </summary>
        private static async Task Reply(HttpContext context)
        {
            var request = context.Request;
            if (request.Path == "/fail")
            {
                // Non-JSON 500 reply, used by the test that passes true as the last argument and
                // expects null.
                context.Response.StatusCode = 500;
                await context.Response.WriteAsync("failed");
                return;
            }
            if (request.Path == "/error")
            {
                // Status 200 with error and fullerror fields; the post test expects an exception
                // whose message starts with the fullerror text.
                await context.Response.WriteAsync("{\"error\":\"bad\",\"fullerror\":\"full error text\"}");
                return;
            }
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            // The Authorization header comes back whole, for example "Bearer tok".
            var echo = new Echo(request.Method, request.Headers.Authorization.ToString(), body, request.Headers["X-Pre"].ToString());
            await context.Response.WriteAsync(JsonConvert.SerializeObject(echo));
        }

        /// <summary>
        /// xUnit calls this once after all tests in the class have run; disposing the host stops it
        /// and frees its ports.
        /// </summary>
        public void Dispose()
        {
            Host.Dispose();
        }
    }

    public class HttpFactoryTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture _host;
        private readonly HttpClient _client;

        public HttpFactoryTests(HostFixture host)
        {
            _host = host;
            // The default client has validation off; these tests use plain HTTP in any case.
            _client = host.Service.GetHttpClient(HttpFactoryService.DefaultInstanceName);
        }

        [Fact]
        public void NamedClients_RequireDefault_AndAreBypassedBeforeRun()
        {
            // ConfigureServices is expected to reject a client list without DefaultInstanceName
            // and also a null list.
            var noDefault = new HttpFactoryService(new HttpFactoryServiceSettings { HttpClients = new List<HttpClientInstance> { new HttpClientInstance { ClientName = "Other" } } });
            Assert.Throws<ArgumentException>(() => noDefault.ConfigureServices(new ServiceCollection()));
            var noClients = new HttpFactoryService(new HttpFactoryServiceSettings { HttpClients = null });
            Assert.Throws<ArgumentException>(() => noClients.ConfigureServices(new ServiceCollection()));

            // Before the host is joined, the default name and an unknown name are expected to give
            // the same client instance.
            var notRunning = new HttpFactoryService(new HttpFactoryServiceSettings());
            Assert.Same(notRunning.GetHttpClient(HttpFactoryService.DefaultInstanceName), notRunning.GetHttpClient("Other"));
        }

        /// <summary>
        /// Calls the HTTPS endpoint: only Strict should refuse the self-signed certificate, Thumb
        /// accepts it by thumbprint, the default client has validation off, and an unknown name is
        /// expected to succeed too.
        /// </summary>
        [Theory]
        [InlineData("Strict", false)]
        [InlineData("Thumb", true)]
        [InlineData(HttpFactoryService.DefaultInstanceName, true)]
        [InlineData("NotInSettings", true)]
        public async Task CertificatePolicy_IsThatOfTheNamedClient(string clientName, bool accepted)
        {
            var client = _host.Service.GetHttpClient(clientName);
            var succeeded = true;
            try
            {
                // A rejected certificate surfaces as HttpRequestException, and a status code alone
                // does not throw, so only the TLS handshake decides the outcome.
                await client.GetAsync(_host.Https + "/");
            }
            catch (HttpRequestException)
            {
                succeeded = false;
            }
            Assert.Equal(accepted, succeeded);
        }

        [Fact]
        public void CreateQueryString_EscapesValues()
        {
            var query = DcgHttpExtensions.CreateQueryString(new Dictionary<string, string> { { "q", "a b&c" }, { "n", "1" } });
            // Values are percent-escaped (space becomes %20 and & becomes %26), pairs keep
            // insertion order, and every pair, the last included, ends with &.
            Assert.Equal("?q=a%20b%26c&n=1&", query);
        }

        [Fact]
        public void DeserializeJsonWithExceptionInfo_NamesTypeAndData()
        {
            // A JSON object cannot become a List<int>, so the helper is expected to throw a plain
            // Exception naming the target type and quoting the input.
            var ex = Assert.Throws<Exception>(() => DcgHttpExtensions.DeserializeJsonWithExceptionInfo<List<int>>("{\"a\":1}"));
            Assert.Contains(typeof(List<int>).ToString(), ex.Message);
            Assert.Contains("{\"a\":1}", ex.Message);
        }

        [Fact]
        public async Task GetAndDelete_SendMethodAndToken()
        {
            var get = await _client.GetExtendedJsonObjectAsync<Echo>(_host.Http + "/echo", "tok");
            // The second argument is sent as a Bearer token.
            Assert.Equal(("GET", "Bearer tok"), (get.Method, get.Auth));
            var delete = await _client.DeleteExtendedJsonObjectAsync<Echo>(_host.Http + "/echo", "tok");
            Assert.Equal(("DELETE", "Bearer tok"), (delete.Method, delete.Auth));
            // With an empty token the server sees no Authorization value.
            var anonymous = await _client.GetExtendedJsonObjectAsync<Echo>(_host.Http + "/echo", "");
            Assert.Equal("", anonymous.Auth);
        }

        [Fact]
        public async Task PostJson_SendsObjectAndReadsReply()
        {
            // The anonymous object is serialized as JSON, and the echo shows the exact body text.
            var echo = await _client.PostExtendedJsonObjectAsync<Echo, object>(_host.Http + "/echo", "tok", new { A = 1 });
            Assert.Equal(("POST", "Bearer tok", "{\"A\":1}"), (echo.Method, echo.Auth, echo.Body));

            var document = new BsonDocument("a", 1);
            var bson = await _client.PostExtendedJsonObjectAsync<Echo, BsonDocument>(_host.Http + "/echo", "tok", document);
            // For a BsonDocument the body is a JSON string holding document.ToJson(), so the test
            // unwraps one level of string encoding before comparing.
            Assert.Equal(document.ToJson(), JsonConvert.DeserializeObject<string>(bson.Body));

            var ex = await Assert.ThrowsAsync<Exception>(() => _client.PostExtendedJsonObjectAsync<List<string>, object>(_host.Http + "/error", "tok", new { A = 1 }));
            Assert.StartsWith("full error text", ex.Message);

            // With the final flag set to true, the 500 reply gives null rather than an exception.
            Assert.Null(await _client.PostExtendedJsonObjectAsync<Echo, object>(_host.Http + "/fail", "tok", new { A = 1 }, true));
        }

        [Fact]
        public async Task PostJson_ReturnsResponse_AndPostBson_ReturnsDocument()
        {
            // Without a result type, the raw HttpResponseMessage comes back for the caller to
            // read.
            var response = await _client.PostExtendedJsonObjectAsync(_host.Http + "/echo", "tok", new { A = 1 });
            var echo = JsonConvert.DeserializeObject<Echo>(await response.Content.ReadAsStringAsync());
            Assert.Equal(("POST", "Bearer tok", "{\"A\":1}"), (echo.Method, echo.Auth, echo.Body));

            // The BSON variant returns the reply as a BsonDocument, so Echo's properties are read
            // as fields.
            var document = await _client.PostExtendedBsonObjectAsync(_host.Http + "/echo", "tok", new { A = 1 });
            Assert.Equal("POST", document["Method"].AsString);
            Assert.Equal("{\"A\":1}", document["Body"].AsString);
        }

        [Fact]
        public async Task PreAction_HeaderReachesServer()
        {
            // Runs on the request message before it is sent, so headers added here reach the
            // server, as Pre shows.
            Action<HttpRequestMessage> preAction = message => message.Headers.Add("X-Pre", "set");
            var get = await _client.GetExtendedAsync(_host.Http + "/echo", "tok", preAction);
            var getEcho = JsonConvert.DeserializeObject<Echo>(await get.Content.ReadAsStringAsync());
            Assert.Equal(("GET", "set"), (getEcho.Method, getEcho.Pre));

            // The given HttpContent is sent unchanged, so the body arrives as "raw" and is not
            // JSON-encoded.
            var post = await _client.PostExtendedAsync(_host.Http + "/echo", "tok", new StringContent("raw"), preAction);
            var postEcho = JsonConvert.DeserializeObject<Echo>(await post.Content.ReadAsStringAsync());
            Assert.Equal(("POST", "set", "raw"), (postEcho.Method, postEcho.Pre, postEcho.Body));
        }
    }
}
