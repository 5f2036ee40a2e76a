/*
 * Drives the running server through the Client helpers and checks its answers for folder, file,
 * lock, upload and download actions. Most tests log in, create a folder under Library with
 * NewFolder, and remove it in a finally block with DeleteFolder. Uploads take two steps in a fixed
 * order: SendFile posts the bytes in chunks, and then Upload, optionally preceded by Confirm,
 * names them in a vault folder. Listed reads a folder listing to prove what the vault now holds,
 * and Text or Fetch read back downloaded bytes. The download tests compare those bytes with
 * ServerFixture.SampleFile copies of the sample vault.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// J12-J14, J16-J22: folder and file actions, upload, check-in and download, through the started program.
    /// Each test works in its own folder under Library and deletes it at the end.
    /// </summary>
    [Collection("server")]
    public class ActionsTests
    {
        /// <summary>
        /// xUnit hands the same fixture to every class in the "server" collection, so all these
        /// tests see one server and one vault; that is why each uses its own folder name.
        /// </summary>
        private readonly ServerFixture _server;

        public ActionsTests(ServerFixture server)
        {
            _server = server;
        }

        // ---- helpers ----

        // A new folder under Library for one test.
        private static string NewFolder(Client client, string name)
        {
            // Failing here, for instance because the folder already exists, stops the test before
            // it relies on the folder. The returned "Library/name" path is the form the other
            // helpers take.
            Assert.Null((string)client.First("CreateFolder", new { ParentPath = "Library", NewFolder = name })["Error"]);
            return "Library/" + name;
        }

        private static void DeleteFolder(Client client, string path)
        {
            // The answer is not asserted, so cleanup after a failed test does not add a second
            // failure.
            client.Json("Delete", new[] { new { ItemPath = path } });
        }

        // Sends a file to the session's upload folder in two chunks, as the client does.
        private static void SendFile(Client client, string name, byte[] bytes)
        {
            // For a 9-byte text, cut is 4: chunk 0 carries bytes 0-3 and chunk 1 carries bytes
            // 4-8. A one-byte or empty file sends an empty first chunk.
            int cut = bytes.Length / 2;
            // The name goes into the query unescaped, so test file names are kept to plain
            // characters.
            Assert.Equal(HttpStatusCode.OK, client.PostBytes("/Service/UploadFile?name=" + name + "&chunk=0", bytes.Take(cut).ToArray()).Status);
            Assert.Equal(HttpStatusCode.OK, client.PostBytes("/Service/UploadFile?name=" + name + "&chunk=1", bytes.Skip(cut).ToArray()).Status);
        }

        private static JToken Upload(Client client, string folder, string name, string text, string action, string comment = "")
        {
            // The bytes must be in the upload folder before the Upload action names them;
            // DeleteTempUploadFilesDiscardsThem shows the action fails with "The uploaded file was
            // not found." otherwise.
            SendFile(client, name, Encoding.UTF8.GetBytes(text));
            // Action is "Add" for a new file or "CheckIn" for a checked-out one; the comment is
            // what UploadChecksInANewVersion later reads back from the history.
            return client.First("Upload", new[] { new { FileName = name, VaultPath = folder, Action = action, Comment = comment } });
        }

        private static JToken Confirm(Client client, string folder, string name)
        {
            // Asks which action the server would take for this name in this folder, without
            // sending bytes; the answer carries Action and, when refused, Error.
            return client.First("ConfirmUploadActions", new[] { new { FileName = name, VaultPath = folder } });
        }

        private static JToken Listed(Client client, string folder, string name)
        {
            // A null from this helper means the name is not in the folder, which several tests use
            // to prove a delete or a rollback.
            var list = JObject.Parse(client.Post("/FileList", new Dictionary<string, string> { { "Path", folder } }).Body);
            var pages = list["Pages"] as JArray ?? new JArray();   // an empty folder has no pages
            // Models are gathered from every page, so a paged listing still finds the item; the
            // name comparison is exact and case-sensitive.
            return pages.SelectMany(p => p["Models"]).FirstOrDefault(m => (string)m["Name"] == name);
        }

        // The bytes behind a prepared download location.
        private static byte[] Fetch(Client client, JToken result)
        {
            // The location from a Download answer is appended to /Download;
            // DownloadAnswersALocationWithTheVersionsBytes shows it can be fetched only once.
            return client.Bytes("/Download" + (string)result["DownloadLocation"]);
        }

        private static string Text(Client client, string path, string version = null)
        {
            // Ver null asks for the latest version; a string such as "1" asks for that version, as
            // UploadChecksInANewVersion checks.
            return Encoding.UTF8.GetString(Fetch(client, client.First("Download", new[] { new { ItemPath = path, Ver = version } })));
        }

        // ---- one test per job ----

        [Fact]
        public void CreateFolderMakesItAndListsIt()
        {
            var client = _server.LoggedIn();
            // The name is sent with spaces around it; the server trims them, so the folder is
            // named and found as "J12".
            var made = client.First("CreateFolder", new { ParentPath = "Library", NewFolder = " J12 " });
            try
            {
                Assert.Equal("J12", (string)made["Name"]);
                Assert.Equal("Library/J12", (string)made["Path"]);
                Assert.NotNull(Listed(client, "Library", "J12"));
            }
            finally
            {
                DeleteFolder(client, "Library/J12");
            }
        }

        [Fact]
        public void DeleteRemovesAFileAndAFolder()
        {
            var client = _server.LoggedIn();
            // The test has no finally block, so the folder stays behind if an assertion before the
            // last line fails.
            string folder = NewFolder(client, "J13");
            // A forward slash in the name is accepted, unlike the backslash in
            // FolderNamesAreValidated, and makes inner inside J13, which the delete below finds as
            // a Folder.
            NewFolder(client, "J13/inner");
            Assert.True((bool)Upload(client, folder, "j13.txt", "delete me", "Add")["Succeeded"]);
            // One Delete call takes several items; the answer counts the successes and gives one
            // result per item, in request order.
            var deleted = client.Json("Delete", new[] { new { ItemPath = folder + "/j13.txt" }, new { ItemPath = folder + "/inner" } });
            Assert.Equal(2, (int)deleted["succeeded"]);
            Assert.Equal(new[] { "File", "Folder" }, deleted["results"].Select(r => (string)r["ItemType"]));
            Assert.Null(Listed(client, folder, "j13.txt"));
            Assert.Null(Listed(client, folder, "inner"));
            // Deleting the same file again is refused, and the exact message the server gives for
            // a path that is gone is pinned.
            var missing = client.First("Delete", new[] { new { ItemPath = folder + "/j13.txt" } });
            Assert.False((bool)missing["Succeeded"]);
            Assert.Equal("The folder was not found in the vault.", (string)missing["Error"]);
            DeleteFolder(client, folder);
        }

        [Fact]
        public void CheckOutLocksAndUndoReleases()
        {
            var client = _server.LoggedIn();
            string folder = NewFolder(client, "J14");
            try
            {
                Upload(client, folder, "j14.txt", "lock me", "Add");
                var locked = client.CheckOut(folder + "/j14.txt");
                Assert.True((bool)locked["Succeeded"]);
                // Only the tail after the closing parenthesis is checked: the folder path with a
                // leading slash.
                Assert.EndsWith(") /Library/J14", (string)locked["LockPath"]);
                // "admin" is the user that LoggedIn() without arguments logs in as, as
                // CheckInAndOutKeepToTheLockHolder also relies on.
                Assert.Equal("admin", (string)Listed(client, folder, "j14.txt")["CheckedOutBy"]);
                // A second check-out by the holder is refused too, and the answer names the
                // holder.
                var again = client.CheckOut(folder + "/j14.txt");
                Assert.Equal("The file is already checked out.", (string)again["Error"]);
                Assert.Equal("admin", (string)again["LockedBy"]);

                // The second argument of CheckOut chooses the action; "UndoCheckOut" releases the
                // lock.
                Assert.True((bool)client.CheckOut(folder + "/j14.txt", "UndoCheckOut")["Succeeded"]);
                Assert.False((bool)Listed(client, folder, "j14.txt")["Locked"]);
                // Undo on an unlocked file is refused, so it cannot be repeated.
                Assert.Equal("The file must be checked out.", (string)client.CheckOut(folder + "/j14.txt", "UndoCheckOut")["Error"]);
            }
            finally
            {
                DeleteFolder(client, folder);
            }
        }

        [Fact]
        public void UploadAddsANewFile()
        {
            var client = _server.LoggedIn();
            string folder = NewFolder(client, "J16");
            try
            {
                // Confirm runs before any bytes are sent, and its Action is passed straight on,
                // following the confirm-then-upload order.
                var confirmed = Confirm(client, folder, "j16.txt");
                Assert.Equal("Add", (string)confirmed["Action"]);
                var added = Upload(client, folder, "j16.txt", "new file bytes", (string)confirmed["Action"], "first");
                Assert.True((bool)added["Succeeded"]);
                Assert.Null((string)added["Error"]);
                var listed = Listed(client, folder, "j16.txt");
                // A first Add makes version 1 and leaves the file unlocked.
                Assert.Equal(1, (int)listed["Version"]);
                Assert.False((bool)listed["Locked"]);
                Assert.Equal("new file bytes", Text(client, folder + "/j16.txt"));

                // A missing target folder is already reported at confirmation time.
                Assert.Equal("The folder was not found in the vault.", (string)Confirm(client, "Library/NoSuchFolder", "x.txt")["Error"]);
            }
            finally
            {
                DeleteFolder(client, folder);
            }
        }

        [Fact]
        public void UploadChecksInANewVersion()
        {
            var client = _server.LoggedIn();
            string folder = NewFolder(client, "J17");
            try
            {
                Upload(client, folder, "j17.txt", "version one", "Add", "first");
                // Confirmation answers CheckIn only for a checked-out file; for an unlocked one it
                // answers an error, as checked below.
                client.CheckOut(folder + "/j17.txt");
                Assert.Equal("CheckIn", (string)Confirm(client, folder, "j17.txt")["Action"]);
                Assert.True((bool)Upload(client, folder, "j17.txt", "version two", "CheckIn", "second")["Succeeded"]);

                var listed = Listed(client, folder, "j17.txt");
                // The check-in raises the version to 2 and releases the lock, while version 1
                // stays downloadable.
                Assert.Equal(2, (int)listed["Version"]);
                Assert.False((bool)listed["Locked"]);
                Assert.Equal("version two", Text(client, folder + "/j17.txt"));
                Assert.Equal("version one", Text(client, folder + "/j17.txt", "1"));
                var history = JArray.Parse(client.Post("/FileList/History", new Dictionary<string, string> { { "Path", folder + "/j17.txt" } }).Body);
                // History is newest first: the check-in's comment precedes the one from the first
                // Add.
                Assert.Equal(new[] { "second", "first" }, history.Select(h => (string)h["Comment"]));

                // Not checked out (any more): the confirmation refuses, and a forced check-in leaves the file as it is.
                Assert.Equal("The file cannot be checked in because it already is.", (string)Confirm(client, folder, "j17.txt")["Error"]);
                // CheckIn is sent although confirmation refused it, so this proves the Upload
                // action checks the lock on its own.
                var refused = Upload(client, folder, "j17.txt", "version three", "CheckIn");
                Assert.False((bool)refused["Succeeded"]);
                Assert.Contains("not checked out by you", (string)refused["Error"]);
                Assert.Equal("version two", Text(client, folder + "/j17.txt"));

                // Refused with a new file in the batch: it keeps its own message and the new file is taken out again.
                SendFile(client, "j17new.txt", Encoding.UTF8.GetBytes("new file"));
                SendFile(client, "j17.txt", Encoding.UTF8.GetBytes("version four"));
                // Both files are sent first, then one Upload names both; results come back in item
                // order, so index 1 is the check-in.
                var batch = client.Json("Upload", new[]
                {
                    new { FileName = "j17new.txt", VaultPath = folder, Action = "Add" },
                    new { FileName = "j17.txt", VaultPath = folder, Action = "CheckIn" }
                })["results"];
                Assert.Contains("not checked out by you", (string)batch[1]["Error"]);
                // Although its own item was an Add, j17new.txt is not left in the folder.
                Assert.Null(Listed(client, folder, "j17new.txt"));
            }
            finally
            {
                DeleteFolder(client, folder);
            }
        }

        [Fact]
        public void FolderUploadCreatesTheTreeAndAddsItsFiles()
        {
            var client = _server.LoggedIn();
            string folder = NewFolder(client, "J18");
            try
            {
                SendFile(client, "j18a.txt", Encoding.UTF8.GetBytes("top file"));
                SendFile(client, "j18b.txt", Encoding.UTF8.GetBytes("sub file"));
                // Each RelativePath starts with topLevelFolderName; with incTopLevelFolder true,
                // Drop itself is made under the target and sub under Drop, as the downloads below
                // read.
                var request = new
                {
                    files = new[]
                    {
                        new { FileName = "j18a.txt", VaultPath = folder, RelativePath = "Drop/j18a.txt", FileSize = 8, Action = "Add", Comment = "dropped" },
                        new { FileName = "j18b.txt", VaultPath = folder, RelativePath = "Drop/sub/j18b.txt", FileSize = 8, Action = "Add", Comment = "dropped" }
                    },
                    incTopLevelFolder = true,
                    reCreateTree = false,
                    topLevelFolderName = "Drop"
                };
                // The preview and the upload get the same request body, so what is confirmed is
                // what gets uploaded.
                var preview = client.Json("ConfirmUploadFolderActions", request);
                Assert.False((bool)preview["errorInOperation"]);
                Assert.Equal(new[] { "j18a.txt", "j18b.txt" }, preview["models"].Select(m => (string)m["Name"]));
                Assert.All(preview["models"], m => Assert.Equal(1, (int)m["uploadAction"]));
                // The preview leaves no folder behind: Drop is still absent before the real
                // upload.
                Assert.Null(Listed(client, folder, "Drop"));

                var uploaded = client.Json("UploadFolder", request);
                // succeeded counts files, here the 2 in the request.
                Assert.Equal(2, (int)uploaded["succeeded"]);
                Assert.Equal("top file", Text(client, folder + "/Drop/j18a.txt"));
                Assert.Equal("sub file", Text(client, folder + "/Drop/sub/j18b.txt"));

                // One name in two subfolders, and digit runs longer than a long (sorted by value): the preview lists all
                // and removes the folders it made.
                string big = "j18-100000000000000000000.txt", small = "j18-99999999999999999999.txt";
                // small holds 20 nines and big holds a 1 followed by 20 zeros; by value small
                // comes first, while plain text order would put big first because "1" sorts before
                // "9".
                SendFile(client, big, Encoding.UTF8.GetBytes("big"));
                SendFile(client, small, Encoding.UTF8.GetBytes("small"));
                // FileName is cut from each relative path after its last slash, so big appears
                // twice, once in Twins and once in Twins/one.
                var twins = client.Json("ConfirmUploadFolderActions", new
                {
                    files = new[] { "Twins/" + big, "Twins/one/" + big, "Twins/one/" + small }
                        .Select(p => new { FileName = p.Substring(p.LastIndexOf('/') + 1), VaultPath = folder, RelativePath = p, FileSize = 3, Action = "Add", Comment = "" }),
                    incTopLevelFolder = true,
                    reCreateTree = false,
                    topLevelFolderName = "Twins"
                });
                Assert.False((bool)twins["errorInOperation"]);
                // Both copies of big stay separate models, so equal names in different subfolders
                // are not merged.
                Assert.Equal(new[] { small, big, big }, twins["models"].Select(m => (string)m["Name"]));
                Assert.Null(Listed(client, folder, "Twins"));
            }
            finally
            {
                DeleteFolder(client, folder);
            }
        }

        [Fact]
        public void DeleteTempUploadFilesDiscardsThem()
        {
            var client = _server.LoggedIn();
            string folder = NewFolder(client, "J19");
            try
            {
                SendFile(client, "j19.txt", Encoding.UTF8.GetBytes("discard me"));
                // The endpoint answers an empty JSON object; files are named as they were sent to
                // UploadFile.
                Assert.Equal("{}", client.PostJson("/Service/DeleteTempUploadFiles", "{\"filesToDelete\":[\"j19.txt\"]}").Body);
                var upload = client.First("Upload", new[] { new { FileName = "j19.txt", VaultPath = folder, Action = "Add" } });
                // The later Upload fails on the discarded bytes, and nothing reaches the folder.
                Assert.Equal("The uploaded file was not found.", (string)upload["Error"]);
                Assert.Null(Listed(client, folder, "j19.txt"));
            }
            finally
            {
                DeleteFolder(client, folder);
            }
        }

        [Fact]
        public void DownloadAnswersALocationWithTheVersionsBytes()
        {
            var client = _server.LoggedIn();
            // Version 1 of readme.txt equals the sample file outside v2, while
            // DownloadOfSeveralFilesIsAZip compares the latest version with the copy under v2.
            var one = client.First("Download", new[] { new { ItemPath = "Documents/readme.txt", Ver = "1" } });
            Assert.True((bool)one["Succeeded"]);
            Assert.Equal(ServerFixture.SampleFile("Documents/readme.txt"), Fetch(client, one));
            // A second fetch of the same location answers 404, so each location serves one
            // download.
            Assert.Equal(HttpStatusCode.NotFound, client.Get("/Download" + (string)one["DownloadLocation"]).Status);

            // A refused right comes back in the lower-case success/error shape, not as per-item
            // results.
            var denied = _server.LoggedIn("viewer", "viewer").Json("Download", new[] { new { ItemPath = "Documents/readme.txt" } });
            Assert.False((bool)denied["success"]);
            Assert.Equal("You are not allowed to download files.", (string)denied["error"]);
            // A blank path is refused per item.
            Assert.Equal("The path is blank.", (string)client.First("Download", new[] { new { ItemPath = "" } })["Error"]);
        }

        [Fact]
        public void DownloadWithRefsCountsAndZipsTheAssemblyWithItsParts()
        {
            var client = _server.LoggedIn();
            var request = new { files = new[] { new { ItemPath = "Projects/Widget/widget.sldasm" } }, versionToDownload = "Latest" };
            // Counts split the assembly and its references by kind: 1 assembly and 2 parts here.
            var counts = client.Json("DownloadWithRefsFileCount", request);
            Assert.Equal(new[] { 1, 2, 0, 0 }, new[] { "AsmCount", "PrtCount", "DrwCount", "OthCount" }.Select(k => (int)counts[k]));
            // Entries are compared after sorting, because the order of entries in the archive is
            // not part of the check.
            using (var archive = new ZipArchive(new MemoryStream(Fetch(client, client.First("DownloadWithRefs", request)))))
            {
                Assert.Equal(new[] { "bracket.sldprt", "shaft.sldprt", "widget.sldasm" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                var assembly = new MemoryStream();
                archive.GetEntry("widget.sldasm").Open().CopyTo(assembly);
                // With "Latest", the assembly's bytes match the sample under v2.
                Assert.Equal(ServerFixture.SampleFile("v2/Projects/Widget/widget.sldasm"), assembly.ToArray());
            }

            // A folder after a file counts the folder's files; each item is copied in its own version.
            var both = client.Json("DownloadWithRefsFileCount", new { files = new[] { new { ItemPath = "Projects/Widget/widget.sldasm" }, new { ItemPath = "Documents" } }, versionToDownload = "Latest" });
            // Adding Documents raises only OthCount, by 3.
            Assert.Equal(new[] { 1, 2, 0, 3 }, new[] { "AsmCount", "PrtCount", "DrwCount", "OthCount" }.Select(k => (int)both[k]));
            // There is no versionToDownload here; each item carries its own Ver.
            var versions = new { files = new[] { new { ItemPath = "Projects/Widget/widget.sldasm", Ver = "2" }, new { ItemPath = "Documents/readme.txt", Ver = "1" } } };
            using (var archive = new ZipArchive(new MemoryStream(Fetch(client, client.First("DownloadWithRefs", versions)))))
            {
                var readme = new MemoryStream();
                archive.GetEntry("readme.txt").Open().CopyTo(readme);
                Assert.Equal(ServerFixture.SampleFile("Documents/readme.txt"), readme.ToArray());
            }
        }

        [Fact]
        public void GetReferencesInfoEchoesTheFirstFile()
        {
            // The code builds the check-in tree, reads its items and discards them: the answer is the
            // first file back, with no location and not marked succeeded.
            var info = _server.LoggedIn().First("GetReferencesInfo", new[] { new { ItemPath = "Projects/Widget/widget.sldasm" } });
            // ItemPath comes back with backslashes in place of the slashes sent.
            Assert.Equal("Projects\\Widget\\widget.sldasm", (string)info["ItemPath"]);
            Assert.Null((string)info["DownloadLocation"]);
            Assert.False((bool)info["Succeeded"]);
        }

        // ---- the rules these jobs rest on ----

        [Fact]
        public void FolderNamesAreValidated()
        {
            var client = _server.LoggedIn();
            // Returns only the Error of a CreateFolder answer for the given parent and name.
            Func<string, string, string> error = (parent, name) => (string)client.First("CreateFolder", new { ParentPath = parent, NewFolder = name })["Error"];
            // Whitespace alone counts as blank, matching the trimming seen in
            // CreateFolderMakesItAndListsIt.
            Assert.Equal("The folder name is blank.", error("Library", "  "));
            Assert.Equal("The folder name contains invalid characters.", error("Library", "a\\b"));
            // An empty parent is the vault root, where Projects already exists.
            Assert.Equal("The folder already exists in the vault.", error("", "Projects"));
            // model.stl is a file in Library, so a folder may not take its name.
            Assert.Equal("A file with the chosen name already exists in the vault.", error("Library", "model.stl"));
            // "<" fails a different check from the backslash and has its own message.
            Assert.Equal("The name is not valid.", error("Library", "a<b"));
        }

        [Fact]
        public void CheckInAndOutKeepToTheLockHolder()
        {
            var admin = _server.LoggedIn();
            // A second user, so the lock rules can be tested between two holders.
            var jdoe = _server.LoggedIn("jdoe", "secret");
            string folder = NewFolder(admin, "Locks");
            try
            {
                Upload(admin, folder, "lock.txt", "shared", "Add");
                Assert.True((bool)jdoe.CheckOut(folder + "/lock.txt")["Succeeded"]);
                // The admin's check-out is refused while jdoe holds the lock, and the answer names
                // jdoe.
                var taken = admin.CheckOut(folder + "/lock.txt");
                Assert.Equal("jdoe", (string)taken["LockedBy"]);
                Assert.Equal("The file is already checked out.", (string)taken["Error"]);
                // The admin's confirmation reports the lock of another user.
                Assert.Equal("The file is checked out by another user.", (string)Confirm(admin, folder, "lock.txt")["Error"]);
                // A path with no file gets its own message.
                Assert.Equal("The file was not found in the vault.", (string)admin.CheckOut(folder + "/none.txt")["Error"]);
                Assert.True((bool)jdoe.CheckOut(folder + "/lock.txt", "UndoCheckOut")["Succeeded"]);

                // The admin may check in for others: his upload checks in the file jdoe has checked out.
                jdoe.CheckOut(folder + "/lock.txt");
                // The upload succeeds and releases jdoe's lock, as the listing below shows.
                Assert.True((bool)Upload(admin, folder, "lock.txt", "checked in for jdoe", "CheckIn")["Succeeded"]);
                Assert.Equal("checked in for jdoe", Text(admin, folder + "/lock.txt"));
                Assert.False((bool)Listed(admin, folder, "lock.txt")["Locked"]);
            }
            finally
            {
                DeleteFolder(admin, folder);
            }
        }

        [Fact]
        public void UploadActionsFollowTheVaultState()
        {
            var client = _server.LoggedIn();
            // One call confirms three items; results come back in request order.
            var actions = client.Json("ConfirmUploadActions", new[]
            {
                new { FileName = "fresh.txt", VaultPath = "Documents" },
                new { FileName = "readme.txt", VaultPath = "Documents" },
                new { FileName = "fresh.txt", VaultPath = "Documents/Missing" }
            })["results"];
            // readme.txt exists but is not checked out, so it gets None with an error; a missing
            // folder also gets None.
            Assert.Equal(new[] { "Add", "None", "None" }, actions.Select(a => (string)a["Action"]));
            Assert.Equal(new[] { null, "The file cannot be checked in because it already is.", "The folder was not found in the vault." }, actions.Select(a => (string)a["Error"]));
            // Chunks are kept inside the session's upload folder.
            Assert.Equal(HttpStatusCode.BadRequest, client.PostBytes("/Service/UploadFile?name=../x&chunk=0", new byte[] { 1 }).Status);
        }

        [Fact]
        public void DeleteNeedsTheDeleteRight()
        {
            var admin = _server.LoggedIn();
            string folder = NewFolder(admin, "NoDelete");
            try
            {
                Upload(admin, folder, "keep.txt", "keep me", "Add");
                // The viewer asks for a file and its folder in one call; both items are refused.
                var refused = _server.LoggedIn("viewer", "viewer").Json("Delete", new[] { new { ItemPath = folder + "/keep.txt" }, new { ItemPath = folder } });
                Assert.Equal(0, (int)refused["succeeded"]);
                Assert.All(refused["results"], r => Assert.Equal("You do not have permission to do this.", (string)r["Error"]));
                // The file is still listed, so the refusal changed nothing.
                Assert.NotNull(Listed(admin, folder, "keep.txt"));
            }
            finally
            {
                DeleteFolder(admin, folder);
            }
        }

        [Fact]
        public void DownloadOfSeveralFilesIsAZip()
        {
            var client = _server.LoggedIn();
            // With two items the answer is a zip; Ver null takes readme.txt at its latest version.
            var zip = client.First("Download", new[] { new { ItemPath = "Documents/readme.txt", Ver = (string)null }, new { ItemPath = "Projects/Widget/shaft.sldprt", Ver = "1" } });
            Assert.EndsWith(".zip", (string)zip["DownloadLocation"]);
            using (var archive = new ZipArchive(new MemoryStream(Fetch(client, zip))))
            {
                Assert.Equal(new[] { "readme.txt", "shaft.sldprt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n));
                var readme = new MemoryStream();
                archive.GetEntry("readme.txt").Open().CopyTo(readme);
                // readme.txt at its latest matches the v2 sample, and shaft.sldprt at Ver 1
                // matches the sample outside v2.
                Assert.Equal(ServerFixture.SampleFile("v2/Documents/readme.txt"), readme.ToArray());
                var shaft = new MemoryStream();
                archive.GetEntry("shaft.sldprt").Open().CopyTo(shaft);
                Assert.Equal(ServerFixture.SampleFile("Projects/Widget/shaft.sldprt"), shaft.ToArray());
            }
        }
    }
}
