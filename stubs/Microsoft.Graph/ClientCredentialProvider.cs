// Stand-in for Microsoft.Graph.Auth's ClientCredentialProvider, which is not served here.
// Azure AD, the sign-in service, can't be reached: it asks for no token, and marks each request
// with a bearer value naming the application (its ClientId).
using Microsoft.Identity.Client;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Microsoft.Graph.Auth
{
    public class ClientCredentialProvider : IAuthenticationProvider
    {
        private readonly IConfidentialClientApplication application;

        public ClientCredentialProvider(IConfidentialClientApplication confidentialClientApplication)
        {
            application = confidentialClientApplication;
        }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            // The secret is never checked here, unlike real sign-in.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", application.AppConfig.ClientId);
            return Task.CompletedTask;
        }
    }
}
