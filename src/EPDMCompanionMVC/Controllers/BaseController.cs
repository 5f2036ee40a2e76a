using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Routing;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Helpers;
using System.Collections.Specialized;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Utilities;
using System.IO;
using System.Runtime.Caching;
using EPDMCompanionMVC.Models;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Controllers
{
    public class BaseController : Controller
    {
        private const string QUERYSTRING_SORT = "sort";
        protected PDM pdm;
        private string _sort;
        private bool? _IsAndroid;

        protected override void OnResultExecuting(ResultExecutingContext filterContext)
        {
            Controller controller = (Controller)filterContext.Controller;

            //Model
            if (filterContext.Result is ViewResultBase)
            {
                ViewResultBase viewResult = (ViewResultBase)filterContext.Result;
                EncodeModel(viewResult.Model, controller);
            }

            //ViewData
            EncodeViewData(controller);

            //Cont.
            base.OnResultExecuting(filterContext);
        }


        public void EncodeModel(object model, System.Web.Mvc.ControllerBase controller)
        {
            if (model is FileListModel)
                EncodeModel((FileListModel)model, (Controller)controller);
        }

         public void EncodeModel(FileListModel fileList, Controller controller)
        {
            fileList.Path = controller.Url.EncodeValue(fileList.Path);
        }


        /// <summary>
        /// Encodes specific values in the ViewData that are originally null
        /// </summary>
        public void EncodeViewData(ControllerBase controller)
        {
            EncodeViewDataValue(controller.ViewData, "Name");
            EncodeViewDataValue(controller.ViewData, "Path");
            EncodeViewDataValue(controller.ViewData, "HtmlPath");
            EncodeViewDataValue(controller.ViewData, "WebPath");
            EncodeViewDataValue(controller.ViewData, "FilePath");
            EncodeViewDataValue(controller.ViewData, "ImagePath");
            EncodeViewDataValue(controller.ViewData, "VideoPath");
        }

        /// <summary>
        /// Encodes a specific value in the ViewData that are originally null
        /// </summary>
        public void EncodeViewDataValue(ViewDataDictionary data, string key)
        {
            object temp;
            if (data.TryGetValue(key, out temp))
            {
                data[key] = Url.EncodeValue((String)temp);
            }
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            bool newLogin = false;

            base.OnActionExecuting(filterContext);

            //Login or Re-login
            pdm = Session["pdm"] as PDM;
            // A PDM session is kept only while its Vault is still usable as IEdmUserMgr5;
            // otherwise it is dropped and a new login is made for the current user.
            if (pdm == null || pdm.Vault == null)
            {
                newLogin = true;
            }
            else if (!(pdm.Vault is IEdmUserMgr5))
            {
                //Connection is stale, refresh
                newLogin = true;
            }

            // With no VaultPrincipal on the request no login is tried, so pdm can stay null and
            // the action runs without a vault connection.
            if (newLogin && User != null)
            {
                try
                {
                    pdm = PDM.Login(User);
                }
                catch (Exception)
                {
                    // A failed login short-circuits the action with 401 and skips the locale
                    // handling below.
                    UnauthenticatedRequest(filterContext);
                    return;
                }
                Session.Add("pdm", pdm);
            }

            //Process param changes
            //Change locale
            string lang = filterContext.HttpContext.Request.QueryString["lang"];
            if (!String.IsNullOrEmpty(lang))
            {
                // ChangeLocale must run before the redirect values are built, because it rewrites
                // Sort and the redirect carries Sort into the new URL.
                ChangeLocale(lang);

                //To remove parameters from the Query String,
                //we need to redirect to a new URL
                NameValueCollection queryStrings = filterContext.HttpContext.Request.QueryString;
                // Starting from the current route values keeps controller, action and id, so the
                // redirect lands on the same action with only lang and oldLang removed.
                RouteValueDictionary routeValues = new RouteValueDictionary(filterContext.RouteData.Values);
                foreach (string key in queryStrings.AllKeys)
                {
                    if (key != "lang" && key != "oldLang")
                        routeValues[key] = queryStrings[key];
                }

                //Since we changed language, we should change the sort param
                routeValues["sort"] = Sort;

                // Setting Result here cancels the action; the page is served again through the
                // redirect in the new language.
                filterContext.Result = new RedirectToRouteResult(routeValues);
            }
        }

        protected override void OnActionExecuted(ActionExecutedContext filterContext)
        {
            base.OnActionExecuted(filterContext);

            //Default help URL
            SetHelpUrl("http://help.solidworks.com");
        }

        protected virtual void SetHelpUrl(string url)
        {
            TempData["HelpUrl"] = url;
            TempData["HelpDocPath"] = string.Format(Settings.HelpPathFormat, LocalizationManager.GetLocalizedString("Locale.HelpId"));
        }

        protected virtual VaultPrincipal User
        {
            get
            {
                return HttpContext.User as VaultPrincipal;
            }
        }

        /// <summary>
        /// Useful for mocking the PDM object for testing 
        /// </summary>
        public void SetPDM(PDM pdm)
        {
            this.pdm = pdm;
        }

        /// <summary>
        /// Gets or sets the sorting param
        /// </summary>
        public string Sort
        {
            get
            {
                // The value is read once per controller instance and cached in _sort; an empty
                // string is treated as unset and read again.
                if (String.IsNullOrEmpty(_sort))
                {
                    _sort = Request.QueryString[QUERYSTRING_SORT];
                    if (String.IsNullOrEmpty(_sort))
                    {
                        // The default sort is the localized name of the Name column, so sort
                        // values are column titles in the current language rather than fixed keys.
                        _sort = LocalizationManager.GetLocalizedString("Columns.Name");
                    }
                }
                return _sort;
            }
            set
            {
                _sort = value;
            }
        }
        /// <summary>
        /// Change the language
        /// </summary>
        public void ChangeLocale(string lang)
        {
            HttpSessionStateBase session = HttpContext.Session;

            //In case anonymous sorting by date, we should change the sort param
            //because the date is not locale sensitive
            if (!String.IsNullOrEmpty(Sort))
            {
                //Get the old language
                string oldLocale = (string)session["lang"];
                // The session language wins; oldLang from the query string is used only when the
                // session holds none.
                if (String.IsNullOrEmpty(oldLocale))
                    oldLocale = HttpContext.Request.QueryString["oldLang"];

                // With no known old language, or an unchanged one, the sort value is left as it
                // is.
                if (oldLocale != null && oldLocale != lang)
                {
                    //First try to translate directly to the new locale
                    //all of chosen sort in the original locale
                    string newSort = LocalizationManager.GetNewSortByOldLocale(Sort, oldLocale, lang);
                    // Translation falls back in three steps: old locale, then browser language,
                    // then Settings.DefaultLanguage. If all three fail Sort becomes empty, and the
                    // getter then reads the query string or the default column again.
                    if (String.IsNullOrEmpty(newSort))
                    {
                        //If not successful, try to translate from the browser's locale
                        //This usually happens for the Date since we use an anonymous
                        //translation table -> en-US
                        newSort = LocalizationManager.GetNewSortByOldLocale(Sort, LocalizationManager.GetBrowserLanguage(), lang);
                        if (String.IsNullOrEmpty(newSort))
                        {
                            //if still nothing, try one more time translating
                            //from the default locale;
                            newSort = LocalizationManager.GetNewSortByOldLocale(Sort, Settings.DefaultLanguage, lang);
                        }
                    }

                    Sort = newSort;
                }
            }

            //Change the locale itself
            session["lang"] = lang;
            LocalizationManager.SetLocaleCookie(lang);
        }

        /// <summary>
        /// Gets the sort order param
        /// </summary>
        /// <returns>true if ascend, false if descend</returns>
        protected bool GetSortOrder()
        {
            string sort = Request.QueryString["asc"];
            bool result;
            // Anything that is not "true" or "false" (case-insensitive) falls back to ascending.
            if (!String.IsNullOrEmpty(sort) && Boolean.TryParse(sort, out result))
                return result;

            //Default ascend order
            return true;
        }

        /// <summary>
        /// Gets the page number param
        /// </summary>
        /// <returns>0 based page number</returns>
        protected int GetPageNumber(bool startsFromOne = false)
        {
            string number = Request.QueryString["page"];

            int result;
            // The value is not range-checked; with startsFromOne a page of 0 comes back as -1, and
            // negative input passes through as is.
            if (!String.IsNullOrEmpty(number) && Int32.TryParse(number, out result))
            {
                //Adjust so that page always starts from 0
                if (startsFromOne)
                    return result - 1;
                return result;
            }
            //Default first page
            return 0;
        }

        protected static string HashVaultPath(string path, string sessionid, string userid)
        {
            return EPDMCompanionMVC.Services.File.FileCache.CachedFile.HashVaultPath(path, sessionid, userid);
        }

        /// <summary>
        /// Gets the items per page param. Defaults to last used number but if none, 0
        /// </summary>
        /// <returns>Number of items per page</returns>
        protected int GetItemsPerPage()
        {
            string number = Request.QueryString["results"];

            int currentValue = 0;
            HttpCookie itemsPerPageCookie = Request.Cookies.Get("itemsPerPage");
            if (itemsPerPageCookie != null)
            {
                // An unparsable cookie leaves currentValue at 0.
                Int32.TryParse(itemsPerPageCookie.Value, out currentValue);
            }

            int result;
            if (!String.IsNullOrEmpty(number) && Int32.TryParse(number, out result))
            {
                // The cookie is rewritten only when the requested count differs from the stored
                // one, so an unchanged choice sends no Set-Cookie.
                if (currentValue != result)
                {
                    itemsPerPageCookie = new HttpCookie("itemsPerPage", result.ToString());
                    // DateTime.MaxValue makes the cookie effectively permanent, keeping the last
                    // page size across browser sessions.
                    itemsPerPageCookie.Expires = DateTime.MaxValue;

                    Response.Cookies.Add(itemsPerPageCookie);
                }

                return result;
            }
            return currentValue;
        }

        /// <summary>
        /// Gets the view order param
        /// </summary>
        /// <returns>FileView type value</returns>
        protected FileView GetView()
        {
            string viewValue = Request.QueryString["view"];
            if (!String.IsNullOrEmpty(viewValue))
            {
                // Enum.Parse throws on an unknown view name, so a bad "view" parameter fails the
                // request instead of falling back.
                FileView result = (FileView)Enum.Parse(typeof(FileView), viewValue, true);

                // The parsed view is remembered in the session, so later requests without "view"
                // keep the last choice.
                Session["view"] = result;

                return result;
            }

            object session = Session["view"];
            if (session != null)
            {
                return (FileView)session;
            }

            return FileView.Details;
        }

        /// <summary>
        /// Keeps only slashes
        /// </summary>
        public static string CleanPath(string path)
        {
            if (String.IsNullOrEmpty(path))
                return null;

            // Only separators are changed: forward slashes become backslashes, e.g. "a/b/c" gives
            // "a\b\c".
            return path.Replace('/', '\\');
        }

        /// <summary>
        /// Keeps only slashes
        /// </summary>
        public static string CleanPath(string path, string file)
        {
            if (String.IsNullOrEmpty(path))
            {
                if (String.IsNullOrEmpty(file))
                    return null;

                return CleanPath(file);
            }
            else
            {
                if (String.IsNullOrEmpty(file))
                    return CleanPath(path);
                // If file is rooted, Path.Combine returns file alone and path is discarded.
                return CleanPath(System.IO.Path.Combine(path, file));
            }
        }

        public CustomJsonResult JsonError(string message)
        {
            return CustomJsonResult.Json(new { error = message }, JsonRequestBehavior.AllowGet);
        }
        public CustomJsonResult JsonError(object obj)
        {
            return CustomJsonResult.Json(obj, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Keeps only forward slashes
        /// </summary>
        protected string CleanUrl(string path)
        {
            if (String.IsNullOrEmpty(path))
                return null;

            // One pass of Replace("//", "/") shortens each run of slashes only once, e.g. "a////b"
            // gives "a//b". It also collapses the "//" after a scheme such as "http:".
            path = path.Replace('\\', '/').Replace("//", "/");
            return path;
        }

        protected List<string> CleanUrlList(List<string> paths)
        {
            for (int i = 0; i < paths.Count; i++)
            {
                // Paths that do not contain the application root get it as a prefix; the list is
                // changed in place and also returned.
                if (paths[i].IndexOf(Url.Content("~")) < 0)
                    paths[i] = CleanUrl(Url.Content("~") + paths[i]);
                else
                    paths[i] = CleanUrl(paths[i]);
            }
            return paths;
        }

        /// <summary>
        /// Returns the directory for use from the drag and drop dialog.
        /// Creates the directory if it does not exist.
        /// </summary>
        protected string GetFileUploadPath()
        {

            string uploadPath = Settings.FileUploadPath;

            //Check if starts from root
            if (uploadPath.StartsWith("/") || uploadPath.StartsWith("\\"))
            {
                //Relative Path, Combine it to Site Root
                uploadPath = Path.Combine(Server.MapPath("~"),
                                        CleanPath(uploadPath).TrimStart('\\'));
            }

            // Each session has its own subfolder, named by the session ID, so concurrent uploads
            // from different users stay apart.
            uploadPath = Path.GetFullPath(Path.Combine(uploadPath, Session.SessionID));
            if (!Directory.Exists(uploadPath))
            {
                //Must have been cleaned up
                Directory.CreateDirectory(uploadPath);
            }

            return uploadPath;
        }

        protected string GetFileTempPath()
        {
            // Unlike the upload folder, this path is not created here; callers must create it
            // before writing.
            string tempPath = Path.Combine(Settings.FileTempPath, Session.SessionID);
            return tempPath;
        }


        /// <summary>
        /// Uses {} to start and end each key element of the property
        /// </summary>
        protected string GetCacheKey(params object[] data)
        {
            StringBuilder cacheKey = new StringBuilder();
            // Keys start with vault and user name, so the same data cached for different users
            // never share an entry. User must not be null here.
            cacheKey.AppendFormat("{{{0}.{1}}}", User.Vault, User.Username);
            foreach (object item in data)
            {
                // Each item is passed through CleanPath, so "a/b" and "a\b" give the same key. A
                // null item throws, and an empty string becomes "{}".
                cacheKey.AppendFormat("{{{0}}}", CleanPath(item.ToString())).Append(".");
            }
            return cacheKey.ToString();
        }



        /// <summary>
        /// Caches data for a minute
        /// </summary>
        protected void CacheData(string key, object data)
        {
            // The expiry is sliding: every read within a minute keeps the entry alive longer.
            HttpContext.Cache.Insert(key,
                data,
                null,
                Cache.NoAbsoluteExpiration,
                new TimeSpan(0, 1, 0));
        }

        internal void SetVaultSelectionToViewBag(string vault)
        {
            ViewBag.Vaults = PDM.Vaults.Intersect(Settings.GetVisibleVaults()).ToArray();
        }

        /// <summary>
        /// Always true
        /// </summary>
        protected bool IsAndroid
        {
            get
            {
                return true;
            }
        }

        public static void UnauthenticatedRequest(ActionExecutingContext current)
        {
            // Assigning Result stops the action from running and returns a bare 401.
            current.Result = new HttpStatusCodeResult(401);
        }

        internal ActionResult GenerateNotLoggedInJSON()
        {
            return CustomJsonResult.Json(new { authenticated = false, error = LocalizationManager.GetLocalizedString("Errors.NotLoggedIntoVault") });
        }
        internal ActionResult GenerateNotAllowedJSON()
        {
            return CustomJsonResult.Json(new { authenticated = false, error = LocalizationManager.GetLocalizedString("Errors.OperationNotAllowed") });
        }

        public static void SetNoCacheHeaders(HttpResponseBase response)
        {
            response.Headers.Add("Pragma", "no-cache");
            response.Expires = -1;
            response.Cache.SetExpires(DateTime.UtcNow.AddMinutes(-1));
            response.Cache.SetCacheability(HttpCacheability.NoCache);
            response.Cache.SetNoStore();
        }
    }
}
