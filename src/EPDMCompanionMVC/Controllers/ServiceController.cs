/*
 * Serves the vault web client's JSON endpoints for creating folders, staging uploads in chunks and
 * committing them to the vault, checking files out and back, downloading single files, zips and
 * reference trees, deleting items, changing workflow state and building thumbnails. Most public
 * actions first check the base controller's pdm session and, where they write, refuse Viewer
 * licenses. They then hand the work to static helpers that change the request parameter objects in
 * place (Succeeded, Error, names, paths). Results are shaped into anonymous objects and sent
 * through GenerateServiceResultJSON, which computes the succeeded and failed counts. Downloads
 * take two requests: a POST copies or zips files into a temp folder and returns a virtual
 * DownloadLocation, then a GET to DownloadResult streams that file and deletes it on close.
 */
using EPDM.Interop.EdmInternal;
using EPDM.Interop.epdm;
using EPDM.Interop.EPDMResultCode;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Utilities.Callback;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Mvc;
using Zipper;

namespace EPDMCompanionMVC.Controllers
{
    /// <summary>
    /// Controller whose vault actions read the session's PDM connection from the inherited pdm
    /// field. A null value means there is no login, so those actions answer before touching the
    /// vault. Helpers marked internal static take the PDM object as a parameter and keep no
    /// controller state, which is why ChangeState, CheckOut, Download and the other helpers can be
    /// called from elsewhere.
    /// </summary>
    public class ServiceController : BaseController
    {
        #region Methods available for direct call (must be first in list)
        /// <summary>
        /// POST: Service/CreateFolder
        /// </summary>
        /// <param name="folder"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult CreateFolder(CreateFolderParam folder)
        {
            // A null pdm means the session has no vault login, so nothing below could reach the
            // vault; the client receives the not-logged-in JSON instead.
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                // The static CreateFolder reports failures through folder.Error rather than by
                // throwing. The returned model is null whenever Error is set, so the success
                // branch below is only safe to reach with an empty Error.
                FileListModel folderModel = CreateFolder(pdm, folder);
                if (string.IsNullOrEmpty(folder.Error))
                {
                    // The user-typed name is HTML-encoded before it goes back to the client. The
                    // path gets forward slashes, so a\b\New is sent as a/b/New.
                    folderModel.Name = Server.HtmlEncode(folder.NewFolder);
                    folderModel.Path = folderModel.Path.Replace('\\', '/');
                    // The folder is wrapped in a one-element array, so the reply has succeeded 1
                    // and failed 1 - 1 = 0.
                    FileListModel[] arr = new FileListModel[1] { folderModel };
                    return GenerateServiceResultJSON(arr.Length, arr, true);
                }
                else
                {
                    // The error goes out as a single result with succeeded 0, so
                    // GenerateServiceResultJSON reports failed = 1 - 0 = 1.
                    object[] errorResults = new object[1] { new { folder.Error } };
                    return GenerateServiceResultJSON(0, errorResults, true);
                }
            }
        }

        /// <summary>
        /// POST: Service/ConfirmUploadActions
        /// </summary>
        /// <param name="uploads"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult ConfirmUploadActions(UploadParam[] uploads)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                foreach (UploadParam p in uploads)
                {
                    // Paths are normalised with CleanPath before the uploader resolves them
                    // against the vault.
                    p.VaultPath = BaseController.CleanPath(p.VaultPath);
                }

                // ConfirmUploadFiles decides each entry's InternalAction and reports conflicts in
                // the entries. The array is passed by ref, so the uploader may replace it and the
                // loop below must read the variable again.
                PDMFileUploader.ConfirmUploadFiles(pdm, ref uploads);

