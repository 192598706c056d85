// Stand-in for the Microsoft Graph v4 client (package Microsoft.Graph), which can't be restored here.
// Its tenant is tenant.json in the working directory (see README.md), written back at each change.
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class GraphServiceClient
    {
        private const string TenantFile = "tenant.json";
        private readonly IAuthenticationProvider authProvider;

        internal JObject Tenant { get; }

        public GraphServiceClient(IAuthenticationProvider authProvider)
        {
            this.authProvider = authProvider;
            Tenant = JObject.Parse(File.ReadAllText(TenantFile));
        }

        public UsersRequestBuilder Users => new UsersRequestBuilder(this);

        /// <summary>
        /// Sends nothing over the network, unlike the Graph client; it only has the provider set
        /// the Authorization header and throws a plain Exception when none was set, where Graph
        /// raises ServiceException.
        /// </summary>
        internal async Task SendAsync(HttpMethod method, string path)
        {
            var request = new HttpRequestMessage(method, new Uri(path, UriKind.Relative));
            await authProvider.AuthenticateRequestAsync(request);
            if (request.Headers.Authorization == null)
            {
                throw new Exception("Code: Unauthorized. Message: the request to " + path + " has no Authorization header");
            }
        }

        internal async Task<JObject> SendAsync(HttpMethod method, string userId, string path)
        {
            await SendAsync(method, "users/" + userId + "/" + path);
            return Find(Tenant["users"], userId, "user");
        }

        internal JObject App(string appId)
        {
            return Find(Tenant["teamsApps"], appId, "Teams app");
        }

        internal void Save()
        {
            File.WriteAllText(TenantFile, Tenant.ToString());
        }

        internal static JObject Find(JToken items, string id, string what)
        {
            return (JObject)items?.FirstOrDefault(x => (string)x["id"] == id)
                ?? throw new Exception("Code: NotFound. Message: " + what + " " + id + " was not found");
        }

        internal static JArray List(JObject item, string name)
        {
            return (JArray)(item[name] ??= new JArray());
        }
    }
}
