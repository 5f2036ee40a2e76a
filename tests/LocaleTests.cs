/*
 * Checks the UI string endpoints and the language switch over HTTP with fresh, unlogged clients,
 * so each starts without a locale cookie. It also checks LocalizationManager and ResourceTreeNode
 * in process. The language switch redirects and stores the code in the EPDM cookie under "loc",
 * and later requests follow that cookie. The in-process cookie test replaces HttpContext.Current
 * and restores it in finally, so other code running in the same process keeps its context.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J5: UI strings and the language switch, through the started program; the locale cookie rule in process.</summary>
    [Collection("server")]
    public class LocaleTests
    {
        private readonly ServerFixture _server;

        public LocaleTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void StringsAndLanguageSwitchKeepTheLanguage()
        {
            var client = _server.NewClient();
            // /loc/{code} answers that language's string tree as JSON.
            var strings = client.Get("/loc/en");
            Assert.Equal(HttpStatusCode.OK, strings.Status);
            Assert.Contains("\"Name\":\"Name\"", strings.Body);

            // A lang query redirects to the same page without it and sets the locale cookie.
            var change = client.Get("/login/DemoVault?lang=en");
            Assert.Equal(HttpStatusCode.Found, change.Status);
            Assert.Equal("/login/DemoVault?sort=Name", change.Location);
            Assert.Equal("loc=en", client.Cookie("EPDM"));

            Assert.Equal(HttpStatusCode.OK, client.Get(change.Location).Status);
            // With no code, /loc/ follows the cookie, so it answers the same strings as /loc/en.
            Assert.Equal(strings.Body, client.Get("/loc/").Body);
        }

        [Fact]
        public void ALanguageWithNoStringsFallsBackToTheDefault()
        {
            var client = _server.NewClient();
            // The cookie takes a code even when no strings exist for it.
            var change = client.Get("/Session/Login?lang=de-DE");
            Assert.Equal(HttpStatusCode.Found, change.Status);
            Assert.Equal("loc=de-DE", client.Cookie("EPDM"));
            var page = client.Get(change.Location);
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("Log in", page.Body);
            // A key with no string in that language falls back to the default text.
            Assert.Equal("Name", LocalizationManager.GetLocalizedString("Columns.Name", "de-DE"));
        }

        [Fact]
        public void StringTreesMergeAndWriteJsonAndColumnsSort()
        {
            // The dotted key becomes nested nodes. The value mixes a quote, a backslash and a
            // newline so the JSON output's escaping is checked.
            var master = ResourceTreeNode.CreateTree("en", "Dialogs.Open", "Open \"file\" in C:\\Vault\nnow");
            var tree = new ResourceTreeNode("de", null);
            // Merging into an empty tree copies the master's nodes.
            tree.Merge(master);
            Assert.Equal("Open \"file\" in C:\\Vault\nnow", (string)JObject.Parse(ResourceTreeNode.ChildrenToJSON(tree))["Dialogs"]["Open"]);

            Assert.NotNull(LocalizationManager.GetColumnSort("Name"));
            // GetColumnSort answers a function from a model to its sort key; the null is cast to
            // pick the FileListModel constructor overload.
            Assert.Equal(4, LocalizationManager.GetColumnSort("Days in State")(new FileListModel((EPDMCompanionMVC.Utilities.PDM)null) { DaysInState = 4 }));
        }

        [Fact]
        public void LocaleCookieIsReadBackAndLocaleInfoFindsItsHelpId()
        {
            Assert.Equal("en", LocalizationManager.GetAvailableLanguages().Find(l => l.Code == "en").HelpId);
            HttpContext saved = HttpContext.Current;
            try
            {
                // The cookie as SetLocaleCookie writes it (its Set-Cookie is checked over HTTP above); made before
                // HttpContext.Current is set, as Mono's HttpCookie reads the hosted config when there is a context.
                HttpContext.Current = null;
                var written = new HttpCookie(LocalizationManager.APP_COOKIE);
                written[LocalizationManager.LOCALE_COOKIE] = "de";

                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null));
                // A request without the cookie gives null.
                Assert.Null(LocalizationManager.GetLocaleCookie());
                HttpContext.Current.Request.Cookies.Add(written);
                Assert.Equal("de", LocalizationManager.GetLocaleCookie());
                // Without a lang query, LanguageCode comes from the cookie.
                Assert.Equal("de", LocalizationManager.LanguageCode);

                HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", "lang=fr"), new HttpResponse(TextWriter.Null));
                HttpContext.Current.Request.Cookies.Add(written);
                // A lang query takes precedence over the cookie.
                Assert.Equal("fr", LocalizationManager.LanguageCode);
            }
            finally
            {
                HttpContext.Current = saved;
            }
        }

        [Fact]
        public void LocaleJsonValuesKeepBackslashesAndQuotes()
        {
            var locale = new LocalizationManager.LocaleInfo { Code = "en", ISOCode = "en-US", FlagUrl = "Images\\Flags\\en.png", DefaultName = "English", NativeName = "English \"US\"" };
            // ToJSON appends to the given builder and returns it.
            JObject json = JObject.Parse(locale.ToJSON(new StringBuilder()).ToString());
            Assert.Equal("Images\\Flags\\en.png", (string)json["flag"]);
            Assert.Equal("English \"US\"", (string)json["native"]);
        }
    }
}
