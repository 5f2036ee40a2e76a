/*
 * Exercises the browsing endpoints of the started server over HTTP, each test through a logged-in
 * Client from the shared ServerFixture: folder listings and searches through POST /FileList, file
 * details through GET /File, references, history, and later pages through /FileList/Pages. List
 * turns alternating name/value strings into a form post and parses the JSON answer. Names reads
 * the model names of one page, and Found combines both for a vault-wide search, so most assertions
 * compare plain name lists. Only FormatSearch is called in process. All tests share one running
 * program and its sample vault, so the history check allows for entries that other tests add.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using EPDMCompanionMVC.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J6-J9, J11: listing, file details, references, history and search, through the started program.</summary>
    [Collection("server")]
    public class BrowseTests
    {
        /// <summary>
        /// Given by xUnit through the "server" collection, so every test class in that collection
        /// talks to the same started program.
        /// </summary>
        private readonly ServerFixture _server;

        public BrowseTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Fields alternate name and value: ("Path", "", "Sort", "Name") posts {Path: "", Sort:
        /// "Name"}. A later repeat of a name overwrites the earlier one, and an odd count throws at
        /// fields[i + 1].
        /// </summary>
        private static JObject List(Client client, params string[] fields)
        {
            var form = new Dictionary<string, string>();
            for (int i = 0; i < fields.Length; i += 2) { form[fields[i]] = fields[i + 1]; }
            return JObject.Parse(client.Post("/FileList", form).Body);
        }

        private static List<string> Names(JToken page)
        {
            // Keeps the answered order, so the order assertions check the server's sorting.
            return page["Models"].Select(m => (string)m["Name"]).ToList();
        }

        // The names of all files a search finds in the vault.
        private static List<string> Found(Client client, string search, params string[] more)
        {
            // A recursive global search from the vault root, sorted by name ascending. Fields in
            // more are appended after these, so through List they can override any of them. Only
            // the first page's names are returned.
            var fields = new List<string> { "Path", "", "Search", search, "Type", "global", "Recursive", "true", "Sort", "Name", "ASC", "true" };
            fields.AddRange(more);
            return Names(List(client, fields.ToArray())["Pages"][0]);
        }

        [Fact]
        public void ListFolderAnswersItsFoldersFilesColumnsAndRights()
        {
            var client = _server.LoggedIn();
            var root = List(client, "Path", "", "Sort", "Name", "ASC", "true");
            // Status 1 is a finished answer; a page still being filled answers 0, as the paging
            // test polls for.
            Assert.Equal(1, (int)root["Status"]);
            Assert.Equal(new[] { "Archive", "Documents", "Library", "Projects" }, Names(root["Pages"][0]));
            Assert.True((bool)root["FolderRights"]["addFile"]);
            Assert.Contains("Description", root["Columns"].Select(c => (string)c["mbsCaption"]));

            var widget = List(client, "Path", "Projects/Widget", "Sort", "Name", "ASC", "true")["Pages"][0]["Models"];
            // Sorted by name, so index 0 is bracket and index 1 is shaft, which the next lines
            // inspect.
            Assert.Equal(new[] { "bracket.sldprt", "shaft.sldprt", "widget.sldasm", "widget.slddrw" }, widget.Select(m => (string)m["Name"]));
            Assert.Equal("Released", (string)widget[0]["State"]["Name"]);
            Assert.Equal("Projects/Widget/shaft.sldprt", (string)widget[1]["Path"]);
            // The default login sees shaft at version 2, its latest.
            Assert.Equal(2, (int)widget[1]["Version"]);
            // Without the "get latest version" permission a user gets the latest released version.
            var shaft = List(_server.LoggedIn("jdoe", "secret"), "Path", "Projects/Widget", "Sort", "Name", "ASC", "true")["Pages"][0]["Models"][1];
            // Builds "Version of LatestVersion" for the second user, expected as "1 of 2".
            Assert.Equal("1 of 2", shaft["Version"] + " of " + shaft["LatestVersion"]);
        }

        [Fact]
        public void FileDetailsAnswerTheModel()
        {
            var client = _server.LoggedIn();
            // The path after /File/ is the vault name followed by the file's path in the vault.
            var file = JObject.Parse(client.Get("/File/DemoVault/Projects/Widget/widget.sldasm").Body);
            Assert.Equal("widget.sldasm", (string)file["Model"]["Name"]);
            Assert.Equal(2, (int)file["Model"]["LatestVersion"]);
            Assert.Equal("Work in Progress", (string)file["Model"]["State"]["Name"]);
            Assert.Contains("Widget assembly", file["Model"]["CustomFields"].Select(v => (string)v));
        }

        [Fact]
        public void ReferencesAnswerChildrenParentsAndConfigurations()
        {
            var client = _server.LoggedIn();
            // No configuration (or "@") stands for the active one, Long.
            foreach (string config in new[] { "Default", "Long", "" })
            {
                var contains = JObject.Parse(client.Post("/FileList/Relations", new Dictionary<string, string> { { "Path", "Projects/Widget/widget.sldasm" }, { "Relationship", "contains" }, { "Config", config } }).Body);
                // Each child is rendered as "Name Config". bracket stays on Default for every
                // assembly configuration, while shaft follows the requested one, with "" mapped to
                // Long.
                Assert.Equal(new[] { "bracket.sldprt Default", "shaft.sldprt " + (config == "" ? "Long" : config) }, contains["Models"].Select(m => m["Name"] + " " + m["Config"]));
            }
            // No Config field is sent for where-used.
            var whereUsed = JObject.Parse(client.Post("/FileList/Relations", new Dictionary<string, string> { { "Path", "Projects/Widget/widget.sldasm" }, { "Relationship", "whereused" } }).Body);
            Assert.Equal(new[] { "widget.slddrw" }, whereUsed["Models"].Select(m => (string)m["Name"]));
            // The shaft is used by both configurations of the assembly: the assembly is listed once.
            var shaftUsedIn = JObject.Parse(client.Post("/FileList/Relations", new Dictionary<string, string> { { "Path", "Projects/Widget/shaft.sldprt" }, { "Relationship", "whereused" } }).Body);
            Assert.Equal(new[] { "widget.sldasm" }, shaftUsedIn["Models"].Select(m => (string)m["Name"]));
            // Answers the active configuration as config and one tab per configuration.
            var options = JObject.Parse(client.Get("/FileList/ContainsOptions/DemoVault/Projects/Widget/widget.sldasm").Body);
            Assert.Equal("Long", (string)options["config"]);
            Assert.Equal(new[] { "Default", "Long" }, options["tabs"].Select(t => (string)t));
        }

        [Fact]
        public void HistoryAnswersTheFilesEvents()
        {
            var client = _server.LoggedIn();
            // The raw body is kept so the date can be checked as written, since JArray.Parse would
            // turn it into a DateTime.
            string body = client.Post("/FileList/History", new Dictionary<string, string> { { "Path", "Documents/readme.txt" } }).Body;
            var history = JArray.Parse(body);
            // The sample's entries, newest first (other tests may add later "got" entries).
            Assert.Equal(new[] { "Approved", "", "Ready for review", "Listed the folders", "First draft" }, history.Skip(history.Count - 5).Select(h => (string)h["Comment"]));
            // Newest first means Last is the oldest event: the file's first version.
            var added = history.Last;
            Assert.Equal("admin", (string)added["User"]);
            Assert.Equal("First draft", (string)added["Comment"]);
            Assert.Equal(1, (int)added["Version"]);
            Assert.Contains("\"Date\":\"2024-01-15T08:30:00.0000000Z\"", body);
            Assert.Contains(history, h => ((string)h["Event"]).Contains("Pending Approval -> Released"));
        }

        [Fact]
        public void SearchRendersTheListPageAndFindsFiles()
        {
            var client = _server.LoggedIn();
            // A GET renders the HTML search page and echoes the keyword into its input.
            var page = client.Get("/Search/DemoVault?keyword=widget");
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("name=\"keyword\" value=\"widget\"", page.Body);
            Assert.Contains("data-path=\"Projects/Widget\"", client.Get("/List/DemoVault/Projects/Widget").Body);
            // The search form post is answered with a 302 redirect to the GET URL rather than a
            // page. "*" is URL-encoded there as %2A.
            var post = client.Post("/Search/DemoVault", new Dictionary<string, string> { { "vault", "DemoVault" }, { "keyword", "sh*ft" } });
            Assert.Equal(HttpStatusCode.Found, post.Status);
            Assert.Equal("/Search/DemoVault?keyword=sh%2Aft", post.Location);

            // "widget" matches the folder Widget and both widget files regardless of case, but not
            // bracket or shaft.
            Assert.Equal(new[] { "Widget", "widget.sldasm", "widget.slddrw" }, Found(client, "widget"));
            // Quoted text matches that exact name.
            Assert.Equal(new[] { "shaft.sldprt" }, Found(client, "\"shaft.sldprt\""));
            // This text is not part of any file name, so the search matches on more than names.
            Assert.Equal(new[] { "shaft.sldprt" }, Found(client, "WDG-102"));
            Assert.Empty(Found(client, "no-such-text"));
        }

        [Fact]
        public void FormatSearchQuotesWildcardsAndEscapes()
        {
            // Per the assertions: blank input gives null, and the text is trimmed. Unquoted "*"
            // becomes "%" and the term is wrapped in "%" ("ab*cd" to "%ab%cd%"), without doubling
            // a leading one. Quoted text drops its quotes, including &quot; entities, and escapes
            // "%" and "_" as [%] and [_]. An empty pair of quotes stays as two quote characters.
            Assert.Null(FileListService.FormatSearch("  "));
            Assert.Equal("ab", FileListService.FormatSearch(" ab "));
            Assert.Equal("%ab%cd%", FileListService.FormatSearch("ab*cd"));
            Assert.Equal("%ab%", FileListService.FormatSearch("*ab"));
            Assert.Equal("a[%]b[_]c", FileListService.FormatSearch("\"a%b_c\""));
            Assert.Equal("a[%]b", FileListService.FormatSearch("&quot;a%b&quot;"));
            Assert.Equal("\"\"", FileListService.FormatSearch("\"\""));
            // With the second argument true, "[" and "]" are escaped as [[] and []], "_" is
            // escaped even unquoted, and "*" still becomes "%" but the term is not wrapped.
            Assert.Equal("[[]A[]]%x[_]", FileListService.FormatSearch("[A]*x_", true));
            Assert.Equal("[[]A[]][%]", FileListService.FormatSearch("\"[A]%\"", true));
        }

        [Fact]
        public void ListingsSortAndComeInPagesHandedOutOnce()
        {
            var client = _server.LoggedIn();
            // Archive holds 64 notes, split into a first page of 60 and a second page of 4.
            var ascending = List(client, "Path", "Archive", "Sort", "Name", "ASC", "true");
            var pages = ascending["Pages"];
            Assert.Equal(2, pages.Count());
            Assert.Equal(60, (int)pages[0]["Count"]);
            Assert.Equal("note-01.txt", Names(pages[0])[0]);

            // The second page arrives only as a key; its models are fetched later through
            // /FileList/Pages.
            string key = (string)pages[1]["Key"];
            // A later page is filled in the background: it is answered (Status 0) until it is done.
            JObject later = null;
            ServerFixture.Until(() =>
            {
                later = JObject.Parse(client.Post("/FileList/Pages", new Dictionary<string, string> { { "key", key } }).Body);
                return (int)later["Status"] != 0;
            }, 50, 100);
            Assert.Equal(new[] { "note-61.txt", "note-62.txt", "note-63.txt", "note-64.txt" }, Names(later));
            // A key is handed out once. Fetching it again answers code -1, the same as a key that
            // never existed.
            Assert.Equal(-1, (int)JObject.Parse(client.Post("/FileList/Pages", new Dictionary<string, string> { { "key", key } }).Body)["code"]);
            Assert.Equal(-1, (int)JObject.Parse(client.Post("/FileList/Pages", new Dictionary<string, string> { { "key", "no-such-page" } }).Body)["code"]);

            // ASC false sorts descending, so note-64 comes first.
            var descending = List(client, "Path", "Archive", "Sort", "Name", "ASC", "false");
            Assert.Equal("note-64.txt", Names(descending["Pages"][0])[0]);
            // Sorted by size, the smallest file, bracket, comes first.
            var bySize = List(client, "Path", "Projects/Widget", "Sort", "Size", "ASC", "true");
            Assert.Equal("bracket.sldprt", Names(bySize["Pages"][0])[0]);
            var byState = List(client, "Path", "Projects/Widget", "Sort", "Name", "GroupBy", "State", "ASC", "true");
            // Grouping by state gives two groups on the page.
            Assert.Equal(2, (int)byState["Pages"][0]["Groups"]);
        }

        [Fact]
        public void SearchKeepsToTheFolderScopeAndLockFilters()
        {
            var client = _server.LoggedIn();
            // The extra Unlocked=false field leaves only note-64.
            Assert.Equal(new[] { "note-64.txt" }, Found(client, "note", "Unlocked", "false"));
            // Locked=false gives the other 63. They span more than one page, so Count is summed
            // over all pages.
            var unlocked = List(client, "Path", "", "Search", "note", "Type", "global", "Recursive", "true", "Sort", "Name", "Locked", "false");
            Assert.Equal(63, unlocked["Pages"].Sum(p => (int)p["Count"]));
            // A folder-scope search without recursion finds only Projects' direct item Widget, not
            // the files inside it.
            var here = List(client, "Path", "Projects", "Search", "widget", "Type", "folder", "Recursive", "false", "Sort", "Name");
            Assert.Equal(new[] { "Widget" }, Names(here["Pages"][0]));
            // The subfolders scope with recursion also finds the matching files below.
            var below = List(client, "Path", "Projects", "Search", "widget", "Type", "subfolders", "Recursive", "true", "Sort", "Name", "ASC", "true");
            Assert.Equal(new[] { "Widget", "widget.sldasm", "widget.slddrw" }, Names(below["Pages"][0]));
        }

        [Fact]
        public void MissingOrHiddenItemsAnswerTheirErrorCodes()
        {
            var client = _server.LoggedIn();
            Assert.Equal("file_not_found", (string)JObject.Parse(client.Get("/File/DemoVault/Projects/Widget/none.sldprt").Body)["code"]);
            var folder = List(client, "Path", "No/Such/Folder");
            // A missing folder answers code "timeout", with a not-found message as the error text.
            Assert.Equal("timeout", (string)folder["code"]);
            Assert.Equal("The folder was not found in the vault.", (string)folder["error"]);
            var relations = JObject.Parse(client.Post("/FileList/Relations", new Dictionary<string, string> { { "Path", "none.sldprt" }, { "Relationship", "contains" } }).Body);
            // Relations of a missing file answer only a generic message.
            Assert.Equal("An unknown error occurred.", (string)relations["error"]);

            var guest = _server.LoggedIn("guest", "guest");
            // The guest account is refused the Widget file, yet still lists all 64 Archive notes.
            Assert.Equal("folder_not_allowed", (string)JObject.Parse(guest.Get("/File/DemoVault/Projects/Widget/widget.sldasm").Body)["code"]);
            Assert.Equal(64, List(guest, "Path", "Archive", "Sort", "Name")["Pages"].Sum(p => (int)p["Count"]));
        }
    }
}
