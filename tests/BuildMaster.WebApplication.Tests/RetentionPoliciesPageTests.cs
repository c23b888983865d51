/*
 * Tests the retention policies pages by posting the edit form, the overview's Run Now postback and
 * the delete page, then reading the policies back through DB. PolicyAsync finds a policy by name
 * among all policies and gives null when none has it, which is how the delete is checked. Run Now
 * is checked by putting a handler on InternalMessageQueue.Instance that records the executer names
 * it receives, and clearing it again in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Messaging;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    /// <summary>The retention policies page: policies made, changed and deleted, and the service asked to run them now.</summary>
    [Collection("WebApplication")]
    public sealed class RetentionPoliciesPageTests(TestHost host)
    {
        private const string Overview = "/administration/retention-policies";
        private const string Edit = "/administration/retention/edit";

        /// <summary>
        /// SingleOrDefault throws if two policies share a name, so each policy made here has a name
        /// no other one has.
        /// </summary>
        private static async Task<RetentionPolicies_Extended> PolicyAsync(string name) => (await DB.RetentionPolicies_GetRetentionPoliciesAsync(null)).SingleOrDefault(p => p.RetentionPolicy_Name == name);

        [Fact]
        public async Task PoliciesAreMadeAndChangedAndOneWithoutANameIsRefused()
        {
            using var client = host.CreateBehindLicenceCheckClient();

            // name, purges, environment, keep, orphaned artifacts, window start, window length, active
            await ApplicationPagesTests.PostFormAsync(client, Edit, "Save", "Old builds", "B", "", "2", "", "", "", "checked");
            await ApplicationPagesTests.PostFormAsync(client, Edit, "Save", "Old logs", "L", "", "", "", "", "", "checked");
            // A policy with no name: the page answers with Required and stores nothing, shown
            // below by no policy of purge type R existing.
            var refused = await (await ApplicationPagesTests.PostFormAsync(client, Edit, "Save", "", "R", "", "1", "", "", "", "checked")).Content.ReadAsStringAsync();
            var logs = await PolicyAsync("Old logs");
            // Editing by ID sets the window start to 60 and its length to 120, and the empty
            // active field leaves the policy inactive.
            await ApplicationPagesTests.PostFormAsync(client, Edit + "?RetentionPolicyId=" + logs.RetentionPolicy_Id, "Save", "Old logs", "L", "", "", "", "60", "120", "");

            Assert.Contains("Required", refused);
            var builds = await PolicyAsync("Old builds");
            // The keep value 2 is stored as Retention_Size.
            Assert.Equal(("B", 2, true), (builds.PurgeType_Code, builds.Retention_Size, (bool)builds.Active_Indicator));
            logs = await PolicyAsync("Old logs");
            Assert.Equal((60, 120, false, true), (logs.PurgeWindow_Start_Minutes, logs.PurgeWindow_Duration_Minutes, (bool)logs.Active_Indicator, logs.ModifiedOn_Date != null));
            Assert.DoesNotContain(await DB.RetentionPolicies_GetRetentionPoliciesAsync(null), p => p.PurgeType_Code == "R");
            Assert.Contains("Old builds", await client.GetStringAsync(Overview));
        }

        [Fact]
        public async Task RunNowAsksTheServiceToRunTheRetentionDispatcher()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            var runners = new List<string>();
            // Each message is cast to RunExecuterMessage, so any other message type would throw
            // inside the handler; a completed task with null is the reply.
            InternalMessageQueue.Instance.HandleServiceMessage = m =>
            {
                runners.Add(((RunExecuterMessage)m).Name);
                return Task.FromResult<object>(null);
            };
            try
            {
                await TestHost.PostBackAsync(client, Overview, "Run Now");
            }
            finally
            {
                InternalMessageQueue.Instance.HandleServiceMessage = null;
            }

            // Exactly one message, naming the dispatcher and nothing else.
            Assert.Equal(["Retention Policy Dispatcher"], runners);
        }

        [Fact]
        public async Task APolicyIsDeleted()
        {
            using var client = host.CreateBehindLicenceCheckClient();
            // Made directly in the database with purge type A and active, so only the delete
            // page's postback is under test.
            var id = await DB.RetentionPolicies_CreateOrUpdateRetentionPolicyAsync(null, "Doomed", "A", null, null, false, null, null, true);

            await TestHost.PostBackAsync(client, "/administration/retention/delete?RetentionPolicyId=" + id, "Delete Retention Policy");

            Assert.Null(await PolicyAsync("Doomed"));
        }
    }
}
