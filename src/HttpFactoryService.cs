/*
 * Registers one named HttpClient per configured entry, each with its own server-certificate check,
 * then hands out clients from IHttpClientFactory. ConfigureServices takes an IServiceCollection,
 * and BeforeRun takes the built IWebHost and stores its service provider. GetHttpClient uses the
 * factory only after that provider is stored; before then it returns one shared plain HttpClient.
 * Client names match case-insensitively, and unknown names fall back to the Default entry.
 */
using Melmedex.Rsm.Utilities;
using Melmedex.Tools.Common;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Melmedex.DCG.HttpFactory
{
    public class HttpFactoryService : Service
    {
        protected HttpFactoryServiceSettings _settings;
        private IServiceProvider _serviceProvider;
        private IHttpClientFactory _clientFactory;

        public const string DefaultInstanceName = "Default";

        /// <summary>
        /// Static, so every instance shares this bypass client; it is created on first use.
        /// </summary>
        private static HttpClient _noProviderHttpClient;

        public HttpFactoryService(HttpFactoryServiceSettings settings) : base(settings)
        {
            _settings = settings;
        }
        public override async Task InitializeAsync()
        {
            await base.InitializeAsync();
        }

        public override void ConfigureServices(object context)
        {
            Console.WriteLine("Configuring HttpFactoryService");
            // Rejects a missing list, or one without an entry named Default in any casing, because
            // GetHttpClient falls back to that entry.
            if (_settings.HttpClients == null
                || !_settings.HttpClients.Any(x => x.ClientName.Equals(HttpFactoryService.DefaultInstanceName, StringComparison.InvariantCultureIgnoreCase)))
            {
                Console.Error.WriteLine("Error Configuring HttpFactoryService");
                throw new ArgumentException("HttpFactoryService: Must define at least the 'Default' Http client");
            }

            IServiceCollection collection = context as IServiceCollection;
            foreach (var client in _settings.HttpClients)
            {
                Console.WriteLine("    HttpClient: " + client.ClientName);
                // The handler lambda captures the per-iteration foreach variable, so each handler
                // checks certificates against its own client's settings.
                collection.AddHttpClient(client.ClientName)
                    .ConfigurePrimaryHttpMessageHandler(() =>
                    {
                        return new HttpClientHandler
                        {
                            ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                            {
                                if (client.SslCertValidation == false)
                                {
                                    return true;
                                }

                                if (client.SslCertThumbsToAlwaysAccept != null
                                && client.SslCertThumbsToAlwaysAccept.Any(x => cert.GetCertHashString().Equals(x, StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    return true;
                                }


                                if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                                {
                                    return true;
                                }

                                return false;
                            }
                        };
                    });

            }

        }

        public override void BeforeRun(object context)
        {
            var host = context as Microsoft.AspNetCore.Hosting.IWebHost;
            _serviceProvider = host.Services;

        }
        public override IEnumerable<Type> GetServicesRequired()
        {
            yield break;
        }

        public HttpClient GetHttpClient(string apiName)
        {
            // With no provider yet, a lazily created static client is returned and a warning is
            // logged on every call. That client has none of the configured certificate rules.
            if(_serviceProvider == null)
            {
                if (_noProviderHttpClient == null) {
                    _noProviderHttpClient = new HttpClient();
                }
                LogService.Warn("HttpClientFactory installed but being bypassed.");
                return _noProviderHttpClient;
            }
            if (_clientFactory == null)
            {

                // Resolved once and cached for later calls; GetService returns null if no factory
                // is registered.
                _clientFactory = _serviceProvider.GetService(typeof(IHttpClientFactory)) as IHttpClientFactory;
            }


            // Matches case-insensitively, then passes the stored name on: GetHttpClient("default")
            // creates the client registered as "Default". An unlisted name such as "reports" falls
            // through to the Default entry below.
            if (_settings.HttpClients.Any(x => x.ClientName.Equals(apiName, StringComparison.InvariantCultureIgnoreCase)))
            {
                HttpClientInstance instance = _settings.HttpClients.First(x => x.ClientName.Equals(apiName, StringComparison.InvariantCultureIgnoreCase));
                return _clientFactory.CreateClient(instance.ClientName ?? "");
            }

            var defaultInstance = _settings.HttpClients.First(x => x.ClientName.Equals(HttpFactoryService.DefaultInstanceName, StringComparison.InvariantCultureIgnoreCase));

            return _clientFactory.CreateClient(defaultInstance.ClientName);

        }
    }


}
