/*
 * Configures the web application at startup and restores the signed-in user on each request.
 * Application_Start clears the authentication service cache and points the OutsideIn library at
 * its folder under the site's base directory. It then registers areas, the global error filter and
 * the route table, in that order. Routes are tried from top to bottom, so literal prefixes come
 * first and the catch-all vault route comes last. After authentication, the forms cookie's user
 * data is turned back into a VaultPrincipal, and a cookie that cannot be read is expired. Session
 * and application shutdown release the PDM connection, the shared HTTP client and the trace
 * listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Web.Mvc;
using System.Web.Routing;
using EPDMCompanionMVC.Services.WebApi;
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Models;

namespace EPDMWebLink
{
    public class MvcApplication : System.Web.HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // Registered globally, so every controller action gets EpdmHandleErrorAttribute
            // without declaring it.
            filters.Add(new EpdmHandleErrorAttribute());
        }

        public static void RegisterRoutes(RouteCollection routes)
        {
            // Keeps requests for .axd handlers out of MVC routing, so they reach their own
            // handlers instead of being read as a vault name by the Default route below.
            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // Routes built with MapRoute use the standard MVC handler, while routes built with
            // MapMvcRoute below get their handler from STAThreadRouteHelper. A URL such as
            // login/Engineering sends vault=Engineering to SessionController.Login.
            routes.MapRoute(
                name: "SiteLogin",
                url: "login/{vault}",
                defaults: new { controller = "Session", action = "Login", version = UrlParameter.Optional }
            );

            // A literal URL with no parameters, so it must be registered before Default, which
            // would otherwise read logout as a vault name.
            routes.MapMvcRoute(name: "SiteLogout", url: "logout", defaults: new { controller = "Session", action = "Logout" });
            // Any single segment after Session/ names the action, and a bare Session/ falls back
            // to Home.
            routes.MapMvcRoute(name: "SessionFallback", url: "Session/{action}", defaults: new { controller = "Session", action = "Home" });
            routes.MapMvcRoute(name: "FileListByService", url: "FileList", defaults: new { controller = "List", action = "List" });
            // FileList/Pages has two literal segments, so it does not collide with the one-segment
            // FileList route above it.
            routes.MapMvcRoute(name: "ExtendedInfo", url: "FileList/Pages", defaults: new { controller = "FileService", action = "Pages" });
            // {*path} is a catch-all, so File/MyVault/Docs/a.txt gives vault=MyVault and
            // path=Docs/a.txt with its slashes kept.
            routes.MapMvcRoute(name: "File", url: "File/{vault}/{*path}", defaults: new { controller = "FileService", action = "File" });
            routes.MapMvcRoute(name: "FileListByRelations", url: "FileList/Relations", defaults: new { controller = "FileService", action = "Relations" });
            routes.MapMvcRoute(name: "FileHistory", url: "FileList/History", defaults: new { controller = "FileService", action = "History" });
            routes.MapMvcRoute(name: "FilePreview", url: "Preview/{vault}/{*path}", defaults: new { controller = "File", action = "Preview", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapMvcRoute(name: "FilePreviewInfo", url: "PreviewInfo/{vault}", defaults: new { controller = "File", action = "PreviewInfo", version = UrlParameter.Optional });
            routes.MapMvcRoute(name: "Transitions", url: "transitions/{vault}", defaults: new { controller = "Ajax", action = "Transitions", version = UrlParameter.Optional });

            // The catch-all lang parameter is optional, so both loc and loc/en reach
            // LocaleController.Text.
            routes.MapRoute(name: "LocalizeText", url: "loc/{*lang}", defaults: new { controller = "Locale", action = "Text", lang = UrlParameter.Optional });

            routes.MapMvcRoute(name: "STARoute", url: "Service/{action}", defaults: new { controller = "Service", action = "ChangeState" });
            routes.MapRoute(name: "FileStatus", url: "FileStatus", defaults: new { controller = "File", action = "ConversionStatus", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "HtmlStatus", url: "HtmlStatus", defaults: new { controller = "File", action = "HtmlConversionStatus", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "FileList", url: "List/{vault}/{*path}", defaults: new { controller = "File", action = "List", version = UrlParameter.Optional, id = UrlParameter.Optional });
            // The doubled braces in the interpolated string produce single braces, so the pattern
            // is Search/{vault}. The same holds for the interpolated URLs below.
            routes.MapRoute(name: "FileSearch", url: $"Search/{{vault}}", defaults: new { controller = "File", action = "Search", path = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "FileDataCard", url: $"DataCard/{{vault}}/{{*path}}", defaults: new { controller = "File", action = "DataCard", version = UrlParameter.Optional, supportRedlines = UrlParameter.Optional, token = UrlParameter.Optional });
            routes.MapRoute(name: "FileDataCardInfo", url: $"DataCardInfo/{{vault}}/{{*path}}", defaults: new { controller = "File", action = "DataCardInfo", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "FileDataCardValues", url: $"DataCardValues/{{vault}}/{{*path}}", defaults: new { controller = "File", action = "DataCardValues", version = UrlParameter.Optional, id = UrlParameter.Optional });

            routes.MapRoute(name: "BomOptions", url: $"Options/{{vault}}/{{*path}}", defaults: new { controller = "FileService", action = "BomOptions", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "ContainsOptions", url: $"FileList/ContainsOptions/{{vault}}/{{*path}}", defaults: new { controller = "FileService", action = "ContainsOptions", version = UrlParameter.Optional, id = UrlParameter.Optional });
            routes.MapRoute(name: "Bom", url: $"Bom", defaults: new { controller = "FileService", action = "Bom" });
            routes.MapRoute(name: "Thumbnails", url: $"Thumbnails", defaults: new { controller = "FileService", action = "Thumbnails" });

            // filelocation is an optional catch-all, so everything after Download/, slashes
            // included, arrives as one value.
            routes.MapRoute(name: "DownloadResult", url: "Download/{*filelocation}", defaults: new { controller = "Service", action = "DownloadResult", filelocation = UrlParameter.Optional });

            // Registered last because {vault}/{*path} matches almost any URL. The constraint
            // rejects a path that starts with Session, Service, FileList, File, Preview or
            // WinAuth. For example, MyVault/FileList/x does not land on Session.Home.
            routes.MapRoute(name: "Default", url: "{vault}/{*path}",
                defaults: new { controller = "Session", action = "Home", version = UrlParameter.Optional, id = UrlParameter.Optional },
                constraints: new { path = @"^(?!Session|Service|FileList|File|Preview|WinAuth).*" }
            );
        }

        protected void Application_Start()
        {
            // Clear logout cache on app pool recycle/startup
            WebApiAuthenticationService.ClearAllCache();

            //Configure the proprietary OutsideInWebView SDK
            OutsideIn.OutsideIn.InstallLocation = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"lib\OutsideInWebView\"));

            // Areas are registered before RegisterRoutes, so any area routes are tried ahead of
            // the application's own routes.
            AreaRegistration.RegisterAllAreas();
            RegisterGlobalFilters(GlobalFilters.Filters);
            RegisterRoutes(RouteTable.Routes);
        }

        protected void Application_End(object sender, EventArgs e)
        {
         try
            {
                // Clean up static HttpClient before app pool unloads
                WebApiAuthenticationService.DisposeHttpClient();

                // Dispose trace listener to ensure logs are flushed
                var listener = System.Diagnostics.Trace.Listeners["epdmWriterListener"] as EpdmTextWriterTraceListener;
                // The listener is removed from Trace.Listeners before it is disposed, so no later
                // trace call writes to a disposed writer.
                if (listener != null)
                {
                    System.Diagnostics.Trace.Listeners.Remove(listener);
                    listener.Dispose();
                }
            }
            catch
            {
                // Ignore errors during shutdown
            }
        }

        /// <summary>
        /// Runs after authentication on every request and rebuilds HttpContext.User from the forms
        /// authentication cookie. Requests without the cookie are left untouched. A cookie that
        /// decrypts to nothing, has empty user data or holds JSON without a vault is removed.
        /// Removal works by sending a cookie of the same name that expired a day ago, which tells
        /// the browser to delete it.
        /// </summary>
        protected void Application_PostAuthenticateRequest(object sender, EventArgs e)
        {
            var cookie = Request.Cookies[System.Web.Security.FormsAuthentication.FormsCookieName];
            if (cookie != null)
            {
                try
                {
                    // Decrypt can throw on a tampered, foreign or unreadable cookie value, and
                    // that case is handled by the catch below.
                    var ticket = System.Web.Security.FormsAuthentication.Decrypt(cookie.Value);
                    if (ticket == null || string.IsNullOrWhiteSpace(ticket.UserData))
                    {
                        Response.Cookies.Add(new System.Web.HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName)
                        {
                            Expires = DateTime.Now.AddDays(-1),
                            HttpOnly = true,
                            Secure = Request.IsSecureConnection
                        });
                        // Returning here leaves the request's default user in place for the rest
                        // of the pipeline.
                        return;
                    }

                    // UserData holds JSON, which is read back as VaultPrincipalBase. A payload
                    // without a Vault value is treated like an unreadable one.
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    var principal = serializer.Deserialize<VaultPrincipalBase>(ticket.UserData);
                    if (principal == null || string.IsNullOrWhiteSpace(principal.Vault))
                    {
                        // Malformed payload  clear cookie so user gets a clean login prompt
                        Response.Cookies.Add(new System.Web.HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName)
                        {
                            Expires = DateTime.Now.AddDays(-1),
                            HttpOnly = true,
                            Secure = Request.IsSecureConnection
                        });
                        return;
                    }
                    // The ticket name becomes the identity name, while the vault and the other
                    // data come from the deserialized payload. Only this line sets a user.
                    System.Web.HttpContext.Current.User = new VaultPrincipal(ticket.Name, principal);
                }
                catch (Exception ex)
                {
                    // Unrecoverable cookie (key mismatch, tampered data, version change, etc.)
                    // Log and clear the cookie so the browser doesn't keep sending a bad cookie
                    System.Diagnostics.Trace.WriteLine($"[Auth] Failed to restore user from auth cookie: {ex.Message}");
                    // The delete cookie is added in its own try, so a failure here cannot escape
                    // the handler after the first error has been logged.
                    try
                    {
                        Response.Cookies.Add(new System.Web.HttpCookie(System.Web.Security.FormsAuthentication.FormsCookieName)
                        {
                            Expires = DateTime.Now.AddDays(-1),
                            HttpOnly = true,
                            Secure = Request.IsSecureConnection
                        });
                    }
                    catch { /* Response already sent  nothing more we can do */ }
                }
            }
        }

        /// <summary>
        /// Raised only with in-process session state. If the pdm entry is missing or of another
        /// type, the as cast yields null and nothing is done.
        /// </summary>
        protected void Session_End(object sender, EventArgs e)
        {
            // Clean up PDM connection when session expires
            var pdmObject = Session["pdm"] as PDM;
            if (pdmObject is object)
                pdmObject.Logout();
        }
    }

    /// <summary>
    /// Extension methods for MvcRouteHandler route registration
    /// </summary>
    public static class RouteCollectionExtensions
    {
        /// <summary>
        /// Maps a route with MvcRouteHandler that uses STA thread for COM interop
        /// </summary>
        /// <param name="routes">The route collection</param>
        /// <param name="name">The route name</param>
        /// <param name="url">The URL pattern</param>
        /// <param name="defaults">Default values for route parameters</param>
        public static void MapMvcRoute(this System.Web.Routing.RouteCollection routes, string name, string url, object defaults = null)
        {
            // Builds the Route directly so that its handler is STAThreadRouteHelper rather than
            // MvcRouteHandler. The defaults are copied into a RouteValueDictionary, and a null
            // defaults gives an empty one.
            var route = new System.Web.Routing.Route(url,
                new System.Web.Routing.RouteValueDictionary(defaults),
                new STAThreadRouteHelper()
            );
            // The route goes into RouteTable.Routes, the same collection Application_Start passes
            // to RegisterRoutes, so registration order still decides matching.
            System.Web.Routing.RouteTable.Routes.Add(route);
        }
    }
}
