/*
 * Checks the sign-in flow with plain clients that each keep their own cookies and follow no
 * redirects, so every redirect and its Location can be asserted. The cases are an anonymous
 * request to the root, refused log-ins, a session whose user was deleted, and the administrator
 * signing in and off. It shares the one TestHost of the WebApplication collection with the other
 * page tests.
 */
using System.Net;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Xunit;

namespace BuildMaster.WebApplication.Tests
{
    [Collection("WebApplication")]
    public sealed class SignInTests(TestHost host)
    {
        [Fact]
        public async Task TheRootSendsAnAnonymousBrowserToTheLogInPage()
        {
            using var client = host.CreateClient();

            var response = await client.GetAsync("/");

            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // The return URL is the root, URL-encoded, so / becomes %2F.
            Assert.Equal("/log-in?ReturnUrl=%2F", response.Headers.Location?.OriginalString);
            var page = await client.GetStringAsync(response.Headers.Location);
            Assert.Contains("id=\"buildmaster-login-user\"", page);
            Assert.Contains("id=\"buildmaster-login-password\"", page);
        }

        /// <summary>
        /// Each row pairs a bad user name or password with the message the page shows. The page
        /// comes back with OK, not a redirect.
        /// </summary>
        [Theory]
        [InlineData("", "Admin", "Username and Password are required.")]
        [InlineData("Admin", "wrong", "Your login attempt was not successful.")]
        public async Task TheLogInPageRefusesAnEmptyUserNameAndAWrongPassword(string userName, string password, string message)
        {
            using var client = host.CreateClient();

            var response = await TestHost.PostBackAsync(client, "/log-in", "Log In", userName, password);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
            // After a refused log-in the client still has no session, so the root keeps
            // redirecting to the log-in page.
            Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
            Assert.StartsWith("/log-in", (await client.GetAsync("/")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task ASignedInUserWhoNoLongerExistsIsToldSoAndCanClearTheSignIn()
        {
            DB.Users_CreateOrUpdateUser("Bob", "Bob", null, "<groups />");
            BuiltInDirectory.SetPassword("Bob", "secret");
            using var client = host.CreateClient();
            await TestHost.PostBackAsync(client, "/log-in", "Log In", "Bob", "secret");
            // The user is deleted after signing in, so the cookie names a user that no longer
            // exists.
            DB.Users_DeleteUser("Bob");

            var response = await client.GetAsync("/");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            Assert.Equal("/errors/user-not-found?UserName=Bob", response.Headers.Location?.OriginalString);

            var cleared = await TestHost.PostBackAsync(client, response.Headers.Location.OriginalString, "Clear Authentication Cookies");
            // The clear button answers with an AH_AUTH cookie set to an empty value, and the root
            // afterwards redirects to log-in again.
            Assert.Contains(cleared.Headers.GetValues("Set-Cookie"), c => c.StartsWith("AH_AUTH=;"));
            Assert.StartsWith("/log-in", (await client.GetAsync("/")).Headers.Location?.OriginalString);
        }

        [Fact]
        public async Task TheAdministratorSignsInAndLogOffEndsTheSession()
        {
            using var client = host.CreateClient();

            var signIn = await TestHost.PostBackAsync(client, "/log-in", "Log In", "Admin", "Admin");
            Assert.Equal(HttpStatusCode.Redirect, signIn.StatusCode);
            Assert.Equal("/", signIn.Headers.Location?.OriginalString);
            // Once signed in, the root must not send the client to /log-in; a missing Location
            // counts as empty.
            Assert.DoesNotContain("/log-in", (await client.GetAsync("/")).Headers.Location?.OriginalString ?? "");

            var logOff = await client.GetAsync("/log-off");
            Assert.Equal(HttpStatusCode.Redirect, logOff.StatusCode);
            Assert.StartsWith("/log-in", logOff.Headers.Location?.OriginalString);
            Assert.StartsWith("/log-in", (await client.GetAsync("/")).Headers.Location?.OriginalString);
        }
    }
}
