/*
 * Runs an interactive console session that installs a Teams app for Microsoft Graph users or acts
 * on users who already have it. Main authenticates with client credentials from config.json and
 * reads the installation and upgrade choices from the console. It then passes pages of users to
 * InstallAppForUsers: either all directory users page by page, or the users matched by filter for
 * each CSV batch. That method applies the domain filter and a retry prompt for each user, then
 * calls InstallAppForUser. InstallAppForUser installs the app when it is absent, and otherwise
 * upgrades, deletes, skips or posts a chat message according to the upgrade mode. The menu methods
 * must run first because they set the static domain, csvFilePath and message fields that later
 * steps read.
 */
using Microsoft.Graph;
using Microsoft.Graph.Auth;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Graph_InstallTeamsApp
{
    internal class Program
    {
        /// <summary>
        /// Running count of users seen across all pages and batches, skipped ones included, which
        /// appears as the user number in every log line.
        /// </summary>
        static int usersProcessed = 0;

        // Teams apps's guid (known by user)
        private static string brainstormAppId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// Page size passed to Top for the all-users query.
        /// </summary>
        private static int usersCount = 999;
        private static int initialPage = 1;
        private static string domain;
        private static int batchSizeCSV = 15;
        private static string csvFilePath;
        private static string message;

        /// <summary>
        /// Static, so a single log file is created when Program is first used and is shared by all
        /// methods until Main's finally block disposes it.
        /// </summary>
        private static Logger logger = new Logger();

        static async Task Main(string[] args)
        {
            try
            {
                logger.Log("Starting authentication... ");
                var authConfig = MSTeams_Install.ConfigurationReader.ReadAuthConfiguration("config.json");
                var confidentialClientApplication = ConfidentialClientApplicationBuilder
                        .Create(authConfig.ClientId)
                        .WithTenantId(authConfig.TenantId)
                        .WithClientSecret(authConfig.ClientSecret)
                        .Build();
                var authProvider = new ClientCredentialProvider(confidentialClientApplication);
                var graphClient = new GraphServiceClient(authProvider);
                logger.Log("Authentication completed");

                // The order matters: GetInstallationMode sets domain or csvFilePath, and
                // GetUpgradeMode sets message, and all of these are read during installation.
                var installationMode = GetInstallationMode();
                var upgradeMode = GetUpgradeMode();

                logger.Log(string.Format("Staring installation for mode {0} and upgrade mode {1}.", installationMode, upgradeMode));
                IGraphServiceUsersCollectionPage users;
                if (installationMode == MenuInstallType.AllUsers || installationMode == MenuInstallType.AllUsersFromDomain)
                {
                    // Both all-users modes query the whole directory; mode 2 differs only in the
                    // non-empty domain that InstallAppForUsers filters on.
                    users = await graphClient.Users.Request().Top(usersCount).GetAsync();

                    await InstallAppForUsers(graphClient, users, brainstormAppId, upgradeMode);

                    // More pages are requested while the current page's AdditionalData holds more
                    // than three entries; initialPage is used only to number the log line.
                    while (users.AdditionalData.Count > 3)
                    {
                        initialPage += 1;
                        logger.Log(string.Format("Retrieving users. Page: {0}. Users per page: {1}", initialPage, usersCount));
                        users = await users.NextPageRequest.GetAsync();
                        await InstallAppForUsers(graphClient, users, brainstormAppId, upgradeMode);
                    }
                } else if(installationMode == MenuInstallType.CSV) {
                    System.Console.WriteLine("Input the count of users that will be used for user batching (reccomended option is: 10): ");
                    // Int32.Parse throws on non-numeric input, which ends the run through the
                    // outer catch.
                    batchSizeCSV = Int32.Parse(System.Console.ReadLine());

                    var records = CsvParser.GetUsersFromCsv(csvFilePath);

                    foreach (var batch in records.Batch(batchSizeCSV))
                    {
                        var batchFilter = batch.Select(x => "startswith(mail, '" + x.Email.Replace("'", "''") + "')");
                        var usersFilter = string.Join(" OR ", batchFilter.ToList());

                        try
                        {
                            // Only the first page of results returned for each batch is passed on.
                            users = await graphClient.Users.Request().Filter(usersFilter).GetAsync();
                        } catch (Exception ex)
                        {
                            logger.Log("The users query failed with filter " + usersFilter + ". Error: " + ex.Message);
                            logger.Log("Batch will be skipped");
                            // A failed query skips only this batch, and the remaining batches
                            // still run.
                            continue;
                        }
                        
                        await InstallAppForUsers(graphClient, users, brainstormAppId, upgradeMode);
                    }
                }                

                logger.Log("Installation completed.");
                // Waits for Enter before the logger is disposed; this wait is not reached when an
                // exception ends the run.
                System.Console.ReadLine();

            } catch (Exception e)
            {
                // Any exception not handled inside, such as failed authentication or non-numeric
                // menu input, ends the run here with only its message logged.
                logger.Log("Failed script execution. Error: " + e.Message + ".");
            } finally
            {
                logger.Dispose();
            }
        }

        /// <summary>
        /// The values match the numbers typed at the installation menu, which are cast directly
        /// onto this enum.
        /// </summary>
        public enum MenuInstallType
        {
            AllUsers = 1,
            AllUsersFromDomain = 2,
            CSV = 3
        }

        /// <summary>
        /// Uses the same numbering as the upgrade-mode menu, and only affects users who already
        /// have the app.
        /// </summary>
        public enum UpgradeMode
        {
            Upgrade = 1,
            Delete = 2,
            Skip = 3,
            SentMessageOnBehalfOfUser = 4
        }

        public static async Task InstallAppForUsers(GraphServiceClient graphClient, IGraphServiceUsersCollectionPage users, string appId, UpgradeMode upgradeMode)
        {
            foreach (var user in users)
            {
                // The count is incremented before the checks, so skipped users also advance it.
                usersProcessed += 1;

                // The loop lets a failed user be retried in place, and every path except a "y"
                // answer breaks out to the next user.
                while (true)
                {
                    if (user.Mail == null)
                    {
                        logger.Log(string.Format("Skipped app installation for user {0} {1} as Mail is empty.", usersProcessed, user.Mail));
                        break;
                    }

                    if (!string.IsNullOrEmpty(domain) && !user.Mail.ToLower().Contains(domain.ToLower().Trim()))
                    {
                        logger.Log(string.Format("Skipped app installation for user {0} {1} as Mail domain doesn't match the criteria.", usersProcessed, user.Mail));
                        break;
                    }

                    try
                    {
                        await InstallAppForUser(graphClient, user, appId, upgradeMode);
                        break;
                    } catch (Exception e)
                    {
                        logger.Log(string.Format("Failed to install app for user {0} {1}. Error: {2}.", usersProcessed, user.Mail, e.Message));
                        logger.Log(e.StackTrace);
                        System.Console.WriteLine("Would you like to retry installation for this user? y/n");
                        var shouldRetry = System.Console.ReadLine();

                        // Any answer other than "y", after trimming and lowercasing, moves on
                        // without retrying.
                        if (shouldRetry.ToLower().Trim() == "y")
                        {
                            continue;
                        }

                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the user's installed apps with their definitions expanded, because the match below
        /// reads TeamsAppDefinition.DisplayName, then takes exactly one action for the user.
        /// </summary>
        public static async Task InstallAppForUser(GraphServiceClient graphClient, User user, string appId, UpgradeMode upgradeMode)
        {
            //Getting current user's installed teams
            IUserTeamworkInstalledAppsCollectionPage installedApps = await graphClient.Users[user.Id].Teamwork.InstalledApps
                .Request()
                .Expand("teamsAppDefinition,teamsApp")
                .GetAsync();

            // Checking if BrainStorm app is installed
            UserScopeTeamsAppInstallation userBrainstormApp = installedApps.FirstOrDefault(x => x.TeamsAppDefinition.DisplayName == "BrainStorm");

            // A user without the app always gets it installed, whatever upgrade mode was chosen.
            if (userBrainstormApp == null)
            {
                logger.Log(string.Format("Installing app for user {0}: {1}", usersProcessed, user.Mail));

                // Install brainstorm app for user
                var userScopeTeamsAppInstallation = new UserScopeTeamsAppInstallation
                {
                    AdditionalData = new Dictionary<string, object> { { "teamsApp@odata.bind", "https://graph.microsoft.com/v1.0/appCatalogs/teamsApps/" + appId } }
                };

                await graphClient.Users[user.Id].Teamwork.InstalledApps
                    .Request()
                    .AddAsync(userScopeTeamsAppInstallation);
            } else if(upgradeMode == UpgradeMode.SentMessageOnBehalfOfUser)
            {
                logger.Log(string.Format("Getting chat for user {0}: {1}", usersProcessed, user.Mail));

                // Chats are selected by having the app with appId installed.
                var brainstormChat = await graphClient.Users[user.Id].Chats
                    .Request()
                    .Filter("installedApps/any(a:a/teamsApp/id eq '" + appId + "')")
                    .GetAsync();

                // The first matching chat is used; if none matches, FirstOrDefault returns null
                // and reading Id throws, which InstallAppForUsers reports with a retry prompt.
                var chatid = brainstormChat.FirstOrDefault().Id;
                var members = await graphClient.Users[user.Id].Chats[chatid].Members
                    .Request()
                    .GetAsync();

                logger.Log(string.Format("Sending message for user {0}: {1}", usersProcessed, user.Mail));
                // The body is the text read in GetUpgradeMode and kept in the static message
                // field.
                await graphClient.Users[user.Id].Chats[chatid].Messages
                    .Request()
                    .AddAsync(new ChatMessage { Body = new ItemBody { Content = message } });
            }
            else if (upgradeMode == UpgradeMode.Upgrade)
            {
                // Upgrade and Delete address the existing installation by its installation id, not
                // by appId.
                logger.Log(string.Format("Upgrading app for user {0}: {1}", usersProcessed, user.Mail));

                // Upgrade brainstorm app for user
                await graphClient.Users[user.Id].Teamwork.InstalledApps[userBrainstormApp.Id].Upgrade()
                    .Request()
                    .PostAsync();
            } else if (upgradeMode == UpgradeMode.Delete)
            {
                logger.Log(string.Format("Deleting app for user {0}: {1}", usersProcessed, user.Mail));
                await graphClient.Users[user.Id].Teamwork.InstalledApps[userBrainstormApp.Id]
                .Request()
                .DeleteAsync();
            } else if (upgradeMode == UpgradeMode.Skip)
            {
                // Skip only logs; an upgrade-mode number outside 1 to 4 passes the cast, matches
                // no branch, and leaves existing installs untouched with nothing logged.
                logger.Log(string.Format("Skipping app upgrade for user {0}: {1}", usersProcessed, user.Mail));
            }
        }

        private static UpgradeMode GetUpgradeMode()
        {
            System.Console.WriteLine("Choose the upgrade mode: ");
            System.Console.WriteLine("1. Upgrade");
            System.Console.WriteLine("2. Delete");
            System.Console.WriteLine("3. Skip");
            System.Console.WriteLine("4. Send Message on behalf of user");
            System.Console.WriteLine("Choose the option (1/2/3/4): ");
            
            var upgradeModeToken = System.Console.ReadLine().Trim();
            // Enum.ToObject does not check that the number is a defined member, so any integer is
            // accepted, while non-numeric input throws FormatException.
            var upgradeMode = (UpgradeMode)Enum.ToObject(typeof(UpgradeMode), Int32.Parse(upgradeModeToken));
            logger.Log("Choosen Upgrade mode: " + upgradeMode.ToString());

            if (upgradeMode == UpgradeMode.SentMessageOnBehalfOfUser)
            {
                logger.Log("Input message: ");
                // Stored in the static message field, which InstallAppForUser posts as the chat
                // message body.
                message = System.Console.ReadLine();
            }

            return upgradeMode;
        }

        private static MenuInstallType GetInstallationMode()
        {
            logger.Log("Choose installation type: ");
            logger.Log("1. Install for all users");
            logger.Log("2. Install for all users from particular domain (This option will skip the guest users.)");
            logger.Log("3. Install for users from CSV");
            logger.Log("Choose the option (1/2/3): ");

            var menuInstallChoice = System.Console.ReadLine().Trim();
            // This uses the same unchecked cast as the upgrade menu, so a value other than 1, 2 or
            // 3 makes Main run neither install branch.
            var installType = (MenuInstallType)Enum.ToObject(typeof(MenuInstallType), Int32.Parse(menuInstallChoice));
            logger.Log("Choosen Installation mode: " + installType.ToString());

            if (installType == MenuInstallType.AllUsersFromDomain)
            {
                logger.Log("Input email domain: ");
                // Kept as typed; it is trimmed and lowercased only when compared.
                domain = System.Console.ReadLine();
            }
            else if (installType == MenuInstallType.CSV)
            {
                logger.Log("Provide CSV absolute path with users (format: Email): ");
                // Read as typed and passed unchanged to File.OpenText when the CSV is parsed.
                csvFilePath = System.Console.ReadLine();
            }

            return installType;
        }
    }
}
