/*
 * Tests logging in and out through the running server, plus one in-process check of the
 * state-rights JSON that login returns. The SessionTests reuse the shared "server" collection and
 * follow one client's cookies across requests: the login page, the .EPDMAUTH forms cookie,
 * switching users, the remember-me cookie and logout. SessionRuleTests points VAULT_DATA_PATH at a
 * fresh folder, logs in to DemoVault, renames one state and checks how FileListModelHelper lists
 * states whose rights require a comment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using EPDM.Interop.epdm;
using EPDM.Interop.epdm.Server;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J1-J3: login page, log in, log out, through the started program.</summary>
    [Collection("server")]
    public class SessionTests
    {
        private readonly ServerFixture _server;

        public SessionTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void LoginPageListsVaultsAndShowsErrorCodeMessage()
        {
            var client = _server.NewClient();
            // Both the bare vault route and the /login route serve the login form with the vault
            // in its list.
            foreach (string path in new[] { "/DemoVault", "/login/DemoVault" })
            {
                var page = client.Get(path);
                Assert.Equal(HttpStatusCode.OK, page.Status);
                Assert.Contains("name=\"Password\"", page.Body);
                Assert.Contains("<option value=\"DemoVault\"", page.Body);
            }
            var cancelled = client.Get("/Session/Login?vault=DemoVault&error=WINAUTH_CANCELLED");
            Assert.Equal(HttpStatusCode.OK, cancelled.Status);
            Assert.Contains("Windows authentication was cancelled", cancelled.Body);
            // An error code without a text of its own falls back to the generic failure message.
            var unknown = client.Get("/Session/Login?vault=DemoVault&error=SOMETHING_ELSE");
            Assert.Contains("Login failed.", unknown.Body);
        }

        [Fact]
        public void LoginAnswersRightsAndKeepsTheSession()
        {
            var client = _server.NewClient();
            // Without a login, the file list answers 401.
            Assert.Equal(HttpStatusCode.Unauthorized, client.Post("/FileList", new Dictionary<string, string> { { "Path", "" } }).Status);
            var login = client.Login("admin", "admin", false);
            Assert.StartsWith("{\"user\":", login.Body);
            Assert.Contains("\"folder\":", login.Body);
            Assert.Contains("\"rights\"", login.Body);
            // A successful login sets the .EPDMAUTH forms cookie, and the file list then no longer
            // answers 401.
            Assert.NotNull(client.Cookie(".EPDMAUTH"));
            Assert.NotEqual(HttpStatusCode.Unauthorized, client.Post("/FileList", new Dictionary<string, string> { { "Path", "" } }).Status);
        }

        [Fact]
        public void LoginAsAnotherUserReplacesTheFormsCookie()
        {
            // Without logging out first: the browser still sends admin's forms cookie.
            var client = _server.LoggedIn();
            string adminTicket = client.Cookie(".EPDMAUTH");
            // A second login on the same client issues a new forms ticket, and the answer names
            // the new user.
            Assert.Contains("\"name\": \"jdoe\"", client.Login("jdoe", "secret").Body);
            Assert.NotEqual(adminTicket, client.Cookie(".EPDMAUTH"));
            Assert.Contains("\"name\": \"admin\"", client.Login("admin", "admin").Body);
        }

        [Fact]
        public void WrongPasswordAnswersTheVaultErrorText()
        {
            var client = _server.NewClient();
            var login = client.Login("admin", "wrong", false);
            Assert.Contains("\"ErrorMessage\":", login.Body);
            Assert.DoesNotContain("\"user\"", login.Body);
            Assert.Null(client.Cookie(".EPDMAUTH"));
        }

        [Fact]
        public void RememberMePrefillsOnlyTheSameVault()
        {
            // The cookie holds raw JSON, which a browser keeps but CookieContainer can't parse: it is sent back by hand.
            var login = _server.NewClient().Login("jdoe", "secret", true);
            string cookie = null;
            foreach (string header in login.Message.Headers.GetValues("Set-Cookie"))
            {
                // Keeps only the name=value part before the first ';' and drops the cookie
                // attributes.
                if (header.StartsWith("rememberme=")) { cookie = header.Split(';')[0]; }
            }
            Assert.Contains("\"Username\":\"jdoe\"", cookie);
            // The remember-me cookie carries the username but never the password.
            Assert.DoesNotContain("secret", cookie);
            // UseCookies is off so the hand-built Cookie header is sent exactly as given.
            using (var http = new HttpClient(new HttpClientHandler { UseCookies = false }))
            {
                Func<string, string> page = path =>
                {
                    var request = new HttpRequestMessage(HttpMethod.Get, _server.BaseUrl + path);
                    request.Headers.Add("Cookie", cookie);
                    return http.SendAsync(request).Result.Content.ReadAsStringAsync().Result;
                };
                Assert.Contains("value=\"jdoe\"", page("/login/DemoVault"));
                // The username is only prefilled for the vault it was remembered with.
                Assert.DoesNotContain("value=\"jdoe\"", page("/login/OtherVault"));
            }
        }

        [Fact]
        public void LogoutClearsTheSession()
        {
            var client = _server.LoggedIn();
            var logout = client.Get("/logout");
            // Logout answers 302 to the login page and clears the forms cookie, after which the
            // file list answers 401 again.
            Assert.Equal(HttpStatusCode.Found, logout.Status);
            Assert.Contains("/Session/Login", logout.Location);
            Assert.True(string.IsNullOrEmpty(client.Cookie(".EPDMAUTH")));
            Assert.Equal(HttpStatusCode.Unauthorized, client.Post("/FileList", new Dictionary<string, string> { { "Path", "" } }).Status);
        }
    }

    /// <summary>The rights JSON the login answers, built in process on a vault of its own.</summary>
    public class SessionRuleTests
    {
        [Fact]
        public void EachCommentRequiredStateIsListedOnce()
        {
            string data = Path.Combine(Path.GetTempPath(), "session-rules-" + Guid.NewGuid().ToString("N"));
            // Points the vault store at a fresh folder, so renaming a state does not touch any
            // other vault data.
            Environment.SetEnvironmentVariable("VAULT_DATA_PATH", data);
            try
            {
                PDM pdm = PDM.Login(new VaultPrincipalBase { Vault = "DemoVault", Username = "admin", Password = "admin" }, false);
                // Two states must be commented on leaving: "Pending Approval" and "Approval".
                VaultStore.Write("DemoVault", d => d.FindState(303).Name = "Approval");
                // State 302 appears twice, so the expected list of two names also checks that a
                // duplicate is written once.
                var perms = new[] { 302, 303, 302 }.Select(id => new EdmStatePermission { mlStateID = id, mlEdmRightFlag = 0x4000000 }).ToArray();
                // The helper appends JSON strings after the "[" and uses addComma to separate
                // them; the test adds the closing "]" before parsing.
                var output = new StringBuilder("[");
                bool addComma = false;
                FileListModelHelper.ReadAndAddStatePermissions(pdm, perms, ref output, ref addComma);
                Assert.Equal(new[] { "Pending Approval", "Approval" }, JArray.Parse(output.Append("]").ToString()).Select(s => (string)s));
            }
            finally
            {
                // Removes the temporary vault folder, whatever the outcome of the test.
                Directory.Delete(data, true);
            }
        }
    }
}
