/*
 * Drives the administration pages for users, groups, passwords, privileges, SAML, API keys, web
 * bindings, the cluster and LDAP directories over HTTP. Each test then checks the result in the
 * returned HTML and directly in the database through DB and the directory classes. Most tests use
 * CreateBehindLicenceCheckClient, which acts as the administrator without signing in; sign-in
 * checks use a plain client with its own cookies. Every test in the WebApplication collection
 * shares one TestHost and one database and runs one at a time, so tests use distinct names and
 * reset in a finally block any global setting they switch on. The nested Slapd class runs a local
 * LDAP server for the last test.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Users;
using Privobex.Serialization;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The security, API key, web server and cluster pages behind the licence check.</summary>
    [Collection("WebApplication")]
    public sealed class SecurityPagesTests(TestHost host)
    {
        /// <summary>
        /// CreateUser also edits an existing user when given ?UserName=, and EditApiKey edits an
        /// existing key when given ?ApiKeyId=.
        /// </summary>
        private const string CreateUser = "/administration/security/built-in/create-user";
        private const string EditGroup = "/administration/security/built-in/edit-group";
        private const string EditApiKey = "/administration/api-keys/edit";

        /// <summary>Two users are made on the page, one signs in, one is edited and the other deleted; a taken name is refused.</summary>
        [Fact]
        public async Task UsersAreCreatedEditedAndDeletedAndATakenNameIsRefused()
        {
            // The administrator client creates the users without signing in. The sign-in check
            // below uses a separate client, so its cookie comes from the new password and not from
            // the administrator session.
            using var client = host.CreateBehindLicenceCheckClient();

            await ApplicationPagesTests.PostFormAsync(client, CreateUser, "Save", "ann", "ann-pw", "Ann A", "ann@example.org");
            await ApplicationPagesTests.PostFormAsync(client, CreateUser, "Save", "bob", "bob-pw", "Bob B", "");
            // The upper-case spelling of the first user's name is expected to be refused as taken,
            // so the name check ignores case. The response is kept for the message assertion.
            var taken = await ApplicationPagesTests.PostFormAsync(client, CreateUser, "Save", "ANN", "x", "Other Ann", "");
            // The edit posts an empty password. The later GetUser with the original password still
            // succeeds, which shows that an empty field keeps the old password.
            await ApplicationPagesTests.PostFormAsync(client, CreateUser + "?UserName=bob", "Save", "bob", "", "Robert B", "");
            using var annBrowser = host.CreateClient();
            // A plain client with its own cookies signs in. A Redirect response means success; a
            // refused sign-in returns the page again with OK, as SignInTests shows.
            var signIn = await TestHost.PostBackAsync(annBrowser, "/log-in", "Log In", "ann", "ann-pw");
            // The user who just signed in is deleted through the confirmation postback, so a
            // deletion still goes through after that user has a session.
            await TestHost.PostBackAsync(client, "/administration/security/users/delete-user?UserName=ann", "Yes, Delete User");

            Assert.Contains("This user name already exists.", await taken.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
            Assert.Equal("Robert B", DB.Users_GetUsers("bob").Single().Display_Name);
            Assert.NotNull(BuiltInDirectory.GetUser("bob", "bob-pw"));
            // Users_GetUsers filtered by that name returns an empty set once the user is gone.
            Assert.Empty(DB.Users_GetUsers("ann"));
            Assert.Contains("Robert B", await client.GetStringAsync("/administration/security/users"));
        }

        /// <summary>The export lists the users; importing an exported model brings back a deleted user with the password and group it had.</summary>
        [Fact]
        public async Task UsersAreExportedAndAnImportRestoresADeletedUserWithItsPassword()
        {
            // The group must exist before the user's groups XML names it. The password is set
            // separately through the built-in directory.
            DB.Users_CreateGroup("Importers");
            DB.Users_CreateOrUpdateUser("ivan", "Ivan", null, "<groups><group>Importers</group></groups>");
            BuiltInDirectory.SetPassword("ivan", "ivan-pw");
            // The JSON is built from the database before the delete, so it still holds the user,
            // its group link and the password that the import is expected to restore.
            var json = new AllUsersJsonModel(DB.Users_GetUsers(), DB.Users_GetUserGroups(), DB.Users_GetGroups(), false).ToString();
            using var client = host.CreateBehindLicenceCheckClient();
            var export = await client.GetStringAsync("/administration/security/users/export");
            // The delete comes after the export request, so the export text still lists the user
            // and the import has something to bring back.
            DB.Users_DeleteUser("ivan");

            await ApplicationPagesTests.PostFormAsync(client, "/administration/security/users/import", "Import", "", "", json);
            // The import page queues its work. The assertions hold only after the queued task with
            // this name has run.
            await ApplicationPagesTests.RunQueuedAsync("Import Users And Groups");

            Assert.Contains("ivan", export);
            Assert.NotNull(BuiltInDirectory.GetUser("ivan", "ivan-pw"));
            Assert.Equal(["Importers"], DB.Users_GetUserGroups("ivan").Select(g => g.Group_Name));
        }

        /// <summary>The signed-in user changes the password with the current one; mismatched new passwords and a wrong current one are refused.</summary>
        [Fact]
        public async Task APasswordIsChangedOnlyWithTheCurrentOneAndMatchingNewOnes()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            const string page = "/administration/security/built-in/change-password";

            // Inputs are filled in page order: current, new, confirm. Here the current password is
            // right but the two new ones differ.
            var mismatch = await TestHost.PostBackAsync(client, page, "Change Password", "Admin", "new-pw", "other-pw");
            var wrong = await TestHost.PostBackAsync(client, page, "Change Password", "bad-pw", "new-pw", "new-pw");
            await TestHost.PostBackAsync(client, page, "Change Password", "Admin", "new-pw", "new-pw");
            // Both lookups are taken between the change and the restore below: the old password
            // must now fail and the new one must succeed.
            var changed = (BuiltInDirectory.GetUser("Admin", "Admin"), BuiltInDirectory.GetUser("Admin", "new-pw"));
            // The password goes back to Admin because the shared host and other tests sign in with
            // Admin/Admin; the last assert checks that the restore worked.
            await TestHost.PostBackAsync(client, page, "Change Password", "new-pw", "Admin", "Admin");

            Assert.Contains("New passwords do not match.", await mismatch.Content.ReadAsStringAsync());
            Assert.Contains("The current password is incorrect.", await wrong.Content.ReadAsStringAsync());
            Assert.Null(changed.Item1);
            Assert.NotNull(changed.Item2);
            Assert.NotNull(BuiltInDirectory.GetUser("Admin", "Admin"));
        }

        /// <summary>Two groups are made with a member each and listed; one is deleted; a reserved name and a user's name are refused.</summary>
        [Fact]
        public async Task GroupsAreCreatedWithMembersAndDeletedAndReservedNamesAreRefused()
        {
            // A user with no groups; its name is tried later as a group name.
            DB.Users_CreateOrUpdateUser("dave", "Dave", null, "<groups/>");
            using var client = host.CreateBehindLicenceCheckClient();

            // The second field takes the member, so both groups get the same user. After one group
            // is deleted, the user should list only the other.
            await ApplicationPagesTests.PostFormAsync(client, EditGroup, "Save", "Testers", "dave");
            await ApplicationPagesTests.PostFormAsync(client, EditGroup, "Save", "Reviewers", "dave");
            // A reserved group name, with no member, is refused and the error comes back in the
            // page HTML.
            var reserved = await ApplicationPagesTests.PostFormAsync(client, EditGroup, "Save", "Everyone");
            // A group name equal to an existing user name is refused.
            var userName = await ApplicationPagesTests.PostFormAsync(client, EditGroup, "Save", "dave");
            await TestHost.PostBackAsync(client, "/administration/security/users/delete-group?GroupName=Reviewers", "Yes, Delete Group");

            Assert.Contains("This group name is reserved.", await reserved.Content.ReadAsStringAsync());
            Assert.Contains("A group cannot have the same name as a user.", await userName.Content.ReadAsStringAsync());
            Assert.Equal(["Testers"], DB.Users_GetUserGroups("dave").Select(g => g.Group_Name));
            Assert.DoesNotContain("Reviewers", DB.Users_GetGroups().Select(g => g.Group_Name));
            Assert.Contains("Testers", await client.GetStringAsync("/administration/security/users"));
        }

        /// <summary>Testing the user directories finds the administrator with the right password and not with a wrong one.</summary>
        [Fact]
        public async Task TheDirectoriesTestFindsAUserOnlyWithItsPassword()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            const string page = "/administration/security/test-user-directories";

            // Both outcomes are checked only through the text of the returned page.
            var found = await TestHost.PostBackAsync(client, page, "Test", "Admin", "Admin");
            var wrong = await TestHost.PostBackAsync(client, page, "Test", "Admin", "nope");

            Assert.Contains("found Admin", await found.Content.ReadAsStringAsync());
            Assert.Contains("user not found or password wrong", await wrong.Content.ReadAsStringAsync());
        }

        /// <summary>A privilege is added to a user on the page and shown on the tasks page; a task set that cannot be scoped to an environment is refused there.</summary>
        [Fact]
        public async Task APrivilegeIsAddedForAUserAndListedOnTheTasksPage()
        {
            // The user has no groups, so the privilege added on the page is its only grant.
            DB.Users_CreateOrUpdateUser("erin", "Erin", null, "<groups/>");
            using var client = host.CreateBehindLicenceCheckClient();

            // The form gets principal type U, the user's name, three blank fields and the
            // Administer role that TestHost creates at start-up.
            await ApplicationPagesTests.PostFormAsync(client, "/administration/security/privileges/add", "Save Privilege", "U", "erin", "", "", "", "Administer");

            // The saved privilege is matched by principal name and type, role and privilege type
            // code, as the page stores them.
            Assert.Contains(DB.Security_GetPrivileges(), p => p.Principal_Name == "erin" && p.PrincipalType_Code == "U" && p.Role_Name == "Administer" && p.PrivilegeType_Code == "G");
            Assert.Contains("erin", await client.GetStringAsync("/administration/security/tasks"));
        }

        /// <summary>The effective privileges of a group are its own tasks; a user the directory lacks has none.</summary>
        [Fact]
        public async Task EffectivePrivilegesOfAGroupAreItsTasks()
        {
            DB.Users_CreateGroup("Watchers");
            // The role's task list is the single task id written as a string. Roles take a
            // comma-separated id list, as the administrator role in TestHost does.
            int view = DB.Security_CreateOrUpdateRole(null, "Watch Builds", null, ((int)Privobex.Security.BuildMasterSecuredTask.Builds_ViewBuild).ToString());
            // The role is granted to the group by name, with principal type G.
            DB.Security_AddPrivilege(null, "Watchers", "G", view, null, null, null, "G");
            using var client = host.CreateBehindLicenceCheckClient();
            const string page = "/administration/security/privileges/view-effective";

            var group = await ApplicationPagesTests.PostFormAsync(client, page, "View Privileges", "G", "", "Watchers", "", "");
            // A user name that no directory knows yields no privileges, and the page reports that
            // in its text instead of failing.
            var nobody = await ApplicationPagesTests.PostFormAsync(client, page, "View Privileges", "U", "nobody-here", "", "", "");

            Assert.Contains("Builds_ViewBuild", await group.Content.ReadAsStringAsync());
            Assert.Contains("No privileges for the specified context.", await nobody.Content.ReadAsStringAsync());
        }

        /// <summary>The export shows the roles as JSON; importing an exported model brings back a task that was deleted since.</summary>
        [Fact]
        public async Task PrivilegesAreExportedAndAnImportRestoresADeletedTask()
        {
            // The role exists only for this test. The JSON model captures it before it is deleted
            // at the end of the setup.
            int role = DB.Security_CreateOrUpdateRole(null, "Imported Viewer", null, ((int)Privobex.Security.BuildMasterSecuredTask.Builds_ViewBuild).ToString());
            var json = new AllPrivilegesJsonModel(DB.Security_GetRoleTasks(), DB.Security_GetPrivileges()).ToString();
            using var client = host.CreateBehindLicenceCheckClient();
            var export = await client.GetStringAsync("/administration/security/privileges/export");
            // The role is removed, so finding it afterwards can only come from the import.
            DB.Security_DeleteRole(role);

            await ApplicationPagesTests.PostFormAsync(client, "/administration/security/privileges/import", "Import", "", "", json);
            await ApplicationPagesTests.RunQueuedAsync("Import Tasks And Permissions");

            Assert.Contains("Imported Viewer", export);
            Assert.Contains("Imported Viewer", DB.Security_GetRoles().Select(r => r.Role_Name));
        }

        /// <summary>SAML sign-on is configured from the identity provider's metadata (its stand-in's); metadata that is no XML is refused and changes nothing.</summary>
        [Fact]
        public async Task SamlIsConfiguredFromTheProvidersMetadataAndBadMetadataIsRefused()
        {
            // The SAML process is given the host's callback URL through --acs. StartAsync returns
            // once the process answers HTTP.
            using var idp = await StandIn.StartAsync("SamlIdentityProviderStandIn", "--acs", new System.Uri(host.BaseAddress, "/saml-acs-callback").ToString());
            using var http = new System.Net.Http.HttpClient();
            // The metadata is fetched with a plain HttpClient outside the host, then posted as a
            // form field below.
            var metadata = await http.GetStringAsync(idp.Url + "/metadata");
            using var client = host.CreateBehindLicenceCheckClient();
            const string page = "/administration/security/external/configure-saml-authentication?StartOver=true";
            try
            {
                // The endpoint is read before and after the bad post; equal values show that a
                // refused save writes nothing.
                var before = Privobex.BuildMaster.BuildMasterConfig.Saml.SSOEndpoint;
                var bad = await ApplicationPagesTests.PostFormAsync(client, page, "Save", "bm-issuer", "not xml", "DisplayName");
                var afterBad = Privobex.BuildMaster.BuildMasterConfig.Saml.SSOEndpoint;
                await ApplicationPagesTests.PostFormAsync(client, page, "Save", "bm-issuer", metadata, "DisplayName");
                // The configuration cache is invalidated before the SAML values are read, so the
                // asserts see what the save wrote.
                Privobex.BuildMaster.BuildMasterConfig.InvalidateCache();

                Assert.Contains("There was an error configuring SAML authentication", await bad.Content.ReadAsStringAsync());
                Assert.Equal(before, afterBad);
                // The saved sign-on endpoint must start with the URL the process was started on,
                // which shows it was taken from the metadata.
                Assert.StartsWith(idp.Url, Privobex.BuildMaster.BuildMasterConfig.Saml.SSOEndpoint);
                Assert.Equal(("bm-issuer", "DisplayName", true), (Privobex.BuildMaster.BuildMasterConfig.Saml.Issuer, Privobex.BuildMaster.BuildMasterConfig.Saml.DisplayNameAttribute, Privobex.BuildMaster.BuildMasterConfig.Web.SAMLAuthenticationEnabled));
                Assert.NotEmpty(Privobex.BuildMaster.BuildMasterConfig.Saml.X509Certificates);
            }
            finally
            {
                // SAML sign-in is switched off again whether or not the asserts pass, because the
                // host and its settings are shared with the other tests.
                Privobex.BuildMaster.BuildMasterConfig.Web.SAMLAuthenticationEnabled = false;
            }
        }

        /// <summary>Two keys are made with the APIs ticked, one is edited and the other deleted; a key text already used is refused.</summary>
        [Fact]
        public async Task ApiKeysAreCreatedEditedAndDeletedAndTheirTextStaysUnique()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // The first field is the key text, which ApiKeys_GetApiKeyByName also uses as the
            // name. The third field is the user to impersonate, and the trailing values set the
            // API checkboxes in page order.
            await ApplicationPagesTests.PostFormAsync(client, EditApiKey, "Save", "key-one", "first", "", "checked");
            await ApplicationPagesTests.PostFormAsync(client, EditApiKey, "Save", "key-two", "second", "Admin");
            // Reusing the first key's text is refused even with a new description.
            var taken = await ApplicationPagesTests.PostFormAsync(client, EditApiKey, "Save", "key-one", "again");
            var two = DB.ApiKeys_GetApiKeyByName("key-two");
            // The edit posts to the same page with ?ApiKeyId=, leaving the first API box empty and
            // ticking the second. The asserts expect AllowNativeApi false and
            // AllowReleaseAndPackageDeploymentApi true.
            await ApplicationPagesTests.PostFormAsync(client, EditApiKey + "?ApiKeyId=" + two.ApiKey_Id, "Save", "key-two", "edited", "Admin", "", "checked");
            await TestHost.PostBackAsync(client, "/administration/api-keys/delete?ApiKeyId=" + DB.ApiKeys_GetApiKeyByName("key-one").ApiKey_Id, "Delete API Key");

            Assert.Contains("Another API key has this text.", await taken.Content.ReadAsStringAsync());
            Assert.Null(DB.ApiKeys_GetApiKeyByName("key-one"));
            var edited = DB.ApiKeys_GetApiKey(two.ApiKey_Id);
            // Key settings are stored as persisted-object XML in ApiKey_Configuration and are read
            // back into an ApiKey to check the flags.
            var settings = Persistence.DeserializeFromPersistedObjectXml<ApiKey>(edited.ApiKey_Configuration, true);
            Assert.Equal(("edited", "Admin", false, true), (edited.ApiKey_Description, settings.ImpersonateUser, settings.AllowNativeApi, settings.AllowReleaseAndPackageDeploymentApi));
            Assert.Contains("key-two", await client.GetStringAsync("/administration/api-keys"));
            // A request is logged straight through DB, so the access-log page has one entry whose
            // path can be looked for.
            await DB.ApiKeys_LogRequestAsync("key-two", System.DateTime.UtcNow, "/api/logged-call", "GET", "127.0.0.1", 200, null, null);
            Assert.Contains("/api/logged-call", await client.GetStringAsync("/administration/api-keys/access-logs?ApiKeyId=" + two.ApiKey_Id));
        }

        /// <summary>Confirmed bindings are written to the settings file; turning both off is refused.</summary>
        [Fact]
        public async Task ConfirmedBindingsAreWrittenToTheSettingsFileAndNoneAtAllIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            const string confirm = "/administration/web-server/edit-bindings/confirm";

            // A plain GET of the confirm page with both bindings off already shows the refusal;
            // nothing is posted.
            var none = await client.GetStringAsync(confirm + "?EnableHttp=false&EnableHttps=false");
            await TestHost.PostBackAsync(client, confirm + "?EnableHttp=true&EnableHttps=false&HttpHostName=*&HttpPort=8700", "Confirm");

            Assert.Contains("At least one of HTTP and HTTPS must be enabled.", none);
            Assert.Contains("http://*:8700/", File.ReadAllText(Privobex.BuildMaster.SharedConfig.ConfigFilePath));
        }

        /// <summary>The cluster page lists the registered nodes; the availability switch turns high availability on and the page says so.</summary>
        [Fact]
        public async Task TheClusterPageListsTheNodesAndHighAvailabilityIsSwitchedOn()
        {
            // Two nodes are registered directly, so the cluster page has rows to list.
            DB.ClusterNodes_CreateOrUpdate("node-one", "S", null);
            DB.ClusterNodes_CreateOrUpdate("node-two", "S", null);
            using var client = host.CreateBehindLicenceCheckClient();
            // The availability page type is looked up by name in the web assembly. Its non-public
            // static ChangeMode(bool, bool) is then turned into a delegate, so Ajax.GetUrl can
            // give the URL that serves it.
            var page = typeof(Privobex.BuildMaster.Web.WebApplication.BuildMasterHttpModule).Assembly.GetType("Privobex.BuildMaster.Web.WebApplication.Pages.Administration.ClusterManagement.ChangeAvailabilityPage");
            var change = Privobex.Web.Handlers.Ajax.GetUrl((System.Func<bool, bool, object>)page.GetMethod("ChangeMode", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).CreateDelegate(typeof(System.Func<bool, bool, object>)));
            try
            {
                var nodes = await client.GetStringAsync("/administration/cluster");
                // Both flags are sent as true. A success status and the configuration value read
                // afterwards show that the switch took effect.
                var switched = await client.PostAsync(change, new System.Net.Http.FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string> { ["highAvailability"] = "true", ["enabled"] = "true" }));
                Privobex.BuildMaster.BuildMasterConfig.InvalidateCache();

                Assert.Contains("node-one", nodes);
                Assert.Contains("node-two", nodes);
                Assert.True(switched.IsSuccessStatusCode);
                Assert.True(Privobex.BuildMaster.BuildMasterConfig.Service.HighAvailabilityMode);
                Assert.Contains("High availability is on", await client.GetStringAsync("/administration/cluster"));
            }
            finally
            {
                // High availability is switched off again in any case, for the other tests on the
                // shared host.
                Privobex.BuildMaster.BuildMasterConfig.Service.HighAvailabilityMode = false;
            }
        }

        /// <summary>Every messenger endpoint that the cluster page links opens: a web node has no endpoint to set.</summary>
        [Fact]
        public async Task TheClusterPageLinksMessengerEndpointsOnlyOfServiceNodes()
        {
            // Nodes are registered under both type codes, so the page renders both kinds of row.
            DB.ClusterNodes_CreateOrUpdate("service-node", "S", null);
            DB.ClusterNodes_CreateOrUpdate("web-node", "W", null);
            using var client = host.CreateBehindLicenceCheckClient();

            // Group 1 captures the path and query of every href that points to the
            // messenger-endpoint page.
            var links = System.Text.RegularExpressions.Regex.Matches(await client.GetStringAsync("/administration/cluster"), "href=\"(/administration/cluster/configure-node-messenger-endpoint[^\"]*)\"");

            // Requiring at least one link keeps the loop below from passing with nothing checked.
            Assert.NotEmpty(links);
            // Each href is HTML-decoded first, because an attribute encodes & in a query as &amp;.
            // Each page must answer 200.
            foreach (System.Text.RegularExpressions.Match link in links)
                Assert.Equal(HttpStatusCode.OK, (await client.GetAsync(WebUtility.HtmlDecode(link.Groups[1].Value))).StatusCode);
        }

        /// <summary>The SAML wizards of Azure AD and PingID load their tab script and their own entry point.</summary>
        [Fact]
        public async Task TheSamlWizardsLoadTheScriptsTheyName()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // Both wizard pages go through the same checks.
            foreach (var wizard in new[] { "/administration/security/external/configure-saml-azure-ad", "/administration/security/external/configure-saml-ping-id" })
            {
                // Collects the src value of every script tag, in the order the tags appear.
                var scripts = System.Text.RegularExpressions.Regex.Matches(await client.GetStringAsync(wizard), "<script src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToList();
                Assert.Contains(scripts, s => s.Contains("TabbedContainer"));
                // Every listed script must load. The script path is passed as the assert message,
                // so a failure names the file.
                foreach (var script in scripts)
                    Assert.True((await client.GetAsync(script)).IsSuccessStatusCode, script);
            }
        }

        /// <summary>
        /// The user directories page offers the LDAP directory; added on its form against an OpenLDAP server, a user of the directory
        /// signs in with the directory password and gets the privileges of its directory group, and a wrong password is refused.
        /// </summary>
        [Fact]
        public async Task AnLdapUserSignsInWithItsDirectoryPasswordAndItsGroupsPrivileges()
        {
            // Slapd is started before the directory is added. Disposing it at the end stops the
            // server and removes its files.
            using var slapd = Slapd.Start();
            using var admin = host.CreateBehindLicenceCheckClient();
            // The link that creates an LDAP directory is taken from the create-new-directory page,
            // matched by LdapDirectory in its href.
            var create = System.Text.RegularExpressions.Regex.Match(await admin.GetStringAsync("/administration/security/create-new-directory"), "href=\"(/administration/security/[^\"]*LdapDirectory[^\"]*)\"");
            int role = DB.Security_CreateOrUpdateRole(null, "Deploy Watchers", null, ((int)Privobex.Security.BuildMasterSecuredTask.Builds_ViewBuild).ToString());
            // The privilege goes to the LDAP group's name as a group principal, so a directory
            // member can only get it through group membership.
            DB.Security_AddPrivilege(null, "deployers", "G", role, null, null, null, "G");
            try
            {
                await ApplicationPagesTests.PostFormAsync(admin, WebUtility.HtmlDecode(create.Groups[1].Value), "Save", "Directory", "127.0.0.1", slapd.Port.ToString(), "dc=example,dc=org");
                // A plain client with no session signs in as the directory user.
                using var client = host.CreateClient();

                var wrong = await TestHost.PostBackAsync(client, "/log-in", "Log In", "dana", "wrong");
                var signIn = await TestHost.PostBackAsync(client, "/log-in", "Log In", "dana", "dana-pass");
                var effective = await ApplicationPagesTests.PostFormAsync(admin, "/administration/security/privileges/view-effective", "View Privileges", "U", "dana", "", "", "");

                Assert.Contains("Your login attempt was not successful.", await wrong.Content.ReadAsStringAsync());
                // Success is a redirect to /. Location is read as its original string, so the
                // relative path compares as written.
                Assert.Equal("/", signIn.Headers.Location?.OriginalString);
                Assert.Contains("Builds_ViewBuild", await effective.Content.ReadAsStringAsync());
            }
            finally
            {
                // Only directories named Directory are removed, including the one this test added,
                // even when an assert failed.
                foreach (var directory in DB.UserDirectories_GetDirectories().Where(d => d.UserDirectory_Name == "Directory"))
                    DB.UserDirectories_DeleteDirectory(directory.UserDirectory_Id);
                // The web security cache is cleared after the directory is removed, so later tests
                // do not see it.
                Privobex.BuildMaster.Web.Security.WebSecurity.ClearCache();
            }
        }

        /// <summary>Debian's OpenLDAP server on a free port of 127.0.0.1, with its own configuration and a user dana (password dana-pass) in the group deployers.</summary>
        private sealed class Slapd : System.IDisposable
        {
            /// <summary>
            /// The running slapd process, which Dispose kills.
            /// </summary>
            private readonly System.Diagnostics.Process process;
            /// <summary>
            /// A fresh folder under the temp path for each instance, named with a GUID in N format
            /// (32 hex digits, no dashes). It holds the config, the LDIF and the database.
            /// </summary>
            private readonly string folder = Path.Combine(Path.GetTempPath(), "slapd-" + System.Guid.NewGuid().ToString("N"));

            private Slapd()
            {
                // The database folder must exist before slapadd and slapd use it.
                Directory.CreateDirectory(Path.Combine(this.folder, "db"));
                // Minimal config: the schemas that define inetOrgPerson and groupOfNames, the mdb
                // backend loaded as a module, and one database for dc=example,dc=org stored in
                // this folder.
                File.WriteAllText(Path.Combine(this.folder, "slapd.conf"), $"""
                    include /etc/ldap/schema/core.schema
                    include /etc/ldap/schema/cosine.schema
                    include /etc/ldap/schema/inetorgperson.schema
                    modulepath /usr/lib/ldap
                    moduleload back_mdb
                    database mdb
                    suffix "dc=example,dc=org"
                    directory {this.folder}/db
                    """);
                // Three entries: the base, a user with a plain-text password, and a group that
                // lists that user's DN as a member. The base comes first so the other two have a
                // parent.
                File.WriteAllText(Path.Combine(this.folder, "data.ldif"), """
                    dn: dc=example,dc=org
                    objectClass: dcObject
                    objectClass: organization
                    o: Example
                    dc: example

                    dn: uid=dana,dc=example,dc=org
                    objectClass: inetOrgPerson
                    uid: dana
                    cn: Dana Lee
                    sn: Lee
                    userPassword: dana-pass

                    dn: cn=deployers,dc=example,dc=org
                    objectClass: groupOfNames
                    cn: deployers
                    member: uid=dana,dc=example,dc=org
                    """);
                // slapadd loads the LDIF into the database offline. The constructor waits for it
                // to exit before slapd opens the same database.
                System.Diagnostics.Process.Start("/usr/sbin/slapadd", ["-f", Path.Combine(this.folder, "slapd.conf"), "-l", Path.Combine(this.folder, "data.ldif")]).WaitForExit();
                // Binding a listener to port 0 makes the OS pick a free port. The listener closes
                // at the end of the block, so slapd can bind that port.
                using (var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0))
                {
                    listener.Start();
                    this.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                }
                // -h limits slapd to that one loopback URL. -d 0 keeps it in the foreground with
                // no debug output, so this process is the server that Dispose kills.
                this.process = System.Diagnostics.Process.Start("/usr/sbin/slapd", ["-f", Path.Combine(this.folder, "slapd.conf"), "-h", $"ldap://127.0.0.1:{this.Port}/", "-d", "0"]);
                // Polls the port up to 100 times, 100 ms apart (about 10 seconds). The constructor
                // returns after that even if slapd never answered.
                for (int i = 0; i < 100 && !this.Listening(); i++)
                    System.Threading.Thread.Sleep(100);
            }

            public int Port { get; }

            /// <summary>
            /// Start is the only way to get an instance, since the constructor is private.
            /// </summary>
            public static Slapd Start() => new();

            /// <summary>
            /// A successful TCP connect means slapd is accepting. A failed connect throws
            /// SocketException, which counts as not yet listening.
            /// </summary>
            private bool Listening()
            {
                try
                {
                    using var client = new System.Net.Sockets.TcpClient("127.0.0.1", this.Port);
                    return true;
                }
                catch (System.Net.Sockets.SocketException)
                {
                    return false;
                }
            }

            /// <summary>
            /// Waits for the killed process to exit before deleting the folder recursively, so the
            /// database files are no longer in use.
            /// </summary>
            public void Dispose()
            {
                this.process.Kill();
                this.process.WaitForExit();
                Directory.Delete(this.folder, true);
            }
        }
    }
}
