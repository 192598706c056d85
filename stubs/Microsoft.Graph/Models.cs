// Stand-in for the Microsoft.Graph v4 models and collection pages that MSTeams-Install uses.
using System.Collections.Generic;

namespace Microsoft.Graph
{
    /// <summary>
    /// Only Id and Mail, where the Graph User model has many more properties.
    /// </summary>
    public class User
    {
        public string Id { get; set; }
        public string Mail { get; set; }
    }

    public class UserScopeTeamsAppInstallation
    {
        public string Id { get; set; }
        public TeamsAppDefinition TeamsAppDefinition { get; set; }
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class TeamsAppDefinition
    {
        public string DisplayName { get; set; }
    }

    public class Chat
    {
        public string Id { get; set; }
    }

    public class ChatMessage
    {
        public ItemBody Body { get; set; }
    }

    public class ItemBody
    {
        public string Content { get; set; }
    }

    public interface IGraphServiceUsersCollectionPage : IEnumerable<User>
    {
        IDictionary<string, object> AdditionalData { get; }
        UsersRequest NextPageRequest { get; }
    }

    public interface IUserTeamworkInstalledAppsCollectionPage : IEnumerable<UserScopeTeamsAppInstallation>
    {
    }

    internal class GraphServiceUsersCollectionPage : List<User>, IGraphServiceUsersCollectionPage
    {
        public IDictionary<string, object> AdditionalData { get; } = new Dictionary<string, object>();
        public UsersRequest NextPageRequest { get; set; }
    }

    internal class UserTeamworkInstalledAppsCollectionPage : List<UserScopeTeamsAppInstallation>, IUserTeamworkInstalledAppsCollectionPage
    {
    }
}
