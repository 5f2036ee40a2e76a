/*
 * Serves the mobile web pages for logging in to a vault and then browsing, viewing, searching,
 * downloading and changing the workflow state of its files. A successful login sets a session flag
 * that the List action reads once and then clears. Most file actions take a folder path and a file
 * name, join them with resolvePathAndFile and normalise the result with CleanPath before calling
 * PDMFileLister or ServiceController with the shared pdm object. A state change is a two-step
 * exchange: the GET action builds the transition dropdown and a script object, and the POST action
 * applies the change, then redirects either back to the form with a TempData error or to the
 * file's View page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.IO;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Filters;
using EPDMCompanionMVC.Enums;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Helpers;
using System.Text;

namespace EPDMCompanionMVC.Controllers
{
    public class MobileController : BaseController
    {
        /// <summary>
        /// Combines path and filename into one stringified path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        private string resolvePathAndFile(string path, string file)
        {
            // With no file name the path comes back unchanged, even if it is null or empty; for
            // example path "Projects/A" and file "x.sldprt" give "Projects/A/x.sldprt", and an
            // empty path with that file gives just "x.sldprt".
            if (!string.IsNullOrEmpty(file))
            {
                if (!string.IsNullOrEmpty(path))
                {
                    path = path + "/" + file;
                }
                else
                {
                    path = file;
                }
            }
            return path;
        }

        //Mobile UI actions

        /// <summary>
        /// Login screen.
        /// </summary>
        /// <param name="vault"></param>
        /// <returns></returns>
        [HttpGet]
        public ActionResult Login(string vault)
        {
            SetVaultSelectionToViewBag(vault);
            // The vault name from the query string both preselects the vault in the view and seeds
            // the login form model.
            return View(SessionController.InitLoginForm(vault, this));
        }

        /// <summary>
        /// Login screen postback click.
        /// </summary>
        /// <param name="login"></param>
        /// <param name="returnUrl"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Login(LoginForm login, string returnUrl)
        {
            SetVaultSelectionToViewBag(login.Vault);

            // ProcessLoginForm decides success; on failure the method falls through and redisplays
            // the submitted form.
            if (SessionController.ProcessLoginForm(login, this))
            {
                //set session variable so we can break the endless loop if login fails
                Session["RedirectionFromLoginForm"] = true;
                
                // Only local return URLs are followed; empty or external ones send the user to the
                // file list for the chosen vault.
                if (String.IsNullOrEmpty(returnUrl) || !Url.IsLocalUrl(returnUrl))
                {
                    return RedirectToAction("List", "Mobile", new { vault = login.Vault });
                }
                else
                {
                    return Redirect(returnUrl);
                }
            }

            // The vault selection is cleared before the form is shown again with the values the
            // user entered.
            SetVaultSelectionToViewBag(null); 
            return View(login);
        }

        /// <summary>
        /// File list screen.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        [VerifyLoginFilter("Mobile")]
        [VerifyVaultFilter]
        public ActionResult List(string path, string lang)
        {
            ViewBag.Data = path;
            ViewBag.Action = "MobileFileList";

            // The flag is consumed once: it is reset to false here, so later visits to List show
            // normal navigation.
            object redirectionObject = Session["RedirectionFromLoginForm"];
            if (redirectionObject != null && (bool)redirectionObject == true)
            {
                //coming from the login form, we don't want any navigation to be possible, so we disable it
                ViewBag.RedirectionFromLoginForm = true;
                Session["RedirectionFromLoginForm"] = false;
            }
            else
            {
                ViewBag.RedirectionFromLoginForm = false;
            }

            // A language passed in the query string is stored in both the session and a locale
            // cookie, so it stays in effect on later requests that do not pass it.
            if (!String.IsNullOrEmpty(lang))
            {
                HttpContext.Session["lang"] = lang;
                LocalizationManager.SetLocaleCookie(lang);
            }

            return View();
        }

        /// <summary>
        /// View file page.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        [VerifyLoginFilter("Mobile")]
        [VerifyVaultFilter]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        [ActionName("View")]
        public ActionResult ViewAction(string path, string file)
        {
            // The combined path is kept in ViewBag for the view and cast back to string for the
            // lister, which fills res with the file's model.
            ViewBag.Path = CleanPath(resolvePathAndFile(path, file));
            ViewBag.IsAndroid = IsAndroid;
            ViewBag.DenyDownload = Settings.DenyDownload(pdm.Vault);

            FileListData res = new FileListData(); PDMFileLister.GetFileObjectForFile(pdm, res, (string)ViewBag.Path, true);
            return View(res);
        }

        /// <summary>
        /// Change state screen get.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        [HttpGet]
        [VerifyLoginFilter("Mobile")]
        [VerifyVaultFilter]
        [HandleError(ExceptionType = typeof(Exception), View = "Error")]
        public ActionResult ChangeState(string path, string file)
        {
            ViewBag.IsAndroid = IsAndroid;
            ViewBag.Path = CleanPath(resolvePathAndFile(path, file));

            FileListData viewRes = new FileListData(); PDMFileLister.GetFileObjectForFile(pdm, viewRes, (string)ViewBag.Path, false);
            FileListModel viewModel = viewRes.Model;

            // A separate vault COM object is created and logged in with the current user's
            // credentials, so the transition lookup runs under that user.
            IEdmVault13 vault = new EdmVault5Class() as IEdmVault13; // COMs don't do generics
            if (vault != null)
                vault.LoginEx(User.Username, User.Password, User.Vault, 0);

            //generate page-specific javascript
            Dictionary<int, bool> possibleTransitionsFromStates = new Dictionary<int, bool>(); //used to show/hide items in ddl
            // Fills viewModel.AvailableTransitions, which the dropdown and the script object below
            // are built from.
            PDMUtility.GetModelTransitionInfo(viewModel, vault, possibleTransitionsFromStates);

            List<SelectListItem> items = new List<SelectListItem>();
            if (viewModel.AvailableTransitions.Count() > 0)
            {
                foreach (var item in viewModel.AvailableTransitions)
                {
                    items.Add(new SelectListItem()
                    {
                        Text = item.ViewName,
                        Value = item.ID.ToString()
                    });
                }
            }
            else
            {
                // The "-1" placeholder entry lets the view disable submitting when the file has no
                // transitions.
                items.Add(new SelectListItem()
                {
                    Text = LocalizationManager.GetLocalizedString("Dialogs.ChangeState.NoTransitions"),
                    Value = "-1" // Used to disable submit button in case there are no transitions available
                });
            }
            ChangeStateParam model = new ChangeStateParam();
            
            model.ItemPath = ViewBag.Path;

            StringBuilder jsScript = new StringBuilder();
            // The transitions JSON is wrapped in braces and ended with "};" so the view can embed
            // it as an object literal statement.
            jsScript.Append("{");
            FileListModelHelper.AppendTransitionsJSON(jsScript, viewModel.AvailableTransitions);
            jsScript.AppendLine("};");

            // An error stored by a failed POST survives exactly one redirect in TempData and is
            // shown on this reloaded form.
            if (TempData["Error"] != null)
            {
                ViewBag.Error = TempData["Error"].ToString();
            }
            ViewBag.File = viewModel;
            ViewBag.States = items;
            ViewBag.jsTransitions = jsScript.ToString();
            ViewBag.PDM = pdm;
            return View(model);
        }

        /// <summary>
        /// Change state screen postback.
        /// </summary>
        /// <param name="changeState"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult ChangeState(ChangeStateParam changeState)
        {
            // The service works on an array passed by ref and writes its results (Error, ItemPath,
            // ItemName) back into the element, so the single request is wrapped here and read back
            // from changeStateArr[0].
            ChangeStateParam[] changeStateArr = new ChangeStateParam[1] { changeState };

            IEdmVault13 vault = new EdmVault5Class() as IEdmVault13; // COMs don't do generics
            if (vault != null)
                vault.LoginEx(User.Username, User.Password, User.Vault, 0);
         
            ServiceController.ChangeState(pdm, ref changeStateArr, vault);

            string itemName = null;
            string itemPath = null;

            //Determine dest folder and file name
            if (!string.IsNullOrEmpty(changeState.ItemPath))
            {
                // Splitting at the last '/' turns "Projects/A/x.sldprt" into name "x.sldprt" and
                // path "Projects/A"; a path with no slash leaves itemPath null.
                int lastSlash = changeState.ItemPath.LastIndexOf('/');
                if (lastSlash != -1)
                {
                    itemName = changeState.ItemPath.Substring(lastSlash + 1);
                    itemPath = changeState.ItemPath.Substring(0, lastSlash);
                }
                else
                {
                    //file is in root folder
                    itemName = changeState.ItemPath;
                }
            }

            if (!String.IsNullOrEmpty(changeStateArr[0].Error))
            {
                // On failure the user is sent back to the state change form for the same file,
                // using the path and name split from the submitted ItemPath.
                TempData["Error"] = changeStateArr[0].Error;
                return this.RedirectToAction("ChangeState", new
                {
                    vault = User.Vault,
                    path = itemPath,
                    file = itemName
                });
            }
            else
            {
                // On success the service's returned ItemPath is used instead; it is cut at its
                // last backslash, so "Projects\A\x.sldprt" becomes "Projects\A", and the file name
                // comes from ItemName.
                itemPath = changeStateArr[0].ItemPath;

                //Strip file name
                itemPath = itemPath.Substring(0, itemPath.LastIndexOf('\\'));

                return this.RedirectToAction("View", new
                {
                    vault = User.Vault,
                    path = itemPath,
                    file = changeStateArr[0].ItemName
                });
            }
        }

        /// <summary>
        /// Download a file.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="file"></param>
        /// <returns></returns>
        public FileResult Download(string path, string file)
        {
            path = CleanPath(resolvePathAndFile(path, file));
            
            // The service is given both the physical folder mapped from the virtual temp path and
            // the virtual path itself, plus the session id.
            string tempFolder = GetFileTempPath();
            DownloadParam[] arr = new DownloadParam[1] { new DownloadParam(path) };
            ServiceController.Download(pdm, ref arr, Server.MapPath("~" + tempFolder), tempFolder, null, HttpContext.Session.SessionID);

            // DownloadLocation is a virtual path filled in by the service; it is cleaned and
            // mapped back to a disk path to serve the file.
            string filePath = Server.MapPath("~" + CleanPath(arr[0].DownloadLocation));
            
            //Return an empty file resource if the requested file doesn't exist
            FileInfo fi = new FileInfo(filePath);
            if (!fi.Exists)
            {   
                return null;
            }

            // The octet-stream type with the original file name makes the browser save the file
            // instead of displaying it.
            return File(
                filePath,
                "application/octet-stream", //MIME filetype
                Path.GetFileName(filePath)
                );

        }

        /// <summary>
        /// Search form screen.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        [VerifyLoginFilter("Mobile")]
        [VerifyVaultFilter]
        public ActionResult Search()
        {
            SearchForm form = new SearchForm();
            // The form starts out set to the logged-in user's vault.
            form.Vault = User.Vault;

            return View(form);
        }

        /// <summary>
        /// Search form postback.
        /// </summary>
        /// <param name="form"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult Search(SearchForm form)
        {
            // The posted form is turned into a GET redirect, so the results page carries the vault
            // and keyword in its URL.
            return RedirectToAction("SearchResults", new
            {
                vault = form.Vault,
                keyword = form.SearchFor
            });
        }

        /// <summary>
        /// Search results screen.
        /// </summary>
        /// <param name="keyword"></param>
        /// <returns></returns>
        [HttpGet]
        [VerifyLoginFilter("Mobile")]
        [VerifyVaultFilter]
        public ActionResult SearchResults(string keyword)
        {

            // A null keyword becomes ""; backslashes are replaced with "%5C", so "a\b" is passed
            // on as "a%5Cb". The results reuse the List view with a search action in place of the
            // folder listing.
            ViewBag.Data = keyword == null ? "" : keyword.Replace("\\", "%5C");
            ViewBag.Action = "MobileSearchList";
            return View("List");
        }

        /// <summary>
        /// Information page.
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public ActionResult About()
        {
            return View("About");
        }

        /// <summary>
        /// Signs the current vault user out and redirects back to the login form.
        /// </summary>
        /// <returns></returns>
        public ActionResult Logout()
        {
            // Ends the forms-authentication sign-in before returning to the login screen.
            System.Web.Security.FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }
    }
}
