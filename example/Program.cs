using Melmedex.DCG.HttpFactory;
using Melmedex.Tools.Common;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Linq;
using System;

// Does the back end host's part: creates the service from its settings, joins it to a web host, then fetches a URL.
var settings = new HttpFactoryServiceSettings();
var service = (Service)Activator.CreateInstance(Type.GetType(settings.ServiceType), settings);
await service.InitializeAsync();

var host = new WebHostBuilder()
    .UseKestrel()
    .ConfigureServices(services => service.ConfigureServices(services))
    .Configure(app => { })
    .Build();
service.BeforeRun(host);

var httpClient = ((HttpFactoryService)service).GetHttpClient(HttpFactoryService.DefaultInstanceName);
var reply = await httpClient.GetExtendedJsonObjectAsync<JToken>(args[0], args.Length > 1 ? args[1] : null, true);
Console.WriteLine(reply);
