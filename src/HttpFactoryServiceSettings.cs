/*
 * Settings for HttpFactoryService: a list of named client entries, each with a
 * certificate-validation switch and a list of thumbprints accepted regardless of policy errors.
 */
using Melmedex.Tools.Common;
using System.Collections.Generic;

namespace Melmedex.DCG.HttpFactory
{
    public class HttpFactoryServiceSettings : ServiceSettings
    {

        /// <summary>
        /// The default list holds only the Default client, with validation on and one
        /// always-accepted thumbprint. A replacement list must keep a Default entry, or
        /// ConfigureServices throws.
        /// </summary>
        public List<HttpClientInstance> HttpClients { get; set; } = new List<HttpClientInstance>
        {
            new HttpClientInstance{
                ClientName = HttpFactoryService.DefaultInstanceName,
                SslCertValidation = true,
                SslCertThumbsToAlwaysAccept = new List<string>{"d7e6d637c3ac064c5b5e6e5297c1cc71c4b2acb4"}
            }
        };
        public HttpFactoryServiceSettings()
        {
            Type = typeof(HttpFactoryService).GetTypeAndAssemblyName();
            ServiceType = typeof(HttpFactoryService).GetTypeAndAssemblyName();
        }
    }

    public class HttpClientInstance
    {
        public string ClientName { get; set; }
        /// <summary>
        /// New entries validate certificates and accept no extra thumbprints unless configured
        /// otherwise.
        /// </summary>
        public bool SslCertValidation { get; set; } = true;
        public List<string> SslCertThumbsToAlwaysAccept { get; set; } = new List<string>();
    }
}
