/*
 * Fetches a vault file into a temp folder and hands its site-relative URL, through ViewBag values,
 * to the view that displays that file type: HTML, image, text, video, eDrawing or a rendered
 * SolidWorks image. Each fetch goes through GetFile, which downloads with the inherited pdm
 * connection and the session ID. The image actions then reopen the downloaded image from disk to
 * get its width-to-height ratio. RenderError builds a cached HTML preview instead of downloading.
 * The static RenderNonSWFile stands apart: it asks the vault for a preview bitmap and converts it
 * to PNG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Web.Mvc;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Services.File;
using static EPDMCompanionMVC.Services.File.FileCache;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Controllers
{
    public class RendererController : BaseController
    {
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult RenderHtml(string filepath, bool popup = false)
        {
            // Both flags start false so that a null from GetFile leaves the view marked as failed,
            // with scripts not allowed.
            ViewBag.AllowScript = false;
            ViewBag.Success = false;
            ViewBag.Name = Path.GetFileName(filepath);

            var path = GetFile(filepath);
            if (path != null)
            {
                ViewBag.AllowScript = true;
                ViewBag.Success = true;
            }

            // When path is null the concatenation yields only the application root.
            ViewBag.HtmlPath = CleanUrl(Url.Content("~") + path);
            ViewBag.FilePath = filepath;
            ViewBag.Popup = popup;

            var capabilities = new BrowserCapabilities(Request);
            // The download above has already run by this point; browsers without sandbox support
            // get a separate view that shows their browser string.
            if (capabilities.SupportsSandbox == false)
            {
                ViewBag.Browser = capabilities.GetBrowserString();
                return View("UnsupportedHtml");
            }

            return View("Html");
        }

        public ActionResult RenderError(string filepath)
        {
            // The path is normalised to backslash separators before the file lookup below.
            filepath = filepath.Replace('/', '\\');
            ViewBag.Name = Path.GetFileName(filepath);

            try
            {
                var flData = new FileListData();
                PDMFileLister.GetFileObjectForFile(pdm, flData, filepath, false, null);

                // The cache entry is tied to the vault name, the session ID and the user ID.
                var cFile = new CachedFile(flData.Model, pdm.Vault.Name, HttpContext.Session.SessionID,
                    pdm.User.ID.ToString());
                var cached = FileService.GetHtmlPreviewFile(pdm.Vault, cFile,
                    UrlHelper.GenerateContentUrl("~/lib/outsideinassets", HttpContext),false);

                ViewBag.CachedFile = cached;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or the preview is shown as a message; the same Error
                // view is returned either way.
                ViewBag.ErrorMessage = ex.Message;
            }


            return View("Error");
        }

        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult RenderImageFile(string filepath, bool popup = false)
        {
            ViewBag.Name = Path.GetFileName(filepath);
            var path = GetFile(filepath);
            ViewBag.ImagePath = CleanUrl(Url.Content("~") + path);
            // GetImageRatio expects this form, a URL starting with the application root, so that
            // it can map the URL back to a disk path.
            ViewBag.ImageRatio = GetImageRatio(ViewBag.ImagePath);
            ViewBag.Popup = popup;

            return View("Image");
        }

        public ActionResult RenderSolidWorksFile(string filePath, int width, int height, bool popup = false,
            int viewType = 0)
        {
            // This action handles its own exceptions and sets HasError and Exception, rather than
            // relying on a HandleError attribute.
            try
            {
                ViewBag.ViewType = viewType;
                ViewBag.FilePath = filePath;
                ViewBag.Width = width;
                ViewBag.Height = height;
                // The result is null when no image was rendered, and GetImageRatio then gives 1.
                ViewBag.ImagePath = HandleSolidWorksFile(filePath, width, height);
                ViewBag.ImageRatio = GetImageRatio(ViewBag.ImagePath);
                ViewBag.Popup = popup;
                ViewBag.HasError = false;
                return View("Image");
            }
            catch (Exception ex)
            {
                ViewBag.HasError = true;
                ViewBag.Exception = ex;
                return View("Error");
            }
        }

        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult RenderText(string filepath)
        {
            var path = GetFile(filepath);
            ViewBag.TextPath = CleanUrl(Url.Content("~" + path));
            return View("Text");
        }

        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult RenderVideo(string filepath)
        {
            var path = GetFile(filepath);
            ViewBag.VideoPath = CleanUrl(Url.Content("~" + path));
            ViewBag.VideoType = "video/mpeg";
            ViewBag.Name = Path.GetFileName(filepath);
            return View("Video");
        }

        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult RendereDrawing(string filepath)
        {
            var path = GetFile(filepath);
            ViewBag.SWPath = CleanUrl(Url.Content("~" + path));

            return View("eDrawing");
        }

        internal string GetFile(string path)
        {
            var dir = GetFileTempPath();

            var fileParams = new[] { new DownloadParam(CleanPath(path)) };

            // Both the physical folder and the relative folder are passed, and Download writes
            // each file's result into the array passed by ref.
            ServiceController.Download(pdm, ref fileParams, Server.MapPath("~" + dir), dir, null,
                HttpContext.Session.SessionID);
            // Only one parameter was sent, so the single result is at index 0.
            return CleanPath(fileParams[0].DownloadLocation);
        }

        internal string HandleSolidWorksFile(string filepath, int width, int height)
        {
            var path = GetFile(filepath);
            var impath = SolidWorksRenderer.RenderImage(Server.MapPath(string.Format("~/{0}", path)), null);
            ViewBag.Width = width;
            ViewBag.Height = height;
            ViewBag.Name = Path.GetFileName(filepath);
            if (impath != null)
            {
                // Converts the physical image path into a URL by swapping the physical site root
                // for the application's virtual root.
                string relativePath = CleanUrl(impath.Replace(Server.MapPath("~"),
                    Url.Content("~")));
                return relativePath;
            }

            return null;
        }

        internal double GetImageRatio(string imgpath)
        {
            if (string.IsNullOrWhiteSpace(imgpath)) return 1;

            // SVG files are not read as bitmaps, so they use a ratio of 1.
            if (imgpath.ToLower().EndsWith(".svg")) return 1; // SVG
            // Strips the virtual root from the URL and prefixes the physical root; for example,
            // "/app/tmp/a.png" with root "/app/" becomes the site folder plus "tmp/a.png".
            var fullPath = CleanPath(Server.MapPath("~\\") + imgpath.Substring(Url.Content("~").Length));

            double width = 0, height = 0;

            using (var bitmap = new Bitmap(fullPath))
            {
                width = bitmap.Width;
                height = bitmap.Height;
            }


            // For example, an 800 by 600 image gives 1.333.
            return width / height;
        }

        public static string RenderNonSWFile(PDM pdm, string path, string fileHash)
        {
            try
            {
                var outputPath = "";
                // A vault without this internal interface yields an empty string, while an
                // exception yields null, so the two failures stay distinct.
                if (!(pdm.Vault is EPDM.Interop.EdmInternal.IEdmVaultInternal2 internalVault)) return outputPath;

                var dir = Path.GetDirectoryName(path);
                var directoryInfo = new DirectoryInfo(dir);
                if (directoryInfo.Exists == false) directoryInfo.Create();

                // The bitmap is named by the hash when one is given; otherwise it takes the file's
                // own name with a .bmp extension.
                var bmpFilePath = string.IsNullOrEmpty(fileHash)
                    ? Path.Combine(dir, Path.GetFileName(Path.ChangeExtension(path, ".bmp")))
                    : Path.Combine(dir, fileHash + ".bmp");
                internalVault.SavePreviewBitmap(path, bmpFilePath, false);
                var fileInfo = new FileInfo(bmpFilePath);
                // An empty result means the vault wrote no preview bitmap.
                if (fileInfo.Exists == false) return outputPath;

                var image = Image.FromFile(bmpFilePath);

                outputPath = string.IsNullOrEmpty(fileHash)
                    ? Path.Combine(dir, Path.GetFileName(Path.ChangeExtension(path, ".png")))
                    : Path.Combine(dir, fileHash + ".png");
                image.Save(outputPath, System.Drawing.Imaging.ImageFormat.Png);
                // The image is disposed before the bitmap is deleted, because Image.FromFile keeps
                // the file locked while the image is open.
                image.Dispose();
                fileInfo.Delete();

                return outputPath;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
