/*
 * Serves vault files to the browser: preview pages, a JSON preview description, a full view page,
 * conversion-status polling, data card details and edits, and the file list and search pages. Most
 * actions clean the incoming path, load the file's model through
 * PDMFileLister.GetFileObjectForFile into a FileListData, and then branch on data.Model.Format.
 * Cached copies live under Settings.GlobalCachePath in folders named by a hash. That hash depends
 * on the vault, the session ID and the user ID. WebGL and HTML conversions are started or looked
 * up through FileService. WebGL conversion records are kept in FileService.CachedFileCache, which
 * ConversionStatus reads so the client can poll until a conversion finishes.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Services;
using EPDMCompanionMVC.Services.DataCard;
using EPDMCompanionMVC.Services.File;
using EPDMCompanionMVC.Services.File.Converters;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Web.Mvc;
using static EPDMCompanionMVC.Services.File.FileCache;

namespace EPDMCompanionMVC.Controllers
{
    [Authorize]
    public class FileController : BaseController
    {
        /// <summary>
        /// These paths are resolved against the application base directory once, when the type is
        /// initialised.
        /// </summary>
        public static string brokerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"eDrawingsWebViewer\server\bin\win64_vc14\server.exe");
        /// <summary>
        /// brokerSettingsPath ends with a backslash, and the plain string concatenations below rely
        /// on that to form valid file paths such as ...\brokerSettings\server.xml.
        /// </summary>
        public static string brokerSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"eDrawingsWebViewer\server\brokerSettings\");
        public static string brokerArgs = @"-settingsfile " + brokerSettingsPath + @"server.xml";
        public static string serverConfigFile = brokerSettingsPath + @"server.xml";
        public static string viewerConfigFile = brokerSettingsPath + @"viewer_csr.xml";

        /// <summary>
        /// Reads only the process environment block, so the value is whatever the process inherited
        /// or set itself.
        /// </summary>
        public static string GetEnvironmentVariable(string variable) => Environment.GetEnvironmentVariable(variable, EnvironmentVariableTarget.Process);

        /// <summary>
        /// Resolves the local host name and returns the first IPv4 address. If there is none, it
        /// returns an empty string. DNS failures are not caught here.
        /// </summary>
        public static string GetLocalIPAddress() => Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? "";

        /// <summary>
        /// Renders a format-specific preview page for a single file and downloads the file into the
        /// per-session cache first.
        /// </summary>
        [VerifyTokenFilter("File")]
        [ActionName("Preview")]
        [HandleError(View = "Error")]
        public ActionResult Preview(string path, string file)
        {
            // Asks the browser to display the response in place rather than save it as a download.
            Response.AppendHeader("Content-Disposition", "inline");
            string fixedFullPath = CleanPath(path, file);

            ViewBag.Path = Path.GetDirectoryName(fixedFullPath);
            ViewBag.File = file;

            ViewBag.AllowScript = true;

            // A leading backslash is added so the cache path can be appended to the application's
            // web root. For example, a setting of "cache" becomes "\cache".
            string cachePath = Settings.GlobalCachePath.Insert(0, @"\");
            string serverRoot = Server.MapPath("~");
            string appWebPath = Url.Content("~");

            // The cache folder name depends on the vault directory, the session ID and the user
            // ID, so different sessions or users resolve to different folders.
            string hashOfPath = HashVaultPath(Path.Combine(User.Vault, Path.GetDirectoryName(fixedFullPath)), HttpContext.Session.SessionID, pdm.User.ID.ToString());
            string fileName = Path.GetFileName(fixedFullPath);

            // This is the web-relative location of the cached file, for example
            // "\cache\<hash>\part.sldprt". It is used both for the URL and for the physical path.
            string queryResult = Path.Combine(cachePath, hashOfPath, fileName);
            ViewBag.WebPath = CleanUrl(appWebPath + queryResult);
            // The leading backslash is trimmed because Path.Combine discards serverRoot when its
            // second argument is rooted.
            ViewBag.FileLocation = Path.Combine(serverRoot, queryResult.TrimStart('\\'));

            try
            {
                var data = new FileListData();
                PDMFileLister.GetFileObjectForFile(pdm, data, path);


                var format = data.Model.Format;

                // Downloads the file into the cache through GetFile with no hash. The cleaned
                // download location is exposed to the views.
                ViewBag.FilePath = GetFile(data.Model.Path, null);

                // For HTML files, the cached copy is HTML-encoded and rewritten in place, so the
                // Html renderer shows the markup as text instead of running it. A missing or empty
                // file is left untouched.
                if (format == FileFormat.Html)
                {
                    try
                    {
                        string writeContents = String.Empty;
                        if (System.IO.File.Exists((string)ViewBag.FileLocation))
                        {
                            writeContents = System.Net.WebUtility.HtmlEncode(System.IO.File.ReadAllText((string)ViewBag.FileLocation));
                        }
                        if (writeContents != String.Empty)
                        {
                            System.IO.File.Delete((string)ViewBag.FileLocation);
                            System.IO.File.WriteAllText((string)ViewBag.FileLocation, writeContents);
                        }
                    }
                    catch
                    {
                        if (System.IO.File.Exists((string)ViewBag.FileLocation) == false)
                        {
                            ViewBag.Message = "Error encoding HTML preview";
                            ViewBag.Error = true;
                            return View("Error");
                        }
                    }
                }

                // SolidWorks, eDrawing and WebGL-capable formats use the default Preview view.
                // Image, text, HTML and video formats have dedicated renderer views.
                switch (format)
                {
                    case FileFormat.SolidWorks:
                    case FileFormat.eDrawing:
                    case FileFormat.WebGLSupported:
                        {
                            return View(data.Model);
                        }
                    case FileFormat.Image:
                        {
                            return View("~/Views/Renderer/Image.cshtml", data.Model);
                        }
                    case FileFormat.Text:
                        {
                            return View("~/Views/Renderer/Text.cshtml", data.Model);
                        }
                    case FileFormat.Html:
                        {
                            return View("~/Views/Renderer/Html.cshtml", data.Model);
                        }
                    case FileFormat.Video:
                        {
                            return View("~/Views/Renderer/Video.cshtml", data.Model);
                        }
                    // OutsideIn, Undefined and any other format get an HTML conversion prepared by
                    // PrepareViewBagForOracle and are shown in the generic viewer.
                    case FileFormat.OutsideIn:
                    case FileFormat.Undefined:
                    default:
                        {
                            PrepareViewBagForOracle(data);
                            return View("~/Views/File/Viewer.cshtml", data.Model);
                        }
                }
            }
            catch (COMException e)
            {
                string message = e.Message;
                ViewBag.Message = message.Substring(message.IndexOf("\n") + 1);
                ViewBag.Error = true;
                return View("Error");
            }
        }

        /// <summary>
        /// This is the JSON payload returned by PreviewInfo. Which fields are filled depends on the
        /// file format; fields that are not set serialise as null.
        /// </summary>
        public class PreviewInfoModel
        {
            public string File;

            public string SWPath;

            public string WebGLPath;

            public string Path;

            public string ImagePath;

            public string WebPath;

            public CachedFile HWFInfo;

            public CachedFile WVXInfo;
        }

        public void GetWebSocketPoint(ref CachedFile converted)
        {
        }

        /// <summary>
        /// Returns JSON describing how the client should preview a file: a thumbnail URL and, for
        /// WebGL-capable files, the conversion record and its URL. Responses are never cached.
        /// </summary>
        [ActionName("PreviewInfo")]
        [VerifyTokenFilter("File")]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult PreviewInfo(string vault, string path)
        {
            var infoModel = new PreviewInfoModel();

            string fixedFullPath = CleanPath(path);

            infoModel.Path = Path.GetDirectoryName(fixedFullPath);
            // File holds the path exactly as received, while Path holds the directory of the
            // cleaned path.
            infoModel.File = path;

            string cachePath = Settings.GlobalCachePath.Insert(0, @"\");
            string serverRoot = Server.MapPath("~");
            string appWebPath = Url.Content("~");

            string fileName = Path.GetFileName(fixedFullPath);
            string cachedFileName;

            try
            {
                var data = new FileListData();
                PDMFileLister.GetFileObjectForFile(pdm, data, path);
                // The CachedFile's Hash names the cache folder used for the download, the
                // thumbnail and the converted output below.
                var cachedFile = new CachedFile(data.Model, pdm.Vault.Name, HttpContext.Session.SessionID, pdm.User.ID.ToString());
                string queryResult = System.IO.Path.Combine(cachePath, cachedFile.Hash, fileName);
                infoModel.WebPath = CleanUrl(appWebPath + queryResult);

                var format = data.Model.Format;

                // Returning null makes MVC send an empty response. These formats need no preview
                // information because their views render them directly.
                if (format == FileFormat.Html || format == FileFormat.Video || format == FileFormat.Text)
                {
                    return null;
                }

                // Images are downloaded into the hashed folder, and their URL is URL-encoded for
                // the client.
                if (format == FileFormat.Image)
                {
                    var cachedPath = GetFile(path, cachedFile.Hash);
                    infoModel.ImagePath = EncodingExtensions.EncodeValue(Url, CleanUrl(Url.Content("~") + cachedPath));
                }

                // The thumbnail is "<hash>.png" next to the cached file. It is rendered only when
                // it does not exist yet, so later requests reuse it.
                if (format == FileFormat.SolidWorks || format == FileFormat.WebGLSupported)
                {
                    string imagePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(serverRoot + queryResult), cachedFile.Hash + ".png");
                    if (!System.IO.File.Exists(imagePath))
                    {
                        var cachedPath = GetFile(path, cachedFile.Hash);
                        string extension = data.Model.Extension;
                        // Path.GetExtension yields ".sldprt", ".slddrw" and ".sldasm" here.
                        // EndsWith is case-sensitive, so an upper-case extension goes to the
                        // non-SolidWorks renderer.
                        if (extension.EndsWith(System.IO.Path.GetExtension("sw.documentformats.file.sldprt")) || extension.EndsWith(System.IO.Path.GetExtension("sw.documentformats.file.slddrw")) || extension.EndsWith(System.IO.Path.GetExtension("sw.documentformats.file.sldasm")))
                        {
                            imagePath = SolidWorksRenderer.RenderImage(Server.MapPath(infoModel.WebPath), cachedFile.Hash);
                        }
                        else
                        {
                            imagePath = RendererController.RenderNonSWFile(pdm, Server.MapPath(infoModel.WebPath), cachedFile.Hash);
                        }
                    }
                    // The renderer may return null. In that case no ImagePath is set and the
                    // client receives none.
                    if (imagePath != null)
                    {
                        // Converts the physical path to a web path by swapping the server root for
                        // the application's virtual root. For example, "C:\site\cache\h\h.png"
                        // becomes "/cache\h\h.png" before cleaning and encoding.
                        infoModel.ImagePath = imagePath.Replace(Server.MapPath("~"), Url.Content("~"));
                        infoModel.ImagePath = EncodingExtensions.EncodeValue(Url, CleanUrl(infoModel.ImagePath));
                    }

                    // The file downloaded under its original name is renamed to
                    // CachedFile.CachedName inside the same hash folder. Its read-only flag is
                    // cleared first.
                    string previousPath = serverRoot.TrimEnd('\\') + queryResult;
                    if (System.IO.File.Exists(previousPath))
                    {
                        try
                        {
                            FileCache.SetReadOnly(previousPath, false);

                            cachedFileName = cachedFile.CachedName;
                            string newPath = serverRoot.TrimEnd('\\') + System.IO.Path.Combine(cachePath, cachedFile.Hash, cachedFileName);
                            System.IO.File.Move(previousPath, newPath);
                        }
                        catch (Exception)
                        { }
                    }

                    CachedFile cachedFileInfo = null;
                    // A new conversion is requested unless a record under "<hash>.scs" is already
                    // Converting. This stops repeated polls from starting duplicate conversions of
                    // the same file.
                    if (FileService.CachedFileCache.TryGetValue("" + cachedFile.Hash + ".scs", out cachedFileInfo) == false || cachedFileInfo.Status != CachedFile.ConversionStatus.Converting)
                    {
                        BaseConverter converter;
                        // The converter is chosen by file extension. Extensions with no WebGL
                        // converter leave HWFInfo and SWPath unset.
                        if (FileService.WebGLConverterMap.TryGetValue(data.Model.Extension, out converter))
                        {
                            cachedFileInfo = FileService.GlobalCache.GetFile(pdm.Vault, cachedFile, converter);
                            // The record is stored under its CachedName so that ConversionStatus
                            // can later return it to the polling client.
                            FileService.CachedFileCache[cachedFileInfo.CachedName] = cachedFileInfo;
                            infoModel.HWFInfo = cachedFileInfo;
                            infoModel.SWPath = Url.Content("~") + cachedFileInfo.WebPath.Replace("\\", "/");
                        }
                    }
                    else
                    {
                        infoModel.HWFInfo = cachedFileInfo;
                        infoModel.SWPath = Url.Content("~") + cachedFileInfo.WebPath.Replace("\\", "/");
                    }
                }
            }
            catch (Exception e)
            {
                SetNoCacheHeaders(HttpContext.Response);

                string message = e.Message;
                return JsonError(message.Substring(message.IndexOf("\n") + 1));
            }
            SetNoCacheHeaders(HttpContext.Response);

            return CustomJsonResult.Json(infoModel, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Downloads one vault file into the physical cache folder and returns the cleaned local
        /// path. For example, a cachePath of "\cache" maps through "~/cache". The fileHash
        /// argument, which may be null, is passed on to ServiceController.Download unchanged.
        /// </summary>
        internal string GetFile(string path, string fileHash)
        {
            var cachePath = Settings.GlobalCachePath.Insert(0, @"\");

            DownloadParam[] downloadParams = { new DownloadParam(CleanPath(path)) };
            ServiceController.Download(pdm, ref downloadParams, Server.MapPath("~" + cachePath.Replace('\\', '/')), cachePath, fileHash, HttpContext.Session.SessionID);

            return CleanPath(downloadParams[0].DownloadLocation);
        }

        /// <summary>
        /// Requests the HTML preview conversion, passing the URL of the Outside In assets, and sets
        /// the viewer's flags from its status. Error shows nothing and does not poll. Converting
        /// polls. Any other status shows the result and serialises the record for the page. If the
        /// result is null, the flags keep their false/Unknown defaults and HtmlPath is not set.
        /// </summary>
        private void PrepareViewBagForOracle(FileListData data)
        {
            var cachedFile = new CachedFile(data.Model, pdm.Vault.Name, HttpContext.Session.SessionID, pdm.User.ID.ToString());
            CachedFile convertedFile = FileService.GetHtmlPreviewFile(pdm.Vault, cachedFile, UrlHelper.GenerateContentUrl("~/lib/outsideinassets", HttpContext));

            ViewBag.PollWVX = false;
            ViewBag.ShowWVX = false;
            ViewBag.WVXConversionStatus = CachedFile.ConversionStatus.Unknown;
            if (convertedFile != null)
            {
                ViewBag.HtmlPath = Url.Content("~") + convertedFile.WebPath.Replace("\\", "/");
                ViewBag.WVXConversionStatus = convertedFile.Status;
                if (convertedFile.Status == CachedFile.ConversionStatus.Error)
                {
                    ViewBag.ShowWVX = false;
                    ViewBag.PollWVX = false;
                }
                else if (convertedFile.Status == CachedFile.ConversionStatus.Converting)
                {
                    ViewBag.PollWVX = true;
                }
                else
                {
                    ViewBag.ShowWVX = true;
                    ViewBag.WVXJSON = (new System.Web.Script.Serialization.JavaScriptSerializer()).Serialize(convertedFile);
                }
            }
        }
        #region List
        /// <summary>
        /// Lists one folder. The page itself is built by GenerateFileListView from the path.
        /// </summary>
        [HttpGet]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter]
        public ActionResult List(string path)
        {
            return GenerateFileListView(path, null);
        }
        #endregion

        #region Search
        /// <summary>
        /// Shows search results for a keyword through the same list view as List.
        /// </summary>
        [HttpGet]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter]
        public ActionResult Search(string keyword)
        {
            ViewBag.Keyword = keyword;
            return GenerateFileListView(null, keyword);
        }

        /// <summary>
        /// Turns the search form post into a redirect to the GET Search action, carrying the vault
        /// and keyword from the form.
        /// </summary>
        [HttpPost]
        public ActionResult Search()
        {
            var keyword = Request.Form["keyword"];
            keyword = keyword == null ? "" : keyword.Replace(@"\", "%5C").Replace("/", "%2F");
            return RedirectToAction("Search", new { vault = Request.Form["vault"], keyword = Request.Form["keyword"] });
        }
        #endregion

        #region View

        /// <summary>
        /// Renders the full view page for a file. Simple formats are returned directly. Other
        /// formats start or look up an HTML conversion and, where a converter exists, a WebGL
        /// conversion, and set viewer flags for each.
        /// </summary>
        [ActionName("View")]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter]
        [HandleError(View = "Error")]
        public ActionResult ViewAction(string path, string file, int? page, int? html)
        {
            Response.AppendHeader("Content-Disposition", "inline");
            string fixedFullPath = CleanPath(path, file);
            ViewBag.Path = Path.GetDirectoryName(fixedFullPath);
            ViewBag.File = file;
            // A missing page number defaults to 0.
            ViewBag.Page = page ?? 0;
            ViewBag.AllowScript = true;

            string tempPath = GetFileTempPath();
            string serverRoot = Server.MapPath("~");
            string appWebPath = Url.Content("~");

            // The file path is trimmed so Path.Combine keeps the temp prefix. For example,
            // "\temp", "V" and "\Proj\a.sldprt" give "\temp\V\Proj\a.sldprt".
            string outputHTMLDir = Path.Combine(tempPath, User.Vault, fixedFullPath.TrimStart('\\'));

            ViewBag.WebPath = CleanUrl(appWebPath + outputHTMLDir);
            ViewBag.FileLocation = Path.Combine(serverRoot, outputHTMLDir.TrimStart('\\'));

            // All flags are initialised up front so the view sees defined values on every return
            // path, including the early one below.
            ViewBag.PollWVX = false;
            ViewBag.ShowWVX = false;
            ViewBag.PollWebGl = false;
            ViewBag.ShowWebGl = false;
            ViewBag.WebGlConversionStatus = CachedFile.ConversionStatus.Unknown;
            ViewBag.WVXConversionStatus = CachedFile.ConversionStatus.Unknown;

            try
            {
                FileListData data = new FileListData();
                PDMFileLister.GetFileObjectForFile(pdm, data, fixedFullPath);
                FileFormat format = data.Model.Format;
                // These formats are rendered by the view itself, with no conversion.
                if (format == FileFormat.Html 
                    || format == FileFormat.Image 
                    || format == FileFormat.Video 
                    || format == FileFormat.Text)
                {
                    return View(data.Model);
                }

                var cachedFile = new CachedFile(data.Model, pdm.Vault.Name, HttpContext.Session.SessionID, pdm.User.ID.ToString());
                // An HTML preview conversion is requested for every remaining format. Its status
                // sets the WVX flags using the same rules as PrepareViewBagForOracle.
                CachedFile convertedFile = FileService.GetHtmlPreviewFile(pdm.Vault, cachedFile, UrlHelper.GenerateContentUrl("~/lib/outsideinassets", HttpContext));

                if (convertedFile != null)
                {
                    ViewBag.HtmlPath = Url.Content("~") + convertedFile.WebPath.Replace("\\", "/");
                    ViewBag.WVXConversionStatus = convertedFile.Status;
                    if (convertedFile.Status == CachedFile.ConversionStatus.Error)
                    {
                        ViewBag.ShowWVX = false;
                        ViewBag.PollWVX = false;
                    }
                    else if (convertedFile.Status == CachedFile.ConversionStatus.Converting)
                    {
                        ViewBag.PollWVX = true;
                    }
                    else
                    {
                        ViewBag.ShowWVX = true;
                        ViewBag.WVXJSON = (new System.Web.Script.Serialization.JavaScriptSerializer()).Serialize(convertedFile);
                    }
                }

                BaseConverter converter;
                // A WebGL conversion is attempted only for extensions with a registered converter.
                if (FileService.WebGLConverterMap.TryGetValue(data.Model.Extension, out converter))
                {
                    ViewBag.AllowScript = true;

                    convertedFile = FileService.GlobalCache.GetFile(pdm.Vault, cachedFile, converter);
                    ViewBag.WebGlConversionStatus = convertedFile.Status;
                    if (convertedFile.Status == CachedFile.ConversionStatus.Error)
                    {
                        ViewBag.ShowWebGl = false;
                        ViewBag.PollWebGl = false;
                    }
                    else if (convertedFile.Status == CachedFile.ConversionStatus.Converting)
                    {
                        ViewBag.PollWebGl = true;
                    }
                    else
                    {
                        ViewBag.ShowWebGl = true;
                    }

                    // Backslashes are turned into slashes because WebPath is a file-system style
                    // relative path but is used here as a URL.
                    ViewBag.SWPath = Url.Content("~") + convertedFile.WebPath.Replace("\\", "/");

                    ViewBag.Poll = "";
                    string lang = "&lang=" + LocalizationManager.LanguageCode;
                    // Builds the URL of the WebGL viewer page with the encoded converted-file URL
                    // as its hwf parameter. The language parameter is kept separately in
                    // ViewBag.Lang.
                    string buildZVFPath = Url.Content("~") + "viewer/Web2.html?hwf=" + EncodingExtensions.EncodeValue(Url, ViewBag.SWPath);
                    ViewBag.Lang = lang;
                    ViewBag.WebGLSourceString = buildZVFPath;
                    return View(data.Model);
                }
                // Without a converter, the WebGL status stays Unknown, so the view neither shows
                // nor polls WebGL.
                ViewBag.WebGlConversionStatus = CachedFile.ConversionStatus.Unknown;
                return View(data.Model);
            }
            catch (COMException e)
            {
                string message = e.Message;
                ViewBag.Message = message.Substring(message.IndexOf("\n") + 1);
                ViewBag.Error = true;
                return View("Error");
            }

        }
        #endregion

        #region Status
        /// <summary>
        /// Returns the recorded conversion for a cache key, which is the CachedName stored by
        /// PreviewInfo. If no record exists, it returns a localised not-found message. GET is
        /// allowed and the response is never cached.
        /// </summary>
        [VerifyTokenFilter("File")]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult ConversionStatus(string path)
        {
            CustomJsonResult result = CustomJsonResult.Json(new { Message = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound") });

            if (FileService.CachedFileCache.ContainsKey(path))
            {
                result = CustomJsonResult.Json(FileService.CachedFileCache[path]);
            }

            result.JsonRequestBehavior = JsonRequestBehavior.AllowGet;

            SetNoCacheHeaders(this.Response);
            return result;
        }

        /// <summary>
        /// Returns the HTML preview conversion record for a file, creating the conversion if
        /// needed. The client polls this action.
        /// </summary>
        [VerifyTokenFilter("File")]
        [HttpGet]
        [OutputCache(NoStore = true, Duration = 0)]
        public ActionResult HtmlConversionStatus(string path)
        {
            new BrowserCapabilities(this.Request);
            string editableLayoutHash = "";
            try
            {
                // The path may carry a flag after its last '#'. For example, "\P\a.docx#true"
                // becomes the path "\P\a.docx" and the flag "true". A '#' at position 0 is not
                // treated as a separator. A null path leaves the flag empty.
                int index = path.LastIndexOf('#');
                if (index > 0)
                {
                    editableLayoutHash = path.Substring(index + 1);
                    path = path.Substring(0, index);
                }
            }
            catch (Exception)
            {
                editableLayoutHash = "";
            }

            FileListData data = new FileListData();
            PDMFileLister.GetFileObjectForFile(pdm, data, path);
            CachedFile cachedFile = new CachedFile(data.Model, pdm.Vault.Name, this.HttpContext.Session.SessionID, pdm.User.ID.ToString());

            bool htmlNotSupportWAX = false;
            // The flag takes effect only on non-mobile browsers and only when it equals "true",
            // ignoring case. Firefox always resets it to false.
            if (!this.HttpContext.Request.Browser.IsMobileDevice && string.Compare(editableLayoutHash, "true", true) == 0)
            {
                htmlNotSupportWAX = true;
            }
            if (string.Compare(this.HttpContext.Request.Browser.Browser, "Firefox", true) == 0)
            {
                htmlNotSupportWAX = false;
            }
            CustomJsonResult result = CustomJsonResult.Json(FileService.GetHtmlPreviewFile(pdm.Vault, cachedFile, UrlHelper.GenerateContentUrl("~/lib/outsideinassets", HttpContext), htmlNotSupportWAX));
            result.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            SetNoCacheHeaders(this.Response);
            return result;
        }
        #endregion

        #region DataCard
        /// <summary>
        /// Renders the data card page for a file. It passes whether downloads are denied for the
        /// vault and whether the client is Android.
        /// </summary>
        [HttpGet]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter()]
        public ActionResult DataCard(string path, string file)
        {
            ViewBag.DenyDownload = Settings.DenyDownload(pdm.Vault);//for other users access control

            string fixedFullPath = CleanPath(path, file);

            ViewBag.Path = Path.GetDirectoryName(fixedFullPath);

            var fileData = new FileListData();
            PDMFileLister.GetFileObjectForFile(pdm, fileData, fixedFullPath);

            ViewBag.IsAndroid = IsAndroid;

            return View(fileData.Model);
        }

        #region DataCard Configurations
        /// <summary>
        /// Returns JSON with the card's layout, configurations, controls and rights, and whether
        /// the card can be edited. If the file has no data card, a JSON error is returned instead.
        /// </summary>
        [HttpGet]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter()]
        public ActionResult DataCardInfo(string path)
        {
            string fixedFullPath = CleanPath(path);

            ViewBag.Path = Path.GetDirectoryName(fixedFullPath);

            var fileData = new FileListData();
            PDMFileLister.GetFileObjectForFile(pdm, fileData, fixedFullPath);

            var file = fileData.Model;

            if (DataCardService.IsDataCardExists(file))
            {
                // The layout defaults to Flat and is replaced by the card's own setting only when
                // the card implements IEdmCardInternal.
                int webView = Convert.ToInt32(WebCardView.Flat);

                List<string> configurations = DataCardService.GetConfigurations(file.File);

                IEdmCard6 card = DataCardService.GetCard(file);
                List<Control> controls = DataCardService.GetControls(pdm, card as IEdmCard7, file);

                Rights rights = new Rights(file);

                var cardInternal = card as IEdmCardInternal;
                if (cardInternal != null)
                {
                    webView = cardInternal.Webview;
                }

                // Editing starts from the site setting. With the setting on, a locked file stays
                // editable only when it is locked on this machine and in this folder. With the
                // setting off, the reason remains EditNotAllowed.
                bool settingEditable = Settings.AllowDataCardEdit;
                bool editable = settingEditable;
                var reason = NotEditableReasons.EditNotAllowed;

                if (settingEditable && file.Locked)
                {
                    if (!file.IsLockedOnThisMachine)
                    {
                        editable = false;
                        reason = NotEditableReasons.Elsewhere;
                    }
                    else if (!file.IsLockedInThisFolder)
                    {
                        editable = false;
                        reason = NotEditableReasons.InOtherFolder;
                    }
                }
                // The reason field is included only when the card is not editable. For example, an
                // unlocked file with editing enabled returns editable true and no reason.
                if (editable)
                {
                    return CustomJsonResult.Json(new { webView, configurations, controls, editable, rights }, JsonRequestBehavior.AllowGet);
                }
                else
                {
                    return CustomJsonResult.Json(new { webView, configurations, controls, editable, reason, rights }, JsonRequestBehavior.AllowGet);
                }
            }
            return JsonError("Data card for this file extension doesn't exist");
        }

        /// <summary>
        /// Returns the card values of one configuration together with the file's configuration
        /// list. Request validation is disabled, so submitted values containing markup characters
        /// are not rejected by ASP.NET.
        /// </summary>
        [HttpGet]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        [VerifyTokenFilter("File")]
        [VerifyVaultFilter()]
        [ValidateInput(false)]
        public ActionResult DataCardValues(string path, string configName)
        {
            string fixedFullPath = CleanPath(path);

            ViewBag.Path = Path.GetDirectoryName(fixedFullPath);

            var fileData = new FileListData();
            PDMFileLister.GetFileObjectForFile(pdm, fileData, fixedFullPath);

            var configurations = DataCardService.GetConfigurations(fileData.Model.File);
            var valueList = DataCardService.GetConfigurationValues(pdm, fileData.Model, configName);

            // The values are sorted with the default ordering of their element type before being
            // returned.
            valueList.Sort();

            return CustomJsonResult.Json(new { configName, configurations, valueList }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Saves edited card values. All entries are taken to belong to one file, whose path is
        /// read from the first entry. A null or empty list gives an empty response.
        /// </summary>
        [HttpPost]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        [VerifyTokenFilter("File")]
        public ActionResult DataCardValues(List<DataCardConfig> configs)
        {
            if (configs == null || configs.Count == 0)
            {
                return null;
            }

            string path = CleanPath(configs[0].path);

            var data = PDMFileLister.GetFileModelForFile(pdm, path);

            var duplicatedConfigs = DataCardService.UpdateConfigurations(pdm, data, configs);

            // Returns whatever UpdateConfigurations reports, as JSON.
            return CustomJsonResult.Json(duplicatedConfigs, JsonRequestBehavior.AllowGet);
        }
        #endregion
        #endregion

        #region Location
        /// <summary>
        /// Passes the path and keyword to the view unchanged.
        /// </summary>
        [VerifyTokenFilter("File")]
        public ActionResult Location(string path, string keyword)
        {
            ViewBag.Path = path;
            ViewBag.Keyword = keyword;

            return View();
        }
        #endregion

        #region Other
        /// <summary>
        /// Builds the pager shared by List and Search and renders the "List" view for both actions.
        /// The pager records the current action and controller so its links return to the same
        /// action.
        /// </summary>
        internal ActionResult GenerateFileListView(string path, string keyword)
        {
            var pager = new Pager(0, GetPageNumber(), GetItemsPerPage());
            pager.Action = HttpContext.Request.RequestContext.RouteData.GetRequiredString("action");
            pager.Controller = HttpContext.Request.RequestContext.RouteData.GetRequiredString("controller");
            pager.Sort = Sort;
            pager.Ascending = GetSortOrder();
            // The vault is always added to the pager's route values. The path and keyword are
            // added only when not empty, so List links carry the path and Search links carry the
            // keyword.
            pager.DefaultRouteValues.Add("vault", User.Vault);
            if (!string.IsNullOrEmpty(path)) pager.DefaultRouteValues.Add("path", path);
            if (!string.IsNullOrEmpty(keyword)) pager.DefaultRouteValues.Add("keyword", keyword);

            ViewBag.Pager = pager;
            ViewBag.FilesView = GetView();
            return View("List");
        }
        #endregion Other
    }
}
