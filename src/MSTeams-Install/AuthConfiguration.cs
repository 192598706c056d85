/*
 * Loads the client credentials for app-only Graph authentication from a JSON file by parsing it
 * into a JObject and mapping its fields onto AuthConfiguration's three string properties by name.
 */
using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net.Http.Headers;

namespace MSTeams_Install
{
    public class AuthConfiguration
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TenantId { get; set; }
    }

    public static class ConfigurationReader
    {
        public static AuthConfiguration ReadAuthConfiguration(string configFilePath)
        {
            using (StreamReader file = File.OpenText(configFilePath))
            using (JsonTextReader reader = new JsonTextReader(file))
            {
                // The cast requires the file's root to be a JSON object, so an array or scalar
                // root throws InvalidCastException.
                JObject o2 = (JObject)JToken.ReadFrom(reader);
                return o2.ToObject<AuthConfiguration>();
            }
        }
    }
}