                foreach (UploadParam upload in uploads)
                {
                    // A combined path of 260 characters or more would exceed the classic Windows
                    // MAX_PATH limit once the file sits in the upload folder, so such entries get
                    // an error and no action.
                    if (Path.Combine(GetFileUploadPath(), Path.GetFileName(upload.FileName)).Length >= 260)
                    {
                        // Allowed length for the base name is 259 minus the upload folder length
                        // minus the extension length. For example, a 200-character folder and
                        // ".SLDPRT" (7 characters) leave 259 - 200 - 7 = 52 characters, which is
                        // filled into the localized message.
                        int fileNameAllowedLengthBytes = 259 - GetFileUploadPath().Length - Path.GetExtension(upload.FileName).Length;
                        string filenameTooLongMessage = LocalizationManager.GetLocalizedString("Dialogs.Upload.File.NameTooLong");
                        upload.Error = string.Format(filenameTooLongMessage, fileNameAllowedLengthBytes);
                        upload.InternalAction = UploadAction.None;
                    }
                    // At this stage success only means an action is planned. UploadAction.None,
                    // whether set above or by the uploader, counts as a failure.
                    upload.Succeeded = upload.InternalAction != UploadAction.None;
                }
                return GenerateUploadJSON(uploads, false);
            }
        }

        /// <summary>
        /// POST: Service/ConfirmUploadFolderActions
        /// </summary>
        /// <param name="upFolderParams"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult ConfirmUploadFolderActions(UploadFolderParams upFolderParams)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                // Only the file entries of the folder upload are cleaned; the folder parameters
                // themselves go to the uploader unchanged.
                foreach (UploadParam p in upFolderParams.files)
                {
                    p.VaultPath = BaseController.CleanPath(p.VaultPath);
                }
                // refsData starts empty; ConfirmUploadFolder fills it, and it is returned to the
                // client as it stands, without the usual result envelope.
                UploadFolderRefsData refsData = new UploadFolderRefsData();
                PDMFileUploader.ConfirmUploadFolder(pdm, ref upFolderParams, GetFileUploadPath(), ref refsData);
                return CustomJsonResult.Json(refsData);
            }
        }

        /// <summary>
        /// POST: Service/Upload
        /// </summary>
        /// <param name="uploads"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult Upload(UploadParam[] uploads)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                foreach (UploadParam p in uploads)
                {
                    p.VaultPath = BaseController.CleanPath(p.VaultPath);
                    // InternalAction is taken from each entry's own GetInternalAction before the
                    // uploader reads it.
                    p.InternalAction = p.GetInternalAction();
                }
                try
                {
                    // After this call the entries are read for Succeeded, Error, Warning and the
                    // other fields in GenerateUploadJSON, so the uploader reports through them.
                    // The upload folder path is where UploadFile staged the bytes.
                    PDMFileUploader.Upload(pdm, ref uploads, GetFileUploadPath());

                }
                catch (Exception ex)
                {
                    throw ex;
                }

                return GenerateUploadJSON(uploads, true);
            }

        }

        /// <summary>
        /// POST: Service/UploadFolder
        /// </summary>
        /// <param name="uploadFolderParams"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult UploadFolder(UploadFolderParams uploadFolderParams)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                // files is copied into an array because the uploader takes the array by ref and
                // may replace it.
                UploadParam[] uploads = uploadFolderParams.files.ToArray();

                foreach (UploadParam p in uploads)
                {
                    p.VaultPath = BaseController.CleanPath(p.VaultPath);
                    p.InternalAction = p.GetInternalAction();
                }

                // incTopLevelFolder from the request is handed to the uploader together with the
                // staging folder.
                PDMFileUploader.UploadFolder(pdm, ref uploads, uploadFolderParams.incTopLevelFolder, GetFileUploadPath());

                return GenerateUploadJSON(uploads, true);
            }

        }

        /// <summary>
        /// POST: Service/UploadFile
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult UploadFile()
        {
            // Only the license is checked here, not pdm: this step writes bytes into the upload
            // folder and does not open the vault.
            if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }

            // chunk 0 starts the file and any other value appends to it. name is the file name
            // inside the upload folder.
            string chunkParam = HttpContext.Request["chunk"];
            string fileName = HttpContext.Request["name"];

            #region Path verification
            string dir = GetFileUploadPath();

            // GetFullPath resolves any .. segments. A name like ..\x.txt therefore yields a path
            // outside dir, and the prefix check below rejects it with 400.
            string fname = Path.GetFullPath(Path.Combine(dir, fileName));

            //Now, if 'fname' holds a file path that's relative outside 'dir',
            //status code 400 is returned. 
            if (!fname.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            {
                return new HttpStatusCodeResult(400);
            }
            #endregion

            int chunk = 0;
            // A missing or non-numeric chunk parses to 0, so such a request starts the file
            // afresh.
            int.TryParse(chunkParam, out chunk);
            // Full paths of 260 characters or more are refused with status 415 before anything is
            // written.
            if (fname.Length >= 260)
            {
                return new HttpStatusCodeResult(415);
            }
            // An empty body still creates or truncates the file, so zero-byte files exist on disk
            // for the later Upload call.
            if (Request.InputStream.Length == 0)
            {
                System.IO.File.Create(fname).Close();
            }
            else
            {
                // Chunk 0 truncates any earlier file of the same name, while later chunks append.
                // Chunks therefore have to arrive in order, and a repeated chunk 0 restarts the
                // file.
                using (FileStream fs = new FileStream(fname,
                         chunk == 0 ? FileMode.Create : FileMode.Append))
                {
                    // The whole chunk is held in memory at once, sized by the request stream
                    // length.
                    byte[] buffer = new byte[Request.InputStream.Length];
                    Request.InputStream.Read(buffer, 0, buffer.Length);
                    fs.Write(buffer, 0, buffer.Length);
                }
            }

            return new HttpStatusCodeResult(200);
        }

        /// <summary>
        /// POST: Service/CheckOut
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult CheckOut(CheckOutParam[] files)
        {
            // Unlike the other actions, a missing login here answers with HTTP 401 rather than the
            // not-logged-in JSON.
            if (pdm == null)
            {
                return new HttpUnauthorizedResult();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {

                // The static CheckOut fills name, type, lock holder, lock path, error and success
                // on each entry before the JSON is built from them.
                CheckOut(pdm, ref files);
                return GenerateCheckOutJSON(files);
            }
        }

        /// <summary>
        /// POST: Service/UndoCheckOut
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult UndoCheckOut(CheckOutParam[] files)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                // UndoCheckOut writes its outcome into the same fields, so the checkout JSON shape
                // is reused for the reply.
                UndoCheckOut(pdm, ref files);
                return GenerateCheckOutJSON(files);
            }
        }

        /// <summary>
        /// POST: Service/Download
        /// </summary>
        /// <param name="files"></param>
        /// <param name="fileHash"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult Download(DownloadParam[] files, string fileHash)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }

            // Settings can forbid downloads for this vault. The check comes before any path is
            // touched and applies to every license.
            if (Settings.DenyDownload(pdm.Vault))
            {
                return GenerateDownloadNotAllowedJSON();
            }

            foreach (DownloadParam p in files)
            {
                p.ItemPath = BaseController.CleanPath(p.ItemPath);
            }
            // filetemppath is the virtual path the client later sends back. filetempserverpath is
            // the same folder on the server's disk, found by MapPath with a leading ~.
            string filetemppath = GetFileTempPath();
            string filetempserverpath = Server.MapPath("~" + filetemppath);

            // Each file is copied into a hash-named subfolder of the temp folder. A non-empty
            // fileHash from the client replaces the computed hash for every entry.
            Download(pdm, ref files, filetempserverpath, filetemppath, fileHash, HttpContext.Session.SessionID);
            DownloadParam param;

            // Several files go out as one zip. A single file is returned directly, whether it
            // succeeded or not.
            if (files.Length > 1)
            {
                // The zip name is the current local time, to the second, in the shown pattern with
                // its fixed prefix and a .zip extension.
                string zipName = DateTime.Now.ToString("Web2_yyyy-MM-dd_HHmmss") + ".zip";
                param = ZipFiles(pdm, files, filetempserverpath, filetemppath, zipName, HttpContext.Session.SessionID);

                // ZipFiles copies a failed entry's Error onto param, so the zip counts as
                // succeeded only when every entry downloaded.
                if (string.IsNullOrEmpty(param.Error))
                {
                    param.Succeeded = true;
                }
            }
            else
            {
                param = files[0];
            }

            // The reply always holds exactly one item, the zip or the single file, with ID -1 and
            // Download set to true.
            var arr = new[] {
                new
                {
                    ID = -1,
                    param.ItemName,
                    param.ItemPath,
                    DownloadLocation = CleanUrl(param.DownloadLocation),
                    param.Succeeded,
                    param.Error,
                    Download=true
                }
            };
            // Counts come from the individual files rather than the single result item. For three
            // files of which one has an Error, succeeded is 2 and the failed count passed is 1,
            // which GenerateServiceResultJSON uses as given.
            return GenerateServiceResultJSON(files.Count(f => f.Succeeded), arr, false, files.Count(f => !string.IsNullOrEmpty(f.Error)));
        }

        /// <summary>
        /// POST: Service/GetReferencesInfo
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult GetReferencesInfo(DownloadParam[] files)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }

            if (Settings.DenyDownload(pdm.Vault))
            {
                return GenerateDownloadNotAllowedJSON();
            }
            // Only paths that resolve to vault files are selected. Folders and missing items are
            // left out without an error.
            List<EdmSelItem> selItems = new List<EdmSelItem>();
            foreach (DownloadParam p in files)
            {
                p.ItemPath = BaseController.CleanPath(p.ItemPath);

                // GetLocalVaultPath("") gives the local root of the vault, and the cleaned item
                // path is appended to it.
                string itemPath = Path.Combine(pdm.Vault.GetLocalVaultPath(""), p.ItemPath);

                IEdmFolder5 folder;
                IEdmFile5 file = pdm.Vault.GetFileFromPath(itemPath, out folder);
                if (file != null)
                {
                    EdmSelItem selItem = new EdmSelItem() { mlDocID = file.ID, mlProjID = folder.ID };
                    selItems.Add(selItem);
                }
            }

            EdmSelItem[] selItemsArr = selItems.ToArray();
            // The batch-unlock utility is created, given the selection and asked for its tree.
            // Only AddSelection, CreateTree and GetItems are called on it here.
            IEdmBatchUnlock uBatch = (IEdmBatchUnlock)pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchUnlock);
            uBatch.AddSelection(pdm.Vault as EdmVault5, ref selItemsArr);
            // GetItems below reads the tree that CreateTree builds, so the tree has to be created
            // first.
            uBatch.CreateTree(0, 4097, null);

            object[] refitems;
            (uBatch as IEdmRefItemContainer).GetItems(EdmRefItemType.EdmRefItemType_File, out refitems);
            // For each top-level item and each of its direct file references, the error message,
            // code and file name are read into the locals.
            foreach (IEdmRefItem refItem in refitems)
            {
                object errorMessage, errorCode, filename;
                refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorMessage, out errorMessage);
                refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorCode, out errorCode);
                refItem.GetProperty(EdmRefItemProperty.EdmRefProp_Filename, out filename);

                object[] outRefs;
                refItem.GetRefs(EdmRefType.EdmRef_File, out outRefs);
                foreach (IEdmRefItem childRef in outRefs)
                {
                    childRef.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorMessage, out errorMessage);
                    childRef.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorCode, out errorCode);
                    childRef.GetProperty(EdmRefItemProperty.EdmRefProp_Filename, out filename);
                }
            }

            // The reply describes only the first requested entry, with the same single-item shape
            // as Download.
            DownloadParam param = files[0];
            var arr = new[] {
                new
                {
                    ID = -1,
                    param.ItemName,
                    param.ItemPath,
                    DownloadLocation = CleanUrl(param.DownloadLocation),
                    param.Succeeded,
                    param.Error,
                    Download=true
                }
            };

            // failed and warnings are both passed as 0 for this call.
            return GenerateServiceResultJSON(files.Count(f => f.Succeeded), arr, false, 0, 0);
        }

        /// <summary>
        /// POST: Service/DownloadWithRefs
        /// </summary>
        /// <param name="downloadParams"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult DownloadWithRefs(DownloadWithRefsParams downloadParams)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }

            if (Settings.DenyDownload(pdm.Vault))
            {
                return GenerateDownloadNotAllowedJSON();
            }

            // Paths are cleaned in place on the request's list before the copy tree resolves them.
            foreach (DownloadParam p in downloadParams.files)
            {
                p.ItemPath = BaseController.CleanPath(p.ItemPath);
            }
            string filetemppath = GetFileTempPath();
            string filetempserverpath = Server.MapPath("~" + filetemppath);

            // When the copy runs or throws, DownloadWithCopyTree replaces downloadParams.files
            // with one entry for the zip or the error, and files[0] below is that entry.
            DownloadWithCopyTree(pdm, ref downloadParams, filetempserverpath, filetemppath, HttpContext.Session.SessionID);
            DownloadParam param = downloadParams.files[0];

            // The reply has the same one-item shape as Download, with ID -1 and Download set.
            var arr = new[] { new { ID = -1, param.ItemName, param.ItemPath, DownloadLocation = CleanUrl(param.DownloadLocation), param.Succeeded, param.Error, Download = true } };

            return GenerateServiceResultJSON(downloadParams.files.Count(f => f.Succeeded), arr, false, 0, 0);
        }

        /// <summary>
        /// POST: Service/DownloadWithRefsFileCount
        /// </summary>
        /// <param name="downloadParams"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult DownloadWithRefsFileCount(DownloadWithRefsParams downloadParams)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (Settings.DenyDownload(pdm.Vault))
            {
                return GenerateDownloadNotAllowedJSON();
            }
            else
            {
                foreach (DownloadParam p in downloadParams.files)
                {
                    p.ItemPath = BaseController.CleanPath(p.ItemPath);
                }

                // fileCount and outModels are filled by reference. They stay at zero counts and an
                // empty list when nothing resolves, because the helper returns early or swallows
                // COM errors.
                EdmIntCopyTreeFileCount fileCount = new EdmIntCopyTreeFileCount();
                List<FileListModel> outModels = new List<FileListModel>();

                GetDownloadWithRefsFileCount(pdm, ref downloadParams, ref fileCount, ref outModels);

                // The six per-type counts are sent flat next to the models list, not inside the
                // usual service envelope.
                return CustomJsonResult.Json(new
                {
                    fileCount.AsmCount,
                    fileCount.PrtCount,
                    fileCount.DrwCount,
                    fileCount.OthCount,
                    fileCount.SimCount,
                    fileCount.RefSimCount,
                    models = outModels
                });
            }
        }

        /// <summary>
        /// GET: Service/DownloadResult
        /// </summary>
        /// <param name="filelocation"></param>
        /// <returns></returns>
        public ActionResult DownloadResult(string filelocation)
        {
            // Without a session the action returns null, which ASP.NET MVC answers with an empty
            // result.
            if (pdm == null)
            {
                return null;
            }
            // Download locations usually start with a slash. One is added if it is missing, so "~"
            // + location forms an app-relative path for MapPath.
            if (!filelocation.StartsWith("/"))
            {
                filelocation = filelocation.Insert(0, "/");
            }
            // GetFullPath resolves .. segments, so the prefix check below compares the real
            // target. Anything outside the temp folder gets status 401.
            string serverfilelocation = Path.GetFullPath(Server.MapPath("~" + filelocation));

            string filetemppath = GetFileTempPath();
            string filetempserverpath = Server.MapPath("~" + filetemppath);

            if (!serverfilelocation.StartsWith(filetempserverpath, StringComparison.OrdinalIgnoreCase))
            {
                return new HttpStatusCodeResult(401);
            }

            FileInfo finfo = new System.IO.FileInfo(serverfilelocation);
            // A location that was already fetched, or never created, answers 404.
            if (!finfo.Exists)
            {
                return new HttpStatusCodeResult(404);
            }

            string filename = Path.GetFileName(serverfilelocation);

            // DeleteOnClose removes the temp copy once the response has streamed it. A
            // DownloadLocation can therefore be fetched successfully only once.
            FileStream fs = new FileStream(serverfilelocation, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, FileOptions.DeleteOnClose);

            Encoding encoding = Encoding.UTF8;

            Response.Charset = encoding.WebName;
            Response.HeaderEncoding = encoding;
            // Internet Explorer gets a URL-encoded file name in Content-Disposition. Other
            // browsers get the raw name, sent with UTF-8 header encoding.
            Response.AddHeader("Content-Disposition", String.Format("attachment; filename=\"{0}\"", (Request.Browser.Browser != "IE") ? filename : System.Web.HttpUtility.UrlPathEncode(filename)));
            // Output buffering is off, so large files stream to the client instead of collecting
            // in memory first.
            Response.BufferOutput = false;

            return File(fs, "application/octet-stream");
        }

        /// <summary>
        /// POST: Service/Delete
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult Delete(DeleteParam[] items)
        {
            if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }
            else if (User.License == LicenseType.Viewer)
            {
                return GenerateNotAllowedJSON();
            }
            else
            {
                // PDMUtility.Delete writes Succeeded and Error into each item, and the items are
                // then echoed back with those fields.
                PDMUtility.Delete(pdm, ref items);

                List<object> successList = new List<object>();
                foreach (var i in items)
                {
                    successList.Add(new
                    {
                        i.ID,
                        i.ItemName,
                        i.ItemPath,
                        ItemType = i.ItemType.ToString(),
                        i.Succeeded,
                        i.Error
                    });
                }

                // Passing totalFailed 0 lets the failed count be derived: with 5 items and 4
                // succeeded, failed is 5 - 4 = 1.
                return GenerateServiceResultJSON(items.Count(i => i.Succeeded), successList.ToArray(), true, 0, 0);


            }
        }

        /// <summary>
        /// POST: Service/ChangeState
        /// </summary>
        /// <param name="files"></param>
        /// <returns></returns>
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult ChangeState(ChangeStateParam[] files)
        {
            // An empty or missing request answers success with zero results before the login is
            // checked.
            if (files == null || files.Length == 0)
            {
                return GenerateServiceResultJSON(0, null, true);
            }
            else if (pdm == null)
            {
                return GenerateNotLoggedInJSON();
            }

            foreach (ChangeStateParam p in files)
            {
                // Path and name arrive encoded from the client. They are decoded for the vault
                // lookups and encoded again with Url.EncodeValue in the reply.
                p.ItemPath = p.ItemPath.DecodePath();
                p.ItemName = p.ItemName.DecodeValue();
            }

            // The explicit cast to IEdmVault13 throws if the vault object lacks that interface.
            ChangeState(pdm, ref files, (IEdmVault13)pdm.Vault);
            List<object> successList = new List<object>();
            foreach (ChangeStateParam p in files)
            {
                successList.Add(new
                {
                    p.ID,
                    p.AuthenticationError,
                    ItemName = this.Url.EncodeValue(p.ItemName),
                    ItemPath = this.Url.EncodeValue(p.ItemPath),
                    ItemType = p.ItemType.ToString(),
                    p.Succeeded,
                    p.Error,
                    p.LockedBy,
                    p.VaultName
                });
            }
            
            return GenerateServiceResultJSON(files.Count(f => f.Succeeded), successList.ToArray(), true, 0, 0);
        }
        #endregion

        #region private methods
        #region state change
        /// <summary>
        /// Groups the files into batches, runs every batch, then reloads each file by VaultFileID
        /// and copies its current name into ItemName and ItemPath, along with the vault name.
        /// </summary>
        [STAThread]
        internal static void ChangeState(PDM pdm, ref ChangeStateParam[] files, IEdmVault13 v)
        {
            List<ChangeStateBatch> batches = new List<ChangeStateBatch>();
            CreateBatchesOnTransition(pdm, files, v, ref batches);

            // When no file matched a transition, nothing runs and the entries keep the errors that
            // CreateBatchesOnTransition set.
            if (batches != null && batches.Count > 0)
            {
                ExecuteBatches(ref batches);
                foreach (var f in files)
                {
                    try
                    {
                        // Any error while reloading an entry is swallowed, so one bad entry does
                        // not stop the refresh of the rest.
                        var file = v.GetObject(EdmObjectType.EdmObject_File, f.VaultFileID) as IEdmFile5;
                        if (file != null)
                        {
                            var currentName = file.Name;
                            // Replace swaps every occurrence of the old name in the path. For
                            // example, a/b.sldprt with name b.sldprt and current name c.sldprt
                            // becomes a/c.sldprt.
                            f.ItemPath = f.ItemPath.Replace(f.ItemName, currentName);
                            f.ItemName = currentName;
                        }

                        f.VaultName = v.Name;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Runs the batches in the order they were created. Each batch writes its outcome into the
        /// entries it holds.
        /// </summary>
        internal static void ExecuteBatches(ref List<ChangeStateBatch> batches)
        {
            foreach (ChangeStateBatch b in batches)
            {
                b.Execute();
            }
        }

        /// <summary>
        /// For each file, matches its current state's transitions against NewStateID and adds the
        /// file to a batch keyed by transition ID and revoke flag. The batch is created on first
        /// use, and the password is checked for authenticated transitions.
        /// </summary>
        internal static void CreateBatchesOnTransition(PDM pdm, ChangeStateParam[] files, IEdmVault13 vault, ref List<ChangeStateBatch> batches)
        {
            foreach (ChangeStateParam param in files)
            {
                // Get file/folder item
                string parentPath = pdm.Vault.GetLocalVaultPath(param.ItemPath);
                IEdmFolder5 folder;
                // GetFileFromPath gives null for a path that is not a vault file. folder receives
                // the parent folder whose ID the batch needs.
                IEdmFile9 file = (IEdmFile9)pdm.Vault.GetFileFromPath(parentPath, out folder);


                // Name and type are set before validation, so entries that fail still show a file
                // name in the reply.
                param.ItemName = Path.GetFileName(param.ItemPath);
                param.ItemType = ItemType.File;
                if (file == null)
                {
                    param.Error = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                }
                else if (file.IsLocked)
                {
                    param.LockedBy = file.LockedByUser.Name;
                    param.Error = LocalizationManager.GetLocalizedString("Errors.File.MustBeCheckedIn");
                }
                else
                {
                    IEdmState5 state = file.CurrentState;
                    // The loop walks the transitions of the current state; GetNextTransition
                    // advances posTransition until it becomes null.
                    IEdmPos5 posTransition = state.GetFirstTransitionPosition(true);
                    param.VaultFileID = file.ID;
                    while (!posTransition.IsNull)
                    {
                        bool revoke = false;
                        IEdmTransition10 trans = state.GetNextTransition(posTransition) as IEdmTransition10;
                        int transID = trans.ID;

                        // Only the transition whose ID equals the requested NewStateID is used;
                        // the others are passed over.
                        if (transID == param.NewStateID)
                        {
                            int estimatedApprovers = 0;
                            int approverType = 0;
                            revoke = false;


                            // For parallel transitions, GetParallelTransitionInfo sets revoke for
                            // this file and folder. For every other transition type, revoke stays
                            // false.
                            if (trans.TransitionType == EdmTransitionType.EdmTransition_Parallel)
                            {
                                // Parallel transition
                                trans.GetParallelTransitionInfo(file.ID, folder.ID,
                                    out estimatedApprovers, out approverType, out revoke);
                            }

                            // Batches are keyed by transition ID plus revoke flag. Files on the
                            // same transition but with different revoke values therefore land in
                            // separate batches.
                            ChangeStateBatch b = Array.Find(batches.ToArray(), (s => s != null && s.TransitionID == transID && s.ForRevoke == revoke));
                            if (b == null)
                            {
                                b = new ChangeStateBatch();
                                b.CreateBatchUtility(vault);
                                b.ForRevoke = revoke;
                                b.TransitionName = trans.Name;
                                // Authorized records the transition's Authentication flag.
                                b.Authorized = trans.Authentication;

                                // Revoke batches take the stored login password directly. The
                                // password sent with the request is not compared for them.
                                if (b.ForRevoke)
                                {
                                    b.Password = pdm.LoggedUsrInfo.Password;
                                }
                                else
                                {
                                    // Test for password
                                    if (trans.Authentication && string.Compare(param.Password, pdm.LoggedUsrInfo.Password, false) != 0)
                                    {
                                        param.AuthenticationError = true;
                                        // The wording differs for a single file and for several.
                                        if (files.Length > 1)
                                        {
                                            param.Error = LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Validation.InvalidPassword");
                                        }
                                        else
                                        {
                                            param.Error = LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Validation.InvalidPasswordSingle");
                                        }
                                        param.Succeeded = false;
                                        // break leaves the transition loop, and the new batch is
                                        // never added. This file is left out, while later files
                                        // can still create their own batch for the same
                                        // transition.
                                        break;
                                    }

                                    // The batch runs with the session password, which at this
                                    // point equals the one the user entered or is not required.
                                    b.Password = pdm.LoggedUsrInfo.Password;
                                }
                                b.TransitionID = transID;

                                batches.Add(b);
                            }
                            if (b != null)
                            {
                                ChangeStateParam p = param;
                                // A copy of the foreach variable is passed because a foreach
                                // variable cannot be passed by ref. It refers to the same object,
                                // so batch results reach the request entry.
                                b.AddFileToBatch(file.ID, folder.ID, ref p);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Scans the container's error items for the first one whose file name matches
        /// fileInTransition. A real error copies its message into Error and returns false. A zero
        /// code, an approval warning or one of the three listed codes on that first match ends the
        /// scan with true.
        /// </summary>
        private bool ResolveTransitionErrors(IEdmRefItemContainer refContainer, ChangeStateParam fileInTransition, IEdmVault13 v)
        {
            object[] errorItems = null;
            refContainer.GetItems(EdmRefItemType.EdmRefItemType_Error, out errorItems);

            if (errorItems != null && errorItems.Length > 0)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("Batch Change State in operation has following errors: \n");
                foreach (IEdmRefItem refItem in errorItems)
                {
                    object errorCode;
                    refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorCode, out errorCode);

                    object filename, errorString, isApprovalWarning;

                    refItem.GetProperty(EdmRefItemProperty.EdmRefProp_IsApprovalWarning, out isApprovalWarning);
                    refItem.GetProperty(EdmRefItemProperty.EdmRefProp_Filename, out filename);

                    // File names are compared ignoring case.
                    if (string.Compare(fileInTransition.ItemName, filename.ToString(), ignoreCase: true) == 0)
                    {
                        EdmResultErrorCodes_e code = (EdmResultErrorCodes_e)errorCode;
                        bool ignorableExceptions = code == EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED
                            || code == EdmResultErrorCodes_e.E_EDM_STATE_NOT_FOUND
                            || code == EdmResultErrorCodes_e.E_EDM_FILE_IS_LOCKED;

                        // break, not continue: the first matching entry decides the result, and
                        // later entries for the same file are not looked at.
                        if ((int)errorCode == 0 || (bool)isApprovalWarning || ignorableExceptions)
                        {
                            break;
                        }

                        refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorMessage,
                            out errorString);

                        v.GetErrorMessage((int)errorCode);
                        sb.Append(LocalizationManager.GetLocalizedString("Labels.Filename"));
                        sb.Append(filename.ToString());
                        sb.Append(" " + LocalizationManager.GetLocalizedString("Labels.Error"));
                        sb.Append(errorString.ToString());
                        sb.Append("\n");

                        fileInTransition.Error = errorString.ToString();

                        return false;
                    }
                }
            }
            return true;
        }
        #endregion
        /// <summary>
        /// Projects each checkout entry to the fields the client shows, lock holder and lock path
        /// included, and reports how many succeeded.
        /// </summary>
        internal ActionResult GenerateCheckOutJSON(CheckOutParam[] files)
        {
            List<object> successList = new List<object>();
            foreach (CheckOutParam c in files)
            {
                successList.Add(new
                {
                    c.ID,
                    c.ItemName,
                    c.ItemPath,
                    ItemType = c.ItemType.ToString(),
                    c.Succeeded,
                    c.LockedBy,
                    c.Error,
                    c.VaultName,
                    c.LockPath
                });
            }
            return GenerateServiceResultJSON(files.Count(f => f.Succeeded), successList.ToArray(), true);
        }

        /// <summary>
        /// Builds one reply row per upload entry, with the file name split from its path and the
        /// vault path in forward slashes, then derives the counts.
        /// </summary>
        internal ActionResult GenerateUploadJSON(UploadParam[] uploads, bool clearCacheIfSucceeded)
        {
            List<object> uploadsList = new List<object>();

            foreach (UploadParam u in uploads)
            {
                uploadsList.Add(new
                {
                    u.ID,
                    Name = Path.GetFileName(u.FileName),
                    Path = u.VaultPath.Replace('\\', '/'),
                    u.FileSize,
                    Action = u.GetActionString(),
                    Type = u.Type.ToString(),
                    u.Succeeded,
                    u.Error,
                    u.Warning,
                    u.OriginalFileName,
                    u.WarningString,
                    u.CheckedOutBy
                });

            }

            // errOrWarnOccur counts failed entries that carry an error, and warnings are reported
            // only when there are none. For 3 entries, one failed with an Error and one succeeded
            // with a Warning, the reply has failed 1 and warnings 0.
            int errOrWarnOccur = uploads.Count(u => !u.Succeeded && !string.IsNullOrEmpty(u.Error));
            int warnings = errOrWarnOccur > 0 ? 0 :
                uploads.Count(u => u.Succeeded && u.Warning);
            return GenerateServiceResultJSON(uploads.Count(u => u.Succeeded), uploadsList.ToArray(),
                clearCacheIfSucceeded, errOrWarnOccur, warnings);
        }

        /// <summary>
        /// Wraps results in an envelope whose success is always true; per-item outcomes live in
        /// results. failed is totalFailed when it is positive, otherwise results minus succeeded: 4
        /// results with 3 succeeded and no totalFailed give 1.
        /// </summary>
        internal ActionResult GenerateServiceResultJSON(int succeeded, object[] results, bool clearCacheIfSucceeded
            , int totalFailed = 0, int warnings = 0)
        {
            int resultsCount = 0;
            object[] resultArray = new object[] { };

            // null results produce an empty array and a count of 0.
            if (results != null)
            {
                resultsCount = results.Length;
                resultArray = results.ToArray();
            }

            return CustomJsonResult.Json(new {
                success = true,
                succeeded,
                failed = totalFailed > 0 ? totalFailed : resultsCount - succeeded,
                results = resultArray,
                warnings
            });
        }

        /// <summary>
        /// Unlike the service envelope, this reply sets success to false and carries a localized
        /// error message.
        /// </summary>
        internal ActionResult GenerateDownloadNotAllowedJSON()
        {
            return CustomJsonResult.Json(new
            {
                success = false,
                error = LocalizationManager.GetLocalizedString("Errors.DownloadNotAllowed")
            });
        }

        #region static methods
        #region check out
        /// <summary>
        /// Checks out each requested file in its parent folder and fills name, type, lock holder
        /// and lock path. Errors stay per entry, so one failing file does not stop the others.
        /// </summary>
        internal static void CheckOut(PDM pdm, ref CheckOutParam[] files)
        {
            foreach (CheckOutParam p in files)
            {
                try
                {
                    // GetLocalVaultPath turns the vault-relative item path into the local path
                    // that GetFileFromPath expects.
                    string localPath = pdm.Vault.GetLocalVaultPath(p.ItemPath);
                    IEdmFolder5 folder;
                    IEdmFile5 file = pdm.Vault.GetFileFromPath(localPath, out folder);

                    p.ItemName = Path.GetFileName(p.ItemPath);
                    p.ItemType = ItemType.File;
                    if (file == null)
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                    }
                    else if (file.IsLocked)
                    {
                        p.LockedBy = file.LockedByUser.Name;
                        p.Error = LocalizationManager.GetLocalizedString("Errors.File.AlreadyCheckedOut");
                    }
                    else
                    {
                        // The file is checked out using its parent folder's ID.
                        file.LockFile(folder.ID, 0, 0);
                    }

                    // Lock info is filled for already-locked and newly locked files alike.
                    // Example: LockPath C:\Vault\A\B\x.prt, root C:\Vault and computer WS1 give
                    // "(WS1) /A/B".
                    if (file != null)
                    {
                        string lockFolder = Path.GetDirectoryName(file.LockPath);
                        lockFolder = lockFolder.Replace(pdm.Vault.RootFolderPath, "");
                        lockFolder = lockFolder.Replace("\\", "/");
                        p.LockPath = "(" + file.LockedOnComputer + ") ";
                        p.LockPath += lockFolder;
                    }
                    // Success means no error was set. An exception instead leaves Succeeded
                    // untouched and stores the exception message as Error.
                    p.Succeeded = string.IsNullOrEmpty(p.Error);
                }
                catch (Exception e)
                {
                    p.Error = e.Message;
                }
            }
        }

        /// <summary>
        /// Undoes the checkout of each requested file and refreshes its name and path from the
        /// vault, with errors kept per entry as in CheckOut.
        /// </summary>
        internal static void UndoCheckOut(PDM pdm, ref CheckOutParam[] files)
        {
            foreach (CheckOutParam p in files)
            {
                try
                {
                    string localPath = pdm.Vault.GetLocalVaultPath(p.ItemPath);
                    IEdmFolder5 folder;
                    IEdmFile5 file = pdm.Vault.GetFileFromPath(localPath, out folder);

                    p.ItemName = Path.GetFileName(p.ItemPath);
                    p.ItemType = ItemType.File;
                    if (file == null)
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                    }
                    else if (!file.IsLocked)
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.File.MustBeCheckedOut");
                    }
                    else
                    {
                        file.UndoLockFile(folder.ID, false);
                    }

                    if (file != null)
                    {
                        // Every occurrence of the requested name in the path is replaced with the
                        // vault's current name, so the reply shows the file as the vault names it.
                        p.ItemPath = p.ItemPath.Replace(p.ItemName, file.Name);
                        p.ItemName = file.Name;
                    }
                    p.VaultName = pdm.Vault.Name;
                    p.Succeeded = string.IsNullOrEmpty(p.Error);
                }
                catch (Exception e)
                {
                    p.Error = e.Message;
                }
            }
        }
        #endregion

        #region download methods
        /// <summary>
        /// Zips the downloaded copies of all error-free entries into serverRoot\&lt;vault
        /// name&gt;\&lt;zipFileName&gt; and returns a new entry pointing at the zip. A failed
        /// entry's Error is copied onto the result, and the last one wins.
        /// </summary>
        internal static DownloadParam ZipFiles(PDM pdm, DownloadParam[] files, string serverRoot, string virtualRoot, string zipFileName, string sessionid)
        {
            string userFolderPath = Path.Combine(serverRoot, pdm.Vault.Name);
            string zipFilePath = Path.Combine(userFolderPath, zipFileName);
            try
            {
                // The vault-name folder under the temp root is created on first use.
                DirectoryInfo finfo = new DirectoryInfo(userFolderPath);
                if (!finfo.Exists)
                {
                    finfo.Create();
                }
            }
            catch (IOException ex)
            {
                throw ex;
            }

            Zip zip = new ZipCreator(zipFilePath).GetZip();

            DownloadParam param = new DownloadParam();

            foreach (DownloadParam p in files)
            {
                // Safe check
                if (string.IsNullOrEmpty(p.Error))
                {
                    // The copy lies where Download put it: virtualRoot + "/" + hash + "/" + name.
                    string filepath = Path.Combine(serverRoot, p.DownloadLocation.Substring(virtualRoot.Length).TrimStart('/'));
                    // The read-only attribute is cleared before zipping. A failure here is
                    // ignored, and the file is added anyway.
                    try
                    {
                        FileInfo finfo = new FileInfo(filepath);
                        finfo.IsReadOnly = false;
                    }
                    catch (Exception) { }

                    zip.AddFile(filepath);
                }
                else
                {
                    param.Error = p.Error;
                }
            }

            // The zip file is written only when at least one file was added.
            if (zip.Count > 0)
                zip.SaveZip();

            param.ItemName = zipFileName;
            param.ItemPath = zipFileName;
            // The location joins virtualRoot, the vault name and the zip name, matching
            // userFolderPath on disk.
            param.DownloadLocation = Path.Combine(virtualRoot, pdm.Vault.Name, zipFileName);

            return param;
        }
        #region Refs
        /// <summary>
        /// Resolves the requested files and folders, builds a batch-get reference tree for them and
        /// turns the tree into FileListModel entries plus per-type file counts. The tree is only
        /// read here.
        /// </summary>
        internal static void GetDownloadWithRefsFileCount(PDM pdm, ref DownloadWithRefsParams downloadParams, ref EdmIntCopyTreeFileCount fileCount, ref List<FileListModel> outModels)
        {
            List<EdmIntSelItem> selItems = new List<EdmIntSelItem>();
            List<EdmSelItem> batchSelItems = new List<EdmSelItem>();
            List<string> allowedPaths = new List<string>();
            try
            {
                // fileid and folderid outlive the loop, so afterwards they hold the last resolved
                // item. The single-selection branch below relies on that.
                int fileid = 0;
                int folderid = 0;

                foreach (DownloadParam p in downloadParams.files)
                {
                    p.Succeeded = false;

                    if (string.IsNullOrEmpty(p.ItemPath))
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.PathIsBlank");
                        continue;
                    }

                    // GetItemType returns Folder for anything that is not a vault file. A missing
                    // path is therefore handled as a folder and dropped when GetFolderFromPath
                    // returns null.
                    p.ItemType = GetItemType(pdm, p.ItemPath);
                    p.ItemName = Path.GetFileName(p.ItemPath);

                    if (p.ItemType == ItemType.File)
                    {
                        IEdmFolder5 parentFolder;
                        IEdmFile5 file = pdm.Vault.GetFileFromPath(pdm.Vault.GetLocalVaultPath(p.ItemPath), out parentFolder);
                        if (file == null)
                        {
                            p.Error = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                            continue;
                        }

                        fileid = file.ID;
                        folderid = parentFolder.ID;
                    }
                    else if (p.ItemType == ItemType.Folder)
                    {
                        IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(pdm.Vault.GetLocalVaultPath(p.ItemPath));
                        if (folder == null)
                            continue;

                        // Without subfolders, the folder's local path is recorded in allowedPaths,
                        // which is later handed to the uploader helpers as AllowedPaths.
                        if (!downloadParams.incSubfolders)
                        {
                            allowedPaths.Add(pdm.Vault.GetLocalVaultPath(p.ItemPath));
                        }

                        // A file ID of 0 with a folder ID selects a whole folder.
                        fileid = 0;
                        folderid = folder.ID;
                    }
                    else
                    {
                        continue;
                    }

                    // Each item is recorded twice with the same IDs: as an internal selection item
                    // and as a batch selection item.
                    EdmIntSelItem item = new EdmIntSelItem();
                    item.mlDocID = fileid;
                    item.mlProjID = folderid;
                    selItems.Add(item);

                    EdmSelItem batchItem = new EdmSelItem();
                    batchItem.mlDocID = fileid;
                    batchItem.mlProjID = folderid;
                    batchSelItems.Add(batchItem);
                }

                // If nothing resolved, the counts and models stay as the caller passed them.
                if (batchSelItems.Count == 0)
                {
                    return;
                }

                IEdmVault13 v = pdm.Vault as IEdmVault13;
                if (v != null)
                {
                    EdmIntCopyTreeOptions options = new EdmIntCopyTreeOptions();
                    // -1 is the COM VARIANT_BOOL value for true and 0 for false.
                    options.mbIncludeDrawings = (short)(downloadParams.incDrawing ? -1 : 0);
                    // Only the word Latest, in any case, sets the latest-version option. Any other
                    // value, null included, gives 0.
                    options.mbUseLatestVersion = (short)(String.Compare(downloadParams.versionToDownload, "Latest", ignoreCase: true) == 0 ? -1 : 0);
                    options.mbIncludeSimulation = (short)(downloadParams.incSimulation ? -1 : 0);
                    options.mbPreserveRelativePath = (short)(downloadParams.prvRelPaths ? -1 : 0);
                    options.mbIncludeSubfolders = (short)(downloadParams.incSubfolders ? -1 : 0);

                    // COMReferenceHolder collects the COM objects passed to AddReference and is
                    // disposed when the block ends.
                    using (COMReferenceHolder comReferences = new COMReferenceHolder())
                    {
                        IEdmBatchGet bat = (IEdmBatchGet)comReferences.AddReference(v.CreateUtility(EdmUtility.EdmUtil_BatchGet));
                        if (bat != null)
                        {
                            // Several items, or a single folder (fileid 0), go in as a plain
                            // selection. A single file goes in through AddSelectionEx with the
                            // version from files[0].Ver, or 0 when Ver is not a number.
                            if (fileid == 0 || batchSelItems.Count > 1)
                            {
                                EdmSelItem[] refsArr = batchSelItems.ToArray();
                                bat.AddSelection(pdm.Vault as EdmVault5, ref refsArr);
                            }
                            else if (batchSelItems.Count == 1)
                            {
                                int selVer;
                                selVer = int.TryParse(downloadParams.files[0].Ver, out selVer) ? selVer : 0;
                                bat.AddSelectionEx(pdm.Vault as EdmVault5, fileid, folderid, selVer);
                            }

                            // The base flag value is 257. When the latest version is wanted, 128
                            // is OR'ed in, giving 385.
                            int getFlags = 257;
                            if (Convert.ToBoolean(options.mbUseLatestVersion))
                            {
                                getFlags |= 128;
                            }
                            bat.CreateTree(0, getFlags);

                            object[] refsItems;
                            (comReferences.AddReference(bat) as IEdmRefItemContainer).GetItems(EdmRefItemType.EdmRefItemType_File, out refsItems);

                            if (refsItems != null && refsItems.Length > 0)
                            {
                                // Temporary uploader structures are reused with Operation set to
                                // Download, so the shared model builders work on this tree.
                                PDMFileUploader.OutData tempOutData = new PDMFileUploader.OutData() { hasBlockingWarning = false, hasWarningOrError = false };
                                PDMFileUploader.InData tempInData = new PDMFileUploader.InData();
                                tempInData.AlreadyAvailableFiles.Clear();
                                tempInData.NewlyAdded.Clear();
                                tempInData.SizeMap.Clear();
                                tempInData.FilesToUpload.Clear();
                                tempInData.Operation = PDMFileUploader.InData.OperationType.Download;
                                tempInData.PreserveRelativePaths = downloadParams.prvRelPaths;
                                tempInData.IncludeSimulation = downloadParams.incSimulation;
                                tempInData.IncludeSubfolders = downloadParams.incSubfolders;
                                tempInData.IncludeDrawings = downloadParams.incDrawing;
                                // The selected items themselves go into AlreadyAvailableFiles, and
                                // the folder restrictions go into AllowedPaths.
                                tempInData.AlreadyAvailableFiles.AddRange(batchSelItems);
                                tempInData.AllowedPaths.AddRange(allowedPaths);

                                // For each top-level item, Roots gets the code point of the first
                                // character of its property 0 value. The value is encoded as
                                // UTF-32 and its first four bytes are read as an unsigned integer.
                                foreach (object rootItem in refsItems)
                                {
                                    object rootValue;
                                    ((IEdmRefItem)rootItem).GetProperty(0, out rootValue);
                                    byte[] rootBytes = Encoding.UTF32.GetBytes(rootValue.ToString());
                                    tempInData.Roots.Add((int)BitConverter.ToUInt32(rootBytes, 0));
                                }

                                // Each top-level item becomes a root model. Its children are added
                                // unless the item is circular, has an invalid file ID or does not
                                // meet the conditions.
                                foreach (IEdmRefItem refItem in refsItems)
                                {
                                    FileListModel model = new FileListModel(pdm);
                                    model.IsRootModel = true;
                                    EdmResultErrorCodes_e result = PDMFileUploader.CreateEdmRefItemToModel(pdm, refItem, ref model, ref tempOutData, tempInData, false);
                                    if (result != EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF && result != EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID && result != EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET)
                                    {
                                        PDMFileUploader.GetChildRefItems(pdm, refItem, ref model, ref tempOutData, tempInData, null);
                                    }
                                    // Items that do not meet the conditions go to
                                    // CheckReferencesAndCreateNewModel, which can add its own
                                    // models to outModels.
                                    if (result == EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET)
                                    {
                                        PDMFileUploader.CheckReferencesAndCreateNewModel(pdm, refItem, ref tempOutData, tempInData, ref outModels);
                                    }
                                    // With drawings requested, each item's references of type 2
                                    // become separate models. They are added straight to outModels
                                    // rather than under the root model.
                                    if (tempInData.IncludeDrawings)
                                    {
                                        object[] drawingRefs;
                                        refItem.GetRefs((EdmRefType)2, out drawingRefs);
                                        foreach (IEdmRefItem drawingRef in drawingRefs)
                                        {
                                            FileListModel drawingModel = new FileListModel(pdm);
                                            EdmResultErrorCodes_e drawingResult = PDMFileUploader.CreateEdmRefItemToModel(pdm, drawingRef, ref drawingModel, ref tempOutData, tempInData, true);
                                            if (drawingResult != EdmResultErrorCodes_e.E_EDM_CIRCULAR_XREF && drawingResult != EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID && drawingResult != EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET)
                                            {
                                                outModels.Add(drawingModel);
                                            }
                                        }
                                    }
                                    // Circular items are still listed as models, without children;
                                    // items with invalid IDs or unmet conditions are not.
                                    if (result != EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID && result != EdmResultErrorCodes_e.E_EDM_CONDITIONS_NOT_MET)
                                    {
                                        outModels.Add(model);
                                    }
                                }

                                // The counts come from the shared out data that the helpers filled
                                // while building the models.
                                fileCount = tempOutData.fileCount;
                            }
                        }
                    }
                }
            }
            catch (COMException)
            {
            }
        }
        #endregion
        #region Download with CopyTree (entire folder tree)
        /// <summary>
        /// Copies the selected files and folders with their references into a temp folder through
        /// the vault's internal IntCopyTree, zips that folder into serverRoot and replaces
        /// downloadParams.files with one entry for the zip or the error. The copied folder is
        /// removed in finally.
        /// </summary>
        internal static void DownloadWithCopyTree(PDM pdm, ref DownloadWithRefsParams downloadParams, string serverRoot, string virtualRoot, string sessionid)
        {
            List<EdmIntSelItem> selItems = new List<EdmIntSelItem>();
            string tempPath = "";
            try
            {
                foreach (DownloadParam p in downloadParams.files)
                {
                    p.Succeeded = false;

                    if (string.IsNullOrEmpty(p.ItemPath))
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.PathIsBlank");
                        continue;
                    }

                    p.ItemType = GetItemType(pdm, p.ItemPath);
                    p.ItemName = Path.GetFileName(p.ItemPath);

                    // Unlike the file-count method, the IDs are reset for every item here.
                    int fileid = 0;
                    int folderid = 0;

                    if (p.ItemType == ItemType.File)
                    {
                        // Throws exception if not exist
                        IEdmFolder5 parentFolder;
                        IEdmFile5 file = pdm.Vault.GetFileFromPath(pdm.Vault.GetLocalVaultPath(p.ItemPath), out parentFolder);
                        if (file == null)
                        {
                            p.Error = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                            continue;
                        }

                        fileid = file.ID;
                        folderid = parentFolder.ID;
                    }
                    else if (p.ItemType == ItemType.Folder)
                    {
                        // Throws exception if not exist
                        IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(pdm.Vault.GetLocalVaultPath(p.ItemPath));
                        if (folder == null)
                            continue;

                        folderid = folder.ID;
                    }
                    else
                    {
                        continue;
                    }

                    EdmIntSelItem item = new EdmIntSelItem();
                    item.mlDocID = fileid;
                    item.mlProjID = folderid;

                    int selVer;
                    // An empty or non-numeric Ver selects version 0.
                    item.mlVersion = int.TryParse(p.Ver, out selVer) ? selVer : 0;

                    selItems.Add(item);
                }

                // Unlike Download, the copy tree works directly under serverRoot, with no hash
                // subfolder.
                string virtualTempFolder = serverRoot;

                // Make sure the virtual temp folder ends with a '\'.
                DirectoryInfo finfo = new DirectoryInfo(virtualTempFolder);
                if (!finfo.Exists)
                {
                    finfo.Create();
                }

                if (!virtualTempFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    virtualTempFolder += Path.DirectorySeparatorChar.ToString();
                }

                IEdmVault13 v = pdm.Vault as IEdmVault13;
                int hr = 0;
                if (v != null)
                {
                    IEdmVaultInternal internalVault = pdm.Vault as IEdmVaultInternal;

                    EdmIntCopyTreeOptions options = new EdmIntCopyTreeOptions();
                    options.mbIncludeDrawings = (short)(downloadParams.incDrawing ? -1 : 0);
                    options.mbUseLatestVersion = (short)(String.Compare(downloadParams.versionToDownload, "Latest", ignoreCase: true) == 0 ? -1 : 0);
                    options.mbIncludeSimulation = (short)(downloadParams.incSimulation ? -1 : 0);
                    options.mbPreserveRelativePath = (short)(downloadParams.prvRelPaths ? -1 : 0);
                    options.mbIncludeSubfolders = (short)(downloadParams.incSubfolders ? -1 : 0);

                    EdmIntSelItem[] selItemsArr = selItems.ToArray();
                    // IntCopyTree returns 0 on success and hands back tempPath, the folder it
                    // filled, plus hr as a separate error code; both are used below.
                    bool isSucceeded = internalVault.IntCopyTree(ref selItemsArr, virtualTempFolder, options, out tempPath, out hr) == 0;

                    DownloadParam param = new DownloadParam();
                    // The list is built from the request and then cleared, so it ends up holding
                    // only the single result entry.
                    List<DownloadParam> resultFiles = new List<DownloadParam>(downloadParams.files);
                    resultFiles.Clear();
                    if (isSucceeded)
                    {
                        param.ItemType = ItemType.File;
                        param.Succeeded = true;

                        // The zip takes its name from the last segment of tempPath. For a tempPath
                        // of C:\T\abc, the zip is written to virtualTempFolder + "abc.zip".
                        string zipFilePath = tempPath.Substring(tempPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        string sourceFolder = tempPath;
                        if (!sourceFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            sourceFolder += Path.DirectorySeparatorChar.ToString();
                        }
                        zipFilePath = virtualTempFolder + zipFilePath;
                        zipFilePath += ".zip";
                        // CreateFromDirectory throws if the zip file already exists. That
                        // exception is caught by the general catch below and becomes the result
                        // entry.
                        System.IO.Compression.ZipFile.CreateFromDirectory(sourceFolder, zipFilePath);

                        param.ItemPath = Path.GetFileName(zipFilePath);

                        param.ItemName = Path.GetFileName(param.ItemPath);

                        // Path.Combine joins with a backslash: a virtualRoot of /temp and abc.zip
                        // give /temp\abc.zip.
                        param.DownloadLocation = Path.Combine(virtualRoot, param.ItemPath);


                    }
                    else
                    {
                        param.ItemType = ItemType.File;
                        param.Succeeded = false;
                    }
                    // hr is checked apart from the return value, so a copy that succeeded can
                    // still carry an error message.
                    if (hr != 0)
                    {
                        IEdmVault11 vault11 = pdm.Vault as IEdmVault11;
                        param.Error = PDMUtility.GetPDMErrorMessage(vault11.GetErrorName(hr),
                            internalVault.IntGetLocalizedErrorMessage((int)LocalizationManager.PDMLanguageCode, hr));
                    }
                    resultFiles.Add(param);
                    downloadParams.files = resultFiles;
                }
            }
            catch (COMException e)
            {
                // A COM failure replaces the list with one failed entry carrying the exception
                // message.
                DownloadParam param = new DownloadParam()
                {
                    Error = e.Message,
                    Succeeded = false,
                    ItemType = ItemType.File
                };
                downloadParams.files.Clear();
                downloadParams.files.Add(param);
            }
            catch (Exception e)
            {
                // Any other failure, a zip error included, is reported the same way as a COM
                // failure.
                DownloadParam param = new DownloadParam()
                {
                    Error = e.Message,
                    Succeeded = false,
                    ItemType = ItemType.File
                };
                downloadParams.files.Clear();
                downloadParams.files.Add(param);
            }
            finally
            {
                // The copied tree is deleted whether or not zipping worked, leaving only the zip.
                // Failures while deleting are ignored.
                try
                {
                    if (!string.IsNullOrEmpty(tempPath) && Directory.Exists(tempPath))
                    {
                        Directory.Delete(tempPath, true);
                    }
                }
                catch (Exception) { }
            }
        }
        #endregion

        /// <summary>
        /// Copies each requested vault file into serverRoot\&lt;hash&gt; with GetFileCopy, clears
        /// its read-only flag and sets DownloadLocation to virtualRoot/hash/name. Folders are
        /// refused, and each entry keeps its own error.
        /// </summary>
        internal static void Download(PDM pdm, ref DownloadParam[] files, string serverRoot, string virtualRoot, string fileHash, string sessionid)
        {
            foreach (DownloadParam p in files)
            {
                try
                {
                    p.Succeeded = false;

                    if (string.IsNullOrEmpty(p.ItemPath))
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.PathIsBlank");
                        continue;
                    }

                    IEdmFolder5 folder;
                    IEdmFile5 file = pdm.Vault.GetFileFromPath(pdm.Vault.GetLocalVaultPath(p.ItemPath), out folder);
                    // Any path that is not a vault file, folders included, gets the
                    // cannot-download-folder message.
                    if (file == null)
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.Folder.CannotDownloadFolder");
                        continue;
                    }

                    p.ItemType = ItemType.File;
                    p.ItemName = Path.GetFileName(p.ItemPath);

                    // vaultPath is the parent folder relative to the vault root. For example,
                    // C:\Vault\A\B with root C:\Vault gives A\B, and relativePath puts the vault
                    // name in front of it.
                    string vaultPath = folder.LocalPath
                        .Replace(pdm.Vault.RootFolderPath, "")
                        .TrimStart(Path.DirectorySeparatorChar);
                    string relativePath = Path.Combine(pdm.Vault.Name, vaultPath);

                    // The subfolder name is a hash of the vault path, session ID and user ID,
                    // unless the client supplied fileHash; that value is checked below.
                    string filehash = string.IsNullOrEmpty(fileHash) ? BaseController.HashVaultPath(relativePath, sessionid, pdm.User.ID.ToString()) : fileHash;
                    string targetFolder = Path.GetFullPath(Path.Combine(serverRoot, filehash));
                    // The target must lie strictly inside serverRoot. A hash that resolves outside
                    // it, or to serverRoot itself, fails with the generic unknown error.
                    if (!targetFolder.StartsWith(Path.GetFullPath(serverRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar))
                    {
                        p.Error = LocalizationManager.GetLocalizedString("Errors.Unknown");
                        continue;
                    }
                    DirectoryInfo finfo = new DirectoryInfo(targetFolder);
                    if (!finfo.Exists)
                    {
                        finfo.Create();
                    }

                    // Be careful when changing this. If a virtual path does not end with '\' IEdmFile5.GetFileCopy behaves like it was a full path name in the local file server.
                    // This results in an error message like this: "Failed to create file C:\Windows\Temp\c_bfb781448b536050478a39f0527e7f5a\Console1c_bfb781448b536050478a39f0527e7f5a\Console1.SLDPRT"
                    // Internally IEdmFile5.GetFileCopy resolves the local file server through some code that might trim a string without using Path.GetFullPath.
                    // This causes file path names that don't end with '\' to have unintentional behaviour.
                    if (!targetFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        targetFolder = targetFolder + Path.DirectorySeparatorChar.ToString();
                    }

                    object revision = null;
                    object path = targetFolder;

                    if (file is IEdmFileInternal internalFile)
                    {
                        // Without Ver, the highest version the user may access in that folder is
                        // fetched; otherwise Ver is parsed as the version number.
                        revision = string.IsNullOrEmpty(p.Ver) ? internalFile.IntGetHighestAccessibleVersion(folder.ID) : int.Parse(p.Ver);
                    }

                    file.GetFileCopy(0, ref revision, ref path, 1, "");

                    // This is the virtual location that ZipFiles maps back under serverRoot by
                    // stripping virtualRoot.
                    p.DownloadLocation = virtualRoot + "/" + filehash + "/" + p.ItemName;

                    try
                    {
                        // The copy is expected at targetFolder plus the item name; failing to
                        // clear its read-only flag is ignored.
                        FileInfo copiedFile = new FileInfo(targetFolder + p.ItemName);
                        copiedFile.IsReadOnly = false;
                    }
                    catch (Exception) { }

                    p.Succeeded = true;
                }
                catch (COMException e)
                {

                    // COM errors become the vault's localized message in the configured PDM
                    // language when the vault exposes IEdmVault11. Otherwise the raw exception
                    // message is used.
                    IEdmVault11 vault11 = pdm.Vault as IEdmVault11;
                    if (vault11 != null)
                    {
                        IEdmVaultInternal internalVault = pdm.Vault as IEdmVaultInternal;
                        p.Error = PDMUtility.GetPDMErrorMessage(vault11.GetErrorName(e.ErrorCode), internalVault.IntGetLocalizedErrorMessage((int)LocalizationManager.PDMLanguageCode, e.ErrorCode));
                    }
                    else
                    {
                        p.Error = e.Message;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Classifies a vault-relative path as File when GetFileFromPath finds a file under
        /// RootFolderPath, and as Folder otherwise, so paths that do not exist also come back as
        /// Folder.
        /// </summary>
        internal static ItemType GetItemType(PDM pdm, string path)
        {
            ItemType itemType;

            IEdmFolder5 parentFolder;
            string localPath = Path.Combine(pdm.Vault.RootFolderPath, path);
            IEdmFile5 file = pdm.Vault.GetFileFromPath(localPath, out parentFolder);
            if (file != null)
            {
                itemType = ItemType.File;
            }
            else
            {
                itemType = ItemType.Folder;
            }
            return itemType;
        }

        /// <summary>
        /// Creates a new FileListModel from CreateFolderParam and returns generated model. 
        /// Can be used without error handling as exception will be handled by returning JSON with error message.
        /// </summary>
        /// <param name="pdm"></param>
        /// <param name="folder">Parent path (relative to vault root) and name of the folder to create.</param>
        /// <returns>New folder's FileModel</returns>
        public static FileListModel CreateFolder(PDM pdm, CreateFolderParam folder)
        {
            // Null is returned both when validation fails and when the vault throws; folder.Error
            // carries the message in either case.
            FileListModel model = null;
            try
            {
                if (ValidateFolder(pdm, folder))
                {
                    // CreateFolderPath is called on the parent folder with the new name. Path is
                    // then set to the vault-relative path with backslashes, which the action
                    // converts to slashes.
                    pdm.Vault.GetFolderFromPath(pdm.Vault.GetLocalVaultPath(folder.ParentPath)).CreateFolderPath(folder.NewFolder, 0);
                    model = new FileListModel(pdm);
                    model.Type = FileModelType.Folder;
                    model.Path = Path.Combine(folder.ParentPath, folder.NewFolder);
                }
            }
            catch (Exception ex)
            {
                folder.Error = ex.Message;
            }

            return model;
        }

        /// <summary>
        /// Validates folder creation.
        /// </summary>
        /// <param name="pdm"></param>
        /// <param name="folderParam"></param>
        /// <returns></returns>
        private static bool ValidateFolder(PDM pdm, CreateFolderParam folderParam)
        {
            // Blank names, names with invalid path characters and names containing a backslash are
            // refused first. The Error check below then stops before any vault lookup.
            if (string.IsNullOrEmpty(folderParam.NewFolder))
            {
                folderParam.Error = LocalizationManager.GetLocalizedString("Errors.Folder.NameIsBlank");
            }
            else if (folderParam.NewFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
            {
                folderParam.Error = LocalizationManager.GetLocalizedString("Errors.Folder.NameContainsInvalidChars");
            }
            else if (folderParam.NewFolder.Contains("\\"))
            {
                folderParam.Error = LocalizationManager.GetLocalizedString("Errors.Folder.NameContainsInvalidChars");
            }

            if (folderParam.Error != null)
            {
                return false;
            }

            // A target path that already names a folder, or a file, fails with its own message.
            var path = Path.Combine(pdm.Vault.GetLocalVaultPath(folderParam.ParentPath), folderParam.NewFolder);

            //Check if folder already exist.
            var folder = pdm.Vault.GetFolderFromPath(path);
            if (folder != null)
            {
                folderParam.Error = LocalizationManager.GetLocalizedString("Errors.Folder.AlreadyExistsInVault");
                return false;
            }
            //Check if the name of the folder is conflicting with name of file.
            else if (pdm.Vault.GetFileFromPath(path, out folder) != null)
            {
                folderParam.Error = LocalizationManager.GetLocalizedString("Errors.File.WithChosenNameAlreadyExistsInVault");
                return false;
            }

            return true;
        }

        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult DeleteTempUploadFiles(string[] filesToDelete)
        {
            // An empty upload path falls back to the current directory. baseDir gets a trailing
            // separator so that a sibling such as upload2 does not pass the prefix check for
            // upload.
            string targetdir = GetFileUploadPath();
            string baseDir = Path.GetFullPath(string.IsNullOrEmpty(targetdir) ? "." : targetdir);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            foreach (string file in filesToDelete)
            {
                string path;
                try
                {
                    // Names that GetFullPath cannot parse are skipped.
                    path = Path.GetFullPath(Path.Combine(targetdir, file));
                }
                catch (Exception)
                {
                    continue;
                }
                // Paths outside the upload folder are ignored without error, as are failed
                // deletes. The reply is always an empty object.
                if (!path.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (System.IO.File.Exists(path))
                {
                    try
                    {
                        System.IO.File.Delete(path);
                    }
                    catch (Exception) { }
                }
            }
            return CustomJsonResult.Json(new { });
        }
        #endregion

        #endregion

        
        [HttpPost]
        [VerifyTokenFilter("Service")]
        public ActionResult Thumbs()
        {
            // Reads the raw request body as JSON, opens a separate login for the current user and
            // builds the missing thumbnails. Every failure is swallowed, and the reply is an empty
            // object.
            PDM thumbnailPdm = null;
            string jsonString;
            using (StreamReader reader = new StreamReader(Request.InputStream))
            {
                jsonString = reader.ReadToEnd();
            }
            System.Web.Script.Serialization.JavaScriptSerializer serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            object data = serializer.DeserializeObject(jsonString);

            try
            {
                // A PDM session of its own is opened for the thumbnail work rather than using pdm.
                thumbnailPdm = PDM.Login(User, false);
                GenerateThumbnailsSTA(data, thumbnailPdm.Vault);
            }
            catch (Exception)
            {
            }

            return CustomJsonResult.Json(new { });
        }

        /// <summary>
        /// Expects data to be an array of dictionaries with Version, Id, Type and HashedModel. Each
        /// entry whose Type is not 1, with version &gt;= 0, Id &gt; 0 and no PNG yet, is queued and
        /// gets its cache folder created. All queued thumbnails are then fetched in one vault call
        /// and saved as PNG in parallel.
        /// </summary>
        public void GenerateThumbnailsSTA(object data, IEdmVault5 Vault)
        {
            Dictionary<int, string> pathList = new Dictionary<int, string>();
            List<IntDocIDVerThumb> selList = new List<IntDocIDVerThumb>();
            foreach (var entry in (object[])data)
            {
                try
                {
                    var details = (Dictionary<string, object>)entry;
                    int version = Convert.ToInt32(details["Version"]);
                    int fileId = Convert.ToInt32(details["Id"]); // ID of the file

                    if (Convert.ToInt32(details["Type"]) != 1)
                    {
                        if (version >= 0 && fileId > 0)
                        {
                            // cachePath becomes \<GlobalCachePath>\<HashedModel>, and imgPath is
                            // rootPath plus that plus \<HashedModel>.png. A root of C:\site, a
                            // cache path of cache and a hash of ab12 give
                            // C:\site\cache\ab12\ab12.png.
                            var cachePath = Settings.GlobalCachePath.Insert(0, "\\");
                            cachePath = Path.Combine(cachePath, details["HashedModel"].ToString());

                            var rootPath = System.Web.Hosting.HostingEnvironment.MapPath("~").TrimEnd('\\');

                            var imgPath = rootPath + cachePath + "\\" + details["HashedModel"].ToString() + ".png";

                            // The hashed model names a folder and a file inside the cache folder.
                            var cacheFolder = Path.GetFullPath(rootPath + "\\" + Settings.GlobalCachePath) + Path.DirectorySeparatorChar;
                            // Both the folder and the image must resolve inside the cache folder,
                            // so a HashedModel with .. segments is skipped.
                            if (!Path.GetFullPath(rootPath + cachePath).StartsWith(cacheFolder) || !Path.GetFullPath(imgPath).StartsWith(cacheFolder))
                            {
                                continue;
                            }

                            if (!System.IO.File.Exists(imgPath))
                            {
                                // Dictionary.Add throws on a repeated file ID; the catch below
                                // then logs the error and skips that entry.
                                pathList.Add(fileId, imgPath);

                                IntDocIDVerThumb intDocIDVerThumb = new IntDocIDVerThumb();
                                intDocIDVerThumb.mlDocID = fileId;
                                intDocIDVerThumb.mlVersion = version;
                                selList.Add(intDocIDVerThumb);

                                DirectoryInfo finfo = new DirectoryInfo(rootPath + cachePath);
                                if (!finfo.Exists)
                                {
                                    finfo.Create();
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error in one entry is written to standard error and the loop goes on with
                    // the next.
                    Console.Error.WriteLine("An error occurred: " + e.Message);
                }
            }
            if (selList.Count > 0)
            {
                IntDocIDVerThumb[] selListArr = selList.ToArray();

                Type type = Type.GetTypeFromCLSID(new Guid("745DA01E-E5FF-457E-B3E4-1EAAD23CCC7E"));
                EdmFVClientInt clientInt = new EdmFVClientInt();

                // The array is passed by ref; afterwards each element's mlThumbBitmapHandle is
                // read as a bitmap handle.
                clientInt.GetThumbnailsInParallel(Vault, ref selListArr);

                try
                {
                    // Saving runs in parallel. Entries whose PNG appeared in the meantime are
                    // skipped, and an exception from any item is caught here once for the whole
                    // loop.
                    Parallel.ForEach(selListArr, (thumb) =>
                    {
                        string path;
                        if (pathList.TryGetValue(thumb.mlDocID, out path) && !System.IO.File.Exists(path))
                        {
                            IntPtr bmpThumbPtr = new IntPtr(thumb.mlThumbBitmapHandle);

                            using (var bmp = Image.FromHbitmap(bmpThumbPtr))
                            {
                                bmp.Save(Path.GetFullPath(path), ImageFormat.Png);
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("An error occurred: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Wraps one vault batch-change-state utility for a single transition and revoke flag. It
        /// keeps the request entries it holds so that results can be written back to them.
        /// </summary>
        internal class ChangeStateBatch
        {
            private IEdmBatchChangeState4 bCS;
            private IEdmVault13 Vault;
            private List<ChangeStateParam> filesInBatch;
            /// <summary>
            /// Holds the comment of the last file added; the whole batch runs with that one
            /// comment.
            /// </summary>
            private string Comment;

            public bool ForRevoke { get; set; }

            public bool Authorized { get; set; }

            public int TransitionID { get; set; }

            public string TransitionName { get; set; }

            public string Password { get; set; }

            public ChangeStateBatch()
            {
                ForRevoke = false;
                filesInBatch = new List<ChangeStateParam>();
            }

            /// <summary>
            /// Must be called before AddFileToBatch. Without it bCS stays null, and adding and
            /// Execute do nothing.
            /// </summary>
            public void CreateBatchUtility(IEdmVault13 vault)
            {
                if (vault != null)
                {
                    bCS = vault.CreateUtility(EdmUtility.EdmUtil_BatchChangeState) as IEdmBatchChangeState4;
                    Vault = vault;
                }
            }

            /// <summary>
            /// A file is only recorded in filesInBatch when the utility exists, so errors reach
            /// only the entries that were actually added.
            /// </summary>
            public void AddFileToBatch(int fileId, int parentFolderId, ref ChangeStateParam param)
            {
                if (bCS != null)
                {
                    bCS.AddFile(fileId, parentFolderId);
                    Comment = param.Comment;
                    filesInBatch.Add(param);
                }
            }

            /// <summary>
            /// Builds the normal or revoke tree, writes per-file errors from it, then runs the
            /// change. Returns true only when the change call did not throw.
            /// </summary>
            public bool Execute()
            {
                bool executed = false;
                if (bCS != null)
                {
                    bool treeCreated = false;
                    bCS.Comment = Comment;
                    if (!ForRevoke)
                    {
                        treeCreated = bCS.CreateTree(TransitionName);
                    }
                    else
                    {
                        IEdmBatchChangeState5 bCS5 = bCS as IEdmBatchChangeState5;
                        if (bCS5 != null)
                        {
                            // IncludeParentsForRevokeTree(false) is called only when the utility
                            // also supports IEdmBatchChangeState5.
                            bCS5.IncludeParentsForRevokeTree(false);
                        }
                        treeCreated = bCS.CreateTreeForRevoke(TransitionName);
                    }

                    if (treeCreated)
                    {
                        // Per-file errors from the tree are written to the entries first; the
                        // change call runs afterwards regardless of what was found.
                        ResolveTransitionErrors((IEdmRefItemContainer)bCS);
                        try
                        {
                            if (!ForRevoke)
                            {
                                EdmCallbackImpl callback = new EdmCallbackImpl();
                                // Normal transitions pass the stored password and a callback
                                // object. Revoke uses ChangeState with neither.
                                bCS.ChangeState2(0, Password, (EdmCallback)callback);
                            }
                            else
                            {
                                bCS.ChangeState(0, null);
                            }
                            executed = true;
                        }
                        catch (COMException e)
                        {
                            // A COM failure marks every file in the batch as failed, using the
                            // vault's description of the error code.
                            string errorName, errorDescription;
                            Vault.GetErrorString(e.ErrorCode, out errorName, out errorDescription);
                            foreach (ChangeStateParam p in filesInBatch)
                            {
                                p.Error = errorDescription;
                                p.Succeeded = false;
                            }
                        }
                    }
                    else
                    {
                        // If the tree could not be built, every file in the batch gets the
                        // localized transition-failed message.
                        foreach (ChangeStateParam p in filesInBatch)
                        {
                            p.Error = LocalizationManager.GetLocalizedString("Dialogs.ChangeState.Errors.TransitionFailed");
                            p.Succeeded = false;
                        }
                    }
                }
                return executed;
            }

            /// <summary>
            /// Matches each error item to a batch entry by file name, ignoring case. A real error
            /// sets Succeeded to false with a message. Code 0, an approval warning or the
            /// not-regenerated code set it to true. Multiple blocking warnings keep the item's own
            /// text, and other codes take the vault's message.
            /// </summary>
            private bool ResolveTransitionErrors(IEdmRefItemContainer refContainer)
            {
                object[] refitems;
                refContainer.GetItems(EdmRefItemType.EdmRefItemType_Error, out refitems);

                if (refitems != null && refitems.Length > 0)
                {
                    foreach (IEdmRefItem refItem in refitems)
                    {
                        object filename;
                        object errorCode;
                        refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorCode, out errorCode);

                        object errorString, isApprovalWarning;
                        refItem.GetProperty(EdmRefItemProperty.EdmRefProp_IsApprovalWarning, out isApprovalWarning);
                        refItem.GetProperty(EdmRefItemProperty.EdmRefProp_Filename, out filename);

                        // Each matching item sets Succeeded anew, so for a file listed several
                        // times the last item decides.
                        ChangeStateParam param = Array.Find(filesInBatch.ToArray(), (f => string.Compare(f.ItemName, filename.ToString(), true) == 0));
                        if (param != null)
                        {
                            EdmResultErrorCodes_e code = (EdmResultErrorCodes_e)errorCode;
                            bool ignorableExceptions = code == EdmResultErrorCodes_e.E_EDM_FILE_NOT_REGENERATED;

                            if ((int)errorCode != 0 && !(bool)isApprovalWarning && !ignorableExceptions)
                            {
                                refItem.GetProperty(EdmRefItemProperty.EdmRefProp_ErrorMessage, out errorString);
                                string message = code == EdmResultErrorCodes_e.E_EDM_STATE_MULTIPLE_BLOCKING_WARNINGS_FOUND
                                    ? errorString.ToString()
                                    : Vault.GetErrorMessage((int)errorCode);
                                param.Succeeded = false;
                                param.Error = message;
                            }
                            else
                            {
                                param.Succeeded = true;
                            }
                        }
                    }
                }
                return true;
            }
        }
    }
}
