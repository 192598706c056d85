// Stand-in for the Microsoft Graph v4 request builders that MSTeams-Install calls, over the tenant in tenant.json.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    public class UsersRequestBuilder(GraphServiceClient client)
    {
        public UserRequestBuilder this[string id] => new UserRequestBuilder(client, id);
        public UsersRequest Request() => new UsersRequest(client, 0, 100, null);
    }

    public class UsersRequest(GraphServiceClient client, int skip, int top, string filter)
    {
        public UsersRequest Top(int value) => new UsersRequest(client, skip, value, filter);
        public UsersRequest Filter(string value) => new UsersRequest(client, skip, top, value);

        public async Task<IGraphServiceUsersCollectionPage> GetAsync()
        {
            await client.SendAsync(HttpMethod.Get, "users");
            var users = client.Tenant["users"].Select(x => x.ToObject<User>()).ToList();
            if (filter != null)
            {
                // Only what the CSV mode builds: startswith(mail, 'x') terms joined by " OR ".
                var terms = Regex.Split(filter, " OR ").Select(x => Regex.Match(x, @"^startswith\(mail, '((?:[^']|'')*)'\)$")).ToList();
                if (terms.Any(x => !x.Success))
                {
                    throw new Exception("Code: BadRequest. Message: unsupported filter " + filter);
                }
                var prefixes = terms.Select(x => x.Groups[1].Value.Replace("''", "'")).ToList();
                users = users.Where(u => u.Mail != null && prefixes.Any(p => u.Mail.StartsWith(p, StringComparison.OrdinalIgnoreCase))).ToList();
            }

            var page = new GraphServiceUsersCollectionPage();
            page.AddRange(users.Skip(skip).Take(top));
            page.AdditionalData["@odata.context"] = "$metadata#users";
            page.AdditionalData["responseHeaders"] = new Dictionary<string, object>();
            page.AdditionalData["statusCode"] = "OK";
            // The next link here is relative and carries $skip, where Graph gives an absolute link
            // with a $skiptoken.
            if (skip + top < users.Count)
            {
                page.AdditionalData["@odata.nextLink"] = "users?$skip=" + (skip + top);
                page.NextPageRequest = new UsersRequest(client, skip + top, top, filter);
            }
            return page;
        }
    }

    public class UserRequestBuilder(GraphServiceClient client, string userId)
    {
        public TeamworkRequestBuilder Teamwork => new TeamworkRequestBuilder(client, userId);
        public ChatsRequestBuilder Chats => new ChatsRequestBuilder(client, userId);
    }

    public class TeamworkRequestBuilder(GraphServiceClient client, string userId)
    {
        public InstalledAppsRequestBuilder InstalledApps => new InstalledAppsRequestBuilder(client, userId);
    }

    public class InstalledAppsRequestBuilder(GraphServiceClient client, string userId)
    {
        public InstalledAppRequestBuilder this[string id] => new InstalledAppRequestBuilder(client, userId, id);
        public InstalledAppsRequest Request() => new InstalledAppsRequest(client, userId, "");
    }

    public class InstalledAppsRequest(GraphServiceClient client, string userId, string expand)
    {
        public InstalledAppsRequest Expand(string value) => new InstalledAppsRequest(client, userId, value);

        public async Task<IUserTeamworkInstalledAppsCollectionPage> GetAsync()
        {
            var user = await client.SendAsync(HttpMethod.Get, userId, "teamwork/installedApps");
            var page = new UserTeamworkInstalledAppsCollectionPage();
            page.AddRange(GraphServiceClient.List(user, "installedApps").Select(x => new UserScopeTeamsAppInstallation
            {
                Id = (string)x["id"],
                TeamsAppDefinition = expand.Contains("teamsAppDefinition")
                    ? new TeamsAppDefinition { DisplayName = (string)client.App((string)x["teamsAppId"])["displayName"] }
                    : null
            }));
            return page;
        }

        // Installs the app that "teamsApp@odata.bind" names at the catalog's version, and opens the user's chat with it.
        public async Task AddAsync(UserScopeTeamsAppInstallation installation)
        {
            // Returns nothing, where Graph's AddAsync returns the created installation.
            var user = await client.SendAsync(HttpMethod.Post, userId, "teamwork/installedApps");
            var appId = ((string)installation.AdditionalData["teamsApp@odata.bind"]).Split('/').Last();
            var version = client.App(appId)["version"];
            var installedApps = GraphServiceClient.List(user, "installedApps");
            if (installedApps.Any(x => (string)x["teamsAppId"] == appId))
            {
                throw new Exception("Code: Conflict. Message: Teams app " + appId + " is already installed for user " + userId);
            }

            installedApps.Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["teamsAppId"] = appId, ["version"] = version });
            var chats = GraphServiceClient.List(user, "chats");
            if (!chats.Any(x => (string)x["teamsAppId"] == appId))
            {
                chats.Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["teamsAppId"] = appId, ["messages"] = new JArray() });
            }
            client.Save();
        }
    }

    public class InstalledAppRequestBuilder(GraphServiceClient client, string userId, string id)
    {
        public UpgradeRequestBuilder Upgrade() => new UpgradeRequestBuilder(client, userId, id);
        public InstalledAppRequest Request() => new InstalledAppRequest(client, userId, id);
    }

    public class InstalledAppRequest(GraphServiceClient client, string userId, string id)
    {
        public async Task DeleteAsync()
        {
            var user = await client.SendAsync(HttpMethod.Delete, userId, "teamwork/installedApps/" + id);
            GraphServiceClient.Find(user["installedApps"], id, "installation").Remove();
            client.Save();
        }
    }

    public class UpgradeRequestBuilder(GraphServiceClient client, string userId, string id)
    {
        public UpgradeRequest Request() => new UpgradeRequest(client, userId, id);
    }

    public class UpgradeRequest(GraphServiceClient client, string userId, string id)
    {
        public async Task PostAsync()
        {
            var user = await client.SendAsync(HttpMethod.Post, userId, "teamwork/installedApps/" + id + "/upgrade");
            var installation = GraphServiceClient.Find(user["installedApps"], id, "installation");
            installation["version"] = client.App((string)installation["teamsAppId"])["version"];
            client.Save();
        }
    }

    public class ChatsRequestBuilder(GraphServiceClient client, string userId)
    {
        public ChatRequestBuilder this[string chatId] => new ChatRequestBuilder(client, userId, chatId);
        public ChatsRequest Request() => new ChatsRequest(client, userId, null);
    }

    public class ChatsRequest(GraphServiceClient client, string userId, string filter)
    {
        public ChatsRequest Filter(string value) => new ChatsRequest(client, userId, value);

        public async Task<List<Chat>> GetAsync()
        {
            var user = await client.SendAsync(HttpMethod.Get, userId, "chats");
            // Only the filter on the chat's app.
            var match = Regex.Match(filter ?? "", @"^installedApps/any\(a:a/teamsApp/id eq '([^']*)'\)$");
            if (!match.Success)
            {
                throw new Exception("Code: BadRequest. Message: unsupported filter " + filter);
            }
            return GraphServiceClient.List(user, "chats").Where(x => (string)x["teamsAppId"] == match.Groups[1].Value)
                .Select(x => new Chat { Id = (string)x["id"] }).ToList();
        }
    }

    public class ChatRequestBuilder(GraphServiceClient client, string userId, string chatId)
    {
        public MembersRequestBuilder Members => new MembersRequestBuilder(client, userId, chatId);
        public MessagesRequestBuilder Messages => new MessagesRequestBuilder(client, userId, chatId);
    }

    public class MembersRequestBuilder(GraphServiceClient client, string userId, string chatId)
    {
        public MembersRequest Request() => new MembersRequest(client, userId, chatId);
    }

    public class MembersRequest(GraphServiceClient client, string userId, string chatId)
    {
        // A chat with an app has one member: its user.
        public async Task<List<User>> GetAsync()
        {
            var user = await client.SendAsync(HttpMethod.Get, userId, "chats/" + chatId + "/members");
            GraphServiceClient.Find(user["chats"], chatId, "chat");
            // Returns the user as a User, where Graph's chat members request gives a page of
            // ConversationMember items.
            return new List<User> { user.ToObject<User>() };
        }
    }

    public class MessagesRequestBuilder(GraphServiceClient client, string userId, string chatId)
    {
        public MessagesRequest Request() => new MessagesRequest(client, userId, chatId);
    }

    public class MessagesRequest(GraphServiceClient client, string userId, string chatId)
    {
        public async Task AddAsync(ChatMessage chatMessage)
        {
            var user = await client.SendAsync(HttpMethod.Post, userId, "chats/" + chatId + "/messages");
            // Keeps only the body's content as a string and returns nothing, where Graph stores
            // the whole message and returns the created ChatMessage.
            GraphServiceClient.List(GraphServiceClient.Find(user["chats"], chatId, "chat"), "messages").Add(chatMessage.Body.Content);
            client.Save();
        }
    }
}
