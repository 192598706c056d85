/*
 * Drives the built MSTeams-Install program end to end and checks what it printed, logged and left
 * in tenant.json. Run prepares a fresh folder, feeds the scripted answers, waits for exit and
 * hands back the output, the tenant as the program rewrote it, and the folder. Tenant builds the
 * input tenant from mail strings, and Versions reads one user's installed versions back out of the
 * result. Each test pairs a tenant with an answer string and asserts on what comes back, so the
 * answers must follow, in order, the prompts the program asks.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MSTeams_Install.Tests
{
    // Each test runs the built program as its user does, in a folder of its own with config.json and tenant.json,
    // its answers on standard input; then it reads the output and tenant.json.
    public class ProgramTests
    {
        private const string AppId = "00000000-0000-0000-0000-000000000000";
        /// <summary>
        /// The empty-secret test builds its config with Replace("secret", ""), which works because
        /// "secret" appears in this string only as the ClientSecret value.
        /// </summary>
        private const string Config = "{ \"ClientId\": \"app-1\", \"ClientSecret\": \"secret\", \"TenantId\": \"contoso\" }";

        /// <summary>
        /// The folder is returned so a test can read the log files the program writes into its
        /// working directory.
        /// </summary>
        private static (string Output, JObject Tenant, string Folder) Run(string tenant, string answers, string config = Config)
        {
            var folder = Directory.CreateTempSubdirectory("msteams-install-").FullName;
            File.WriteAllText(Path.Combine(folder, "config.json"), config);
            File.WriteAllText(Path.Combine(folder, "tenant.json"), tenant);
            // Starts MSTeams-Install.dll from the test's own output directory, so the program's
            // build output must be copied there.
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "MSTeams-Install.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(answers);
                // Closing input means a read past the scripted answers sees end of stream instead
                // of waiting forever.
                process.StandardInput.Close();
                // All output is read before WaitForExit, so a full output pipe can't leave both
                // processes waiting on each other.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // tenant.json is read only after exit, so it holds every change the program saved.
                return (output, JObject.Parse(File.ReadAllText(Path.Combine(folder, "tenant.json"))), folder);
            }
        }

        // A tenant whose users are given by mail; "ann@contoso.com:1.0" has the app installed at version 1.0.
        private static string Tenant(bool appInCatalog, params string[] mails)
        {
            // User ids are 1-based positions: the first mail gets "1", the second "2".
            var users = mails.Select((mail, i) =>
            {
                var versions = (mail ?? "").Split(':').Skip(1);
                return new JObject
                {
                    ["id"] = (i + 1).ToString(),
                    ["mail"] = mail?.Split(':')[0],
                    ["installedApps"] = new JArray(versions.Select(v => new JObject { ["id"] = "a", ["teamsAppId"] = AppId, ["version"] = v })),
                    ["chats"] = new JArray(versions.Select(v => new JObject { ["id"] = "c", ["teamsAppId"] = AppId, ["messages"] = new JArray() }))
                };
            });
            // The catalog holds the app at version 2.0, the version installs and upgrades are
            // expected to reach; with appInCatalog false it is empty, so any lookup of the app
            // fails with NotFound.
            var catalog = new JArray(new JObject { ["id"] = AppId, ["displayName"] = "BrainStorm", ["version"] = "2.0" });
            return new JObject { ["teamsApps"] = appInCatalog ? catalog : new JArray(), ["users"] = new JArray(users) }.ToString();
        }

        private static string Versions(JObject tenant, int user)
        {
            // user is the same 1-based position as the id; a user with no installations gives "",
            // and one with versions 1.0 and 2.0 gives "1.0,2.0".
            return string.Join(",", tenant["users"][user - 1]["installedApps"].Select(x => (string)x["version"]));
        }

        [Fact]
        public void SignInWithEmptySecretFailsAndChangesNothing()
        {
            var tenant = Tenant(true, "ann@contoso.com");
            var run = Run(tenant, "1\n1\n", Config.Replace("secret", ""));

            Assert.Contains("Failed script execution. Error: ", run.Output);
            Assert.True(JToken.DeepEquals(JObject.Parse(tenant), run.Tenant));
        }

        [Fact]
        public void AllUsersAreInstalledPageByPageAndLogged()
        {
            // 1000 users with mail plus one with a null mail, 1001 in all.
            var mails = Enumerable.Range(1, 1000).Select(i => "user" + i + "@contoso.com").Append(null).ToArray();
            var run = Run(Tenant(true, mails), "1\n1\n");

            // At 999 per page the 1001 users fill page 1 with 999 and page 2 with the last 2,
            // including the user with no mail.
            Assert.Contains("Retrieving users. Page: 2. Users per page: 999", run.Output);
            Assert.All(Enumerable.Range(1, 1000), i => Assert.Equal("2.0", Versions(run.Tenant, i)));
            Assert.Equal("", Versions(run.Tenant, 1001));
            var log = File.ReadAllText(Directory.GetFiles(run.Folder, "logs_*.txt").Single());
            Assert.Contains("Skipped app installation for user 1001  as Mail is empty.", log);
            Assert.Contains("Installation completed.", log);
        }

        [Fact]
        public void DomainModeInstallsOnlyThatDomain()
        {
            var run = Run(Tenant(true, "ann@contoso.com", "eve@fabrikam.com"), "2\ncontoso.com\n1\n");

            Assert.Equal("2.0", Versions(run.Tenant, 1));
            // eve is in fabrikam.com, so she is expected to get no installation.
            Assert.Equal("", Versions(run.Tenant, 2));
        }

        [Fact]
        public void CsvModeInstallsTheListedUsersInBatches()
        {
            var csv = Path.GetTempFileName();
            // ann is listed and in the tenant, nobody is listed but not in the tenant, and bob is
            // in the tenant but not listed, so the expected versions for ann, bob and zoe are
            // "2.0", "" and "2.0".
            File.WriteAllText(csv, "Email\nann@contoso.com\nnobody@contoso.com\nzoe@fabrikam.com\n");
            var run = Run(Tenant(true, "ann@contoso.com", "bob@contoso.com", "zoe@fabrikam.com"), "3\n" + csv + "\n1\n2\n");

            Assert.Equal("2.0,,2.0", Versions(run.Tenant, 1) + "," + Versions(run.Tenant, 2) + "," + Versions(run.Tenant, 3));
        }

        [Theory]
        [InlineData("1", "2.0")]
        [InlineData("2", "")]
        [InlineData("3", "1.0")]
        public void UpgradeModeActsOnAnInstalledApp(string upgradeMode, string versionsAfter)
        {
            var tenant = Tenant(true, "ann@contoso.com:1.0");
            var run = Run(tenant, "1\n" + upgradeMode + "\n");

            Assert.Equal(versionsAfter, Versions(run.Tenant, 1));
            // Only mode 3 is expected to leave the tenant exactly as given; modes 1 and 2 change
            // the installation's version or remove it.
            Assert.Equal(upgradeMode == "3", JToken.DeepEquals(JObject.Parse(tenant), run.Tenant));
        }

        [Fact]
        public void MessageModeSendsTheMessageInTheAppChat()
        {
            var run = Run(Tenant(true, "ann@contoso.com:1.0"), "1\n4\nPlease open BrainStorm\n");

            // ann's preinstalled chat with the app is chats[0], so the message must be its only
            // entry.
            Assert.Equal("Please open BrainStorm", (string)run.Tenant["users"][0]["chats"][0]["messages"].Single());
        }

        [Fact]
        public void FailedInstallIsLoggedAndRetriedOnYes()
        {
            var run = Run(Tenant(false, "ann@contoso.com"), "1\n1\ny\nn\n");

            // With an empty catalog the install fails NotFound; y retries once and n stops, so
            // each text appears twice and Split gives 3 parts.
            Assert.Equal(3, run.Output.Split("Failed to install app for user 1 ann@contoso.com. Error: Code: NotFound.").Length);
            Assert.Equal(3, run.Output.Split("Would you like to retry installation for this user? y/n").Length);
        }
    }
}
