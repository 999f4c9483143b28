using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SolleRia
{
    public sealed partial class MetaConnectionClient
    {
        /// <summary>
        /// Asks the connection service's health endpoint whether it is up. Only a 200 whose body
        /// reports status "ok" and the expected service name counts; it proves reachability only,
        /// not any account's sign-in or permissions.
        /// </summary>
        public static async Task<Dictionary<string, object>> CheckServiceAsync(MetaBrokerConfig config, CancellationToken token = default(CancellationToken))
        {
            var health = await new MetaBrokerHttpTransport().SendAsync("GET",
                new Uri(new Uri(config.BaseUrl), "/healthz"),
                new Dictionary<string, string>(), null, token);
            if (health.StatusCode != 200)
                throw new InvalidOperationException("The connection service is not ready. Check its address or retry after it starts.");
            var response = new System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(health.Body) as Dictionary<string, object>;
            object statusValue, serviceValue;
            if (response == null || !response.TryGetValue("status", out statusValue) ||
                Convert.ToString(statusValue) != "ok" || !response.TryGetValue("service", out serviceValue) ||
                Convert.ToString(serviceValue) != "mivitro-connection-broker")
                throw new InvalidOperationException("This address did not return the expected connection service health response.");
            return response;
        }
    }
}
