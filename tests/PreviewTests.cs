/*
 * Tests the preview features against the running program, then checks the rules behind them in
 * process. PreviewTests shares one started server through the "server" collection and logs in a
 * fresh client per test. Conversions run in the background, so its tests poll with
 * ServerFixture.Until until a page, status or cached file appears. PreviewRuleTests calls the
 * converters, cache hashing, format choice and thumbnail paths directly. Settings-dependent cases
 * run inside a Probe app domain built from a one-setting config file, so each setting stays out of
 * the test's own domain.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using EPDMCompanionMVC.Controllers;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Services.File;
using EPDMCompanionMVC.Services.File.Converters;
using EPDMCompanionMVC.Utilities;
using Xunit;

namespace Backend.Tests
{
    /// <summary>J23-J26: preview pages, preview info and 3D conversion, HTML preview, thumbnails, through the started program.</summary>
    [Collection("server")]
    public class PreviewTests
    {
        private readonly ServerFixture _server;
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        public PreviewTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Sends a browser-like User-Agent header and asserts 200 before deserializing, so a failed
        /// request shows up as a status mismatch rather than a parse error.
        /// </summary>
        private static Dictionary<string, object> GetJson(Client client, string url)
        {
            var response = client.Get(url, new Dictionary<string, string> { { "User-Agent", "Mozilla/5.0" } });
            Assert.Equal(HttpStatusCode.OK, response.Status);
            return Json.Deserialize<Dictionary<string, object>>(response.Body);
        }

        /// <summary>Polls a status URL until its Status is Complete (4).</summary>
        private static Dictionary<string, object> UntilComplete(Client client, string url)
        {
            Dictionary<string, object> status = null;
            // Polls at most 102 times, 200 ms apart (about 20 seconds), and does not throw on
            // giving up: it returns the last status read, and callers assert Status 4 themselves.
            ServerFixture.Until(() =>
            {
                status = GetJson(client, url);
                return Convert.ToInt32(status["Status"]) == 4;
            }, 102, 200);
            return status;
        }

        [Fact]
        public void PreviewPageShowsImageTextAndConvertedPages()
        {
            var client = _server.LoggedIn();
            string image = client.Get("/Preview/DemoVault/Documents/logo.png").Body;
            // Takes the first img src in the page, which points at the served image.
            string imageUrl = Regex.Match(image, "<img src=\"([^\"]+)\"").Groups[1].Value;
            Assert.Equal(ServerFixture.SampleFile("Documents/logo.png"), client.Bytes(imageUrl, "image/png"));

            string text = client.Get("/Preview/DemoVault/Documents/readme.txt").Body;
            string textUrl = Regex.Match(text, "<iframe src=\"([^\"]+)\"").Groups[1].Value;
            // The readme preview serves the bytes of the sample's "v2" copy, its second version,
            // not its first.
            Assert.Equal(ServerFixture.SampleFile("v2/Documents/readme.txt"), client.Bytes(textUrl, "text/plain"));

            // Another format: the page names the converter's HTML, which may still be converting.
            string viewer = client.Get("/Preview/DemoVault/Documents/spec.pdf").Body;
            // Accepts the /Cache/....html URL from either a src or an href attribute.
            string htmlUrl = Regex.Match(viewer, "(?:src|href)=\"(/Cache/[^\"]+\\.html)\"").Groups[1].Value;
            Assert.NotEmpty(htmlUrl);
            // Waits up to 50 × 200 ms, about 10 seconds, for the converter to write the HTML, then
            // checks its content.
            ServerFixture.Until(() => client.Get(htmlUrl).Status == HttpStatusCode.OK, 50, 200);
            Assert.Contains("<p>spec.pdf (", client.Get(htmlUrl).Body);
        }

        [Fact]
        public void PreviewInfoAnswersImagePathAndConvertsA3DModel()
        {
            var client = _server.LoggedIn();
            var image = GetJson(client, "/PreviewInfo/DemoVault?path=Documents/logo.png");
            // A plain image gets no HWFInfo; only the model further down has conversion info.
            Assert.Null(image["HWFInfo"]);
            // ImagePath comes back URL-encoded, so it is decoded before being fetched.
            Assert.Equal(ServerFixture.SampleFile("Documents/logo.png"), client.Bytes(WebUtility.UrlDecode((string)image["ImagePath"]), "image/png"));

            var model = GetJson(client, "/PreviewInfo/DemoVault?path=Library/model.stl");
            var info = (Dictionary<string, object>)model["HWFInfo"];
            Assert.NotNull(model["ImagePath"]);
            // The conversion status is looked up by the CachedName from HWFInfo, not by the vault
            // path.
            var done = UntilComplete(client, "/FileStatus?path=" + info["CachedName"]);
            Assert.Equal(4, done["Status"]);
            Assert.NotEmpty(client.Bytes((string)model["SWPath"], "application/octet-stream"));

            // An unknown path still answers 200, with a message instead of a status.
            Assert.Equal("The file was not found in the vault.", GetJson(client, "/FileStatus?path=nothing.scs")["Message"]);
        }

        [Fact]
        public void HtmlStatusConvertsAndServesTheHtml()
        {
            var client = _server.LoggedIn();
            // A cache hit records a get in the file's history, so the test keeps to its own sample file.
            var done = UntilComplete(client, "/HtmlStatus?path=Documents/spec.pdf");
            Assert.Equal(4, done["Status"]);
            // WebPath has no leading slash, so one is added to make it a site-relative URL.
            Assert.Contains("<p>spec.pdf (", client.Get("/" + done["WebPath"]).Body);
        }

        [Fact]
        public void ThumbsWritesThumbnailsIntoTheCache()
        {
            var client = _server.LoggedIn();
            // Fresh GUID hashes make the cache folders new for this run, so a png found there must
            // have been written by this request.
            string image = Guid.NewGuid().ToString("N"), blank = Guid.NewGuid().ToString("N");
            client.PostJson("/Service/Thumbs", "[{\"Version\":1,\"Id\":606,\"Type\":0,\"HashedModel\":\"" + image + "\"},"
                + "{\"Version\":2,\"Id\":605,\"Type\":0,\"HashedModel\":\"" + blank + "\"}]");
            // Each posted HashedModel gets a png at /Cache/{hash}/{hash}.png, fetched as
            // image/png.
            client.Bytes("/Cache/" + image + "/" + image + ".png", "image/png");
            client.Bytes("/Cache/" + blank + "/" + blank + ".png", "image/png");

            // The grid setting on: the listing writes its files' thumbnails in the background.
            string list = client.Post("/FileList", new Dictionary<string, string> { { "Path", "Library" }, { "EnableGrid", "true" } }).Body;
            // Takes the first HashedModel in the listing's JSON; the assertion below fails if the
            // listing carried none.
            string hash = Regex.Match(list, "\"HashedModel\":\"([0-9a-f]+)\"").Groups[1].Value;
            Assert.NotEmpty(hash);
            string url = "/Cache/" + hash + "/" + hash + ".png";
            // Until the file is there, the URL falls through to the login page.
            ServerFixture.Until(() => client.Get(url).Message.Content.Headers.ContentType.MediaType == "image/png", 150, 200);
            client.Bytes(url, "image/png");
        }
    }

    /// <summary>The rules the preview jobs rest on: format by extension, cache hash, conversion status.</summary>
    public class PreviewRuleTests
    {
        /// <summary>Runs in an app domain whose appSettings hold one setting (Settings reads appSettings).</summary>
        public class Probe : MarshalByRefObject
        {
            /// <summary>
            /// Runs inside the domain With creates, so the swap it undoes only concerns that
            /// domain.
            /// </summary>
            public Probe()
            {
                // Under Mono, System.Web used outside a web host swaps in its own configuration system, which sees no
                // appSettings: the domain's own is put back.
                FieldInfo system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                // Reading AppSettings first loads the domain's own configuration, so the field
                // then holds it and can be restored after the next line.
                object own = ConfigurationManager.AppSettings == null ? null : system.GetValue(null);
                // Touching HostingEnvironment is what makes System.Web swap the configuration
                // system; the value itself is not needed.
                string unused = HostingEnvironment.ApplicationPhysicalPath;
                system.SetValue(null, own);
            }

            /// <summary>
            /// Writes a temporary config with one appSettings entry and creates an app domain using
            /// it, with the same base directory so the test assemblies load there. Because Probe is
            /// MarshalByRefObject, the returned proxy runs every call inside that domain.
            /// </summary>
            public static Probe With(string key, string value)
            {
                string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".config");
                File.WriteAllText(config, "<configuration><appSettings><add key=\"" + key + "\" value=\"" + value + "\" /></appSettings></configuration>");
                var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
                AppDomain domain = AppDomain.CreateDomain(key + "=" + value, null, setup);
                return (Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName);
            }

            public string Hash(string extension, string session, string user)
            {
                // Every argument is fixed except extension, session and user, so any difference
                // between two hashes comes from those three.
                return FileCache.CachedFile.GetHash("1", "Documents\\logo.png", "logo.png", extension, "DemoVault", new DateTime(2024, 1, 16, 15, 10, 0), session, user);
            }

            public string FolderHash(string session, string user)
            {
                return FileCache.CachedFile.HashVaultPath("DemoVault\\Documents", session, user);
            }

            public FileCache.CachedFile.ConversionStatus Convert(string program, string cache)
            {
                // converterPath is static, and statics are per app domain, so this sets it only
                // inside the probe's domain.
                HwfConverter.converterPath = program;
                return new HwfConverter().Convert(Source(cache), cache).Status;
            }
        }

        [Fact]
        public void SandboxSupportFollowsTheAgentsBrowserVersion()
        {
            // Built from a bare agent string: the Firefox and IE versions decide.
            Assert.True(new BrowserCapabilities("Mozilla/5.0 (X11; Linux x86_64; rv:120.0) Gecko/20100101 Firefox/120.0").SupportsSandbox);
            // Firefox 120 supports the sandbox but Firefox 3.6 does not, and on IE the version
            // decides too: 8 does not, 10 does.
            Assert.False(new BrowserCapabilities("Mozilla/5.0 (Windows; U; Windows NT 6.1; rv:1.9.2) Gecko/20100115 Firefox/3.6").SupportsSandbox);
            var ie8 = new BrowserCapabilities("Mozilla/4.0 (compatible; MSIE 8.0; Windows NT 6.1; Trident/4.0)");
            Assert.True(ie8.IsIE);
            Assert.False(ie8.SupportsSandbox);
            Assert.True(new BrowserCapabilities("Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.1; Trident/6.0)").SupportsSandbox);
        }

        [Fact]
        public void FormatIsChosenByExtension()
        {
            // The model gets a null PDM; only Name is set, and Format is read from it.
            Func<string, FileFormat> format = name => new FileListModel((EPDMCompanionMVC.Utilities.PDM)null) { Name = name }.Format;
            // The upper-case ".PNG" still maps to Image, so matching ignores case.
            Assert.Equal(FileFormat.Image, format("logo.PNG"));
            Assert.Equal(FileFormat.Text, format("readme.txt"));
            Assert.Equal(FileFormat.Html, format("page.htm"));
            Assert.Equal(FileFormat.OutsideIn, format("spec.pdf"));
            Assert.Equal(FileFormat.Undefined, format("notes.xyz"));
            // Every 3D format, and only those, has the 3D converter.
            foreach (string ext in FileService.webGLSupportedFormats)
            {
                // The name is "m" plus the upper-cased extension entry, so this also checks
                // case-insensitive matching for each 3D format.
                Assert.Equal(FileFormat.WebGLSupported, format("m" + ext.ToUpper()));
                Assert.IsType<HwfConverter>(FileService.WebGLConverterMap[ext]);
            }
            // A document format such as .pdf goes to the document converter instead, so it has no
            // entry in the 3D map.
            Assert.False(FileService.WebGLConverterMap.ContainsKey(".pdf"));
        }

        [Fact]
        public void APreviewViewGetsItsModelsPathEncoded()
        {
            var model = new FileListModel((EPDMCompanionMVC.Utilities.PDM)null) { Name = "my logo.png", Path = "Documents/my logo.png" };
            var http = new HttpContextWrapper(new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(TextWriter.Null)));
            var controller = new FileController { Url = new UrlHelper(new RequestContext(http, new RouteData())) };
            var context = new ControllerContext(http, new RouteData(), controller);
            ((IResultFilter)controller).OnResultExecuting(new ResultExecutingContext(context, new ViewResult { ViewData = new ViewDataDictionary(model) }));
            // The space becomes %20 while the slash stays, so only the path segments are encoded.
            Assert.Equal("Documents/my%20logo.png", model.Path);
        }

        [Fact]
        public void CacheHashFollowsCacheDependents()
        {
            // Shared by everyone (the extension is not part of it either).
            var shared = Probe.With("CacheDependents", "");
            // The cache hash is 16 characters long.
            Assert.Equal(16, shared.Hash("png", "s1", "u1").Length);
            // With an empty setting, neither the extension nor the session or user changes the
            // hash.
            Assert.Equal(shared.Hash("png", "s1", "u1"), shared.Hash("html", "s2", "u2"));
            Assert.Equal(shared.FolderHash("s1", "u1"), shared.FolderHash("s2", "u2"));
            var session = Probe.With("CacheDependents", "Session");
            // "Session" makes the hash depend on the session only: changing s1 to s2 changes it,
            // changing u1 to u2 does not.
            Assert.NotEqual(session.Hash("png", "s1", "u1"), session.Hash("png", "s2", "u1"));
            Assert.Equal(session.Hash("png", "s1", "u1"), session.Hash("png", "s1", "u2"));
            Assert.NotEqual(session.FolderHash("s1", "u1"), session.FolderHash("s2", "u1"));
            // The lower-case value "user" still selects per-user hashing, and the session then no
            // longer matters.
            var user = Probe.With("CacheDependents", "user");
            Assert.NotEqual(user.Hash("png", "s1", "u1"), user.Hash("png", "s1", "u2"));
            Assert.Equal(user.Hash("png", "s1", "u1"), user.Hash("png", "s2", "u1"));
        }

        [Fact]
        public void ThumbnailPathStaysInTheContentFolder()
        {
            // A vault path with no trailing separator leaves the rest of the file path starting with one.
            Thumbnail.ContentPath = "/srv/web/Cache/thumbs";
            Thumbnail.LocalVaultPath = "/vaults/demovault";
            // Worked example: stripping "/vaults/demovault" leaves "/Projects/widget.sldprt". Its
            // folder and name land under ContentPath, with the renders folder for the sldprt
            // extension inserted between them.
            Assert.Equal("/srv/web/Cache/thumbs/Projects/Web2SolidWorksThumbnailRenders_sldprt/widget.png",
                Thumbnail.GetThumbnailLocalPath("/vaults/demovault/Projects/widget.sldprt"));
        }

        /// <summary>A model file in a cache folder.</summary>
        private static FileCache.CachedFile Source(string cache)
        {
            // The fields are set first because Hash, used just below, is read from the file; each
            // call stamps LocalFileDate with the current time.
            var file = new FileCache.CachedFile { Vault = "DemoVault", Folder = "Library", Name = "model.stl", Path = "Library\\model.stl", Version = "1", LocalFileDate = DateTime.Now };
            // The file sits in a folder named after its hash inside the cache, and the folder must
            // exist before the model text is written.
            file.SetLocation(Path.Combine(cache, file.Hash));
            Directory.CreateDirectory(file.LocationPath);
            File.WriteAllText(file.Location, "solid model");
            return file;
        }

        /// <summary>A converter program: a shell script taking the model and output paths.</summary>
        private static string Script(string cache, string body)
        {
            // The script is written inside the cache folder, so the test's final Directory.Delete
            // removes it too.
            string path = Path.Combine(cache, Guid.NewGuid().ToString("N") + ".sh");
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // Waits for chmod to finish so the script is executable before the converter starts
            // it.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        [Fact]
        public void ConversionStatusFollowsTheConverterProgram()
        {
            string cache = Path.Combine(Path.GetTempPath(), "preview-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cache);
            // Saves the static converter path; the finally block restores it so later tests get
            // the configured program.
            string program = HwfConverter.converterPath;
            try
            {
                // The script copies its input to the output path, so the conversion produces a
                // file and reports Complete.
                HwfConverter.converterPath = Script(cache, "cp \"$1\" \"$2\"");
                var complete = new HwfConverter().Convert(Source(cache), cache);
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Complete, complete.Status);
                Assert.True(File.Exists(complete.Location));

                // A nonzero exit gives Error, and the exit code is kept on the result.
                HwfConverter.converterPath = Script(cache, "exit 3");
                var failed = new HwfConverter().Convert(Source(cache), cache);
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Error, failed.Status);
                Assert.Equal(3, failed.ExitCode);

                // In the background: Converting at once, Complete when the program ends; the source is then removed
                // and the AfterConversion subscribers run. The same converter then converts in the foreground.
                HwfConverter.converterPath = Script(cache, "sleep 1; cp \"$1\" \"$2\"");
                var source = Source(cache);
                var converter = new HwfConverter();
                bool after = false;
                // The handler only sets a flag, which the test polls below.
                converter.AfterConversion += result => after = true;
                var background = converter.ConvertAsync(source, cache);
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Converting, background.Status);
                // Waits up to 100 × 100 ms, about 10 seconds, for the one-second script to finish.
                ServerFixture.Until(() => background.Status != FileCache.CachedFile.ConversionStatus.Converting, 100, 100);
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Complete, background.Status);
                ServerFixture.Until(() => !File.Exists(source.Location), 20, 100);
                Assert.False(File.Exists(source.Location));
                ServerFixture.Until(() => after, 20, 100);
                Assert.True(after);
                // After the background run, the same converter instance still converts
                // synchronously to Complete.
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Complete, converter.Convert(Source(cache), cache).Status);

                // PreviewGenerationTimeOut (ms) bounds the wait.
                Assert.Equal(FileCache.CachedFile.ConversionStatus.TimedOut, Probe.With("PreviewGenerationTimeOut", "300").Convert(Script(cache, "sleep 5"), cache));
            }
            finally
            {
                HwfConverter.converterPath = program;
                Directory.Delete(cache, true);
            }
        }

        [Fact]
        public void ADocumentConversionWhoseSourceIsLockedIsComplete()
        {
            string cache = Path.Combine(Path.GetTempPath(), "preview-rules-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(cache);
            var source = Source(cache);
            // Locked (immutable), so the source cannot be deleted after the export.
            Process.Start("chattr", "+i " + source.Location).WaitForExit();
            try
            {
                // The document converter runs on the same "solid model" text file, and the export
                // is expected to keep that text.
                var converted = new OutsideInConverter().Convert(source, cache);
                Assert.Equal(FileCache.CachedFile.ConversionStatus.Complete, converted.Status);
                Assert.Contains("solid model", File.ReadAllText(converted.Location));
                // The conversion still counts as Complete even though the source could not be
                // removed.
                Assert.True(File.Exists(source.Location));
            }
            finally
            {
                // The immutable flag is cleared first; otherwise Directory.Delete could not remove
                // the file or its folder.
                Process.Start("chattr", "-i " + source.Location).WaitForExit();
                Directory.Delete(cache, true);
            }
        }
    }
}
