/*
 * Runs the Windows authentication application and turns failed NTLM handshakes into redirects to
 * the main application's login page. Application_EndRequest watches 401 responses on WinAuth
 * paths. It uses a challenge cookie holding UTC ticks to tell apart the first challenge, a
 * handshake in progress and a real refusal, and only a real refusal ends in a redirect.
 * Application_Error sends unhandled exceptions on the same paths to the login page. Per-request
 * tracing depends on the WinAuthVerboseLogging setting, which the static constructor reads once.
 * GetMainApplicationPath supplies the main application's path for every redirect.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using WinAuth.Security;

namespace WinAuth
{
    public class MvcApplication : HttpApplication
    {
        /// <summary>
        /// Cookie used to track NTLM challenge-response flow.
        /// Needed because WindowsTokenRoleProvider clears authorization header,
        /// making explicit challenge tracking necessary.
        /// </summary>
        private const string CHALLENGE_COOKIE = "WinAuthChallengeSent";
        /// <summary>
        /// Set once per application domain. It gates only the diagnostic traces, since failures and
        /// errors are traced either way.
        /// </summary>
        private static readonly bool VerboseLogging;

        static MvcApplication()
        {
            bool parsed;
            // bool.TryParse accepts true or false in any letter case, and a missing or unparsable
            // setting leaves logging off.
            VerboseLogging = bool.TryParse(ConfigurationManager.AppSettings["WinAuthVerboseLogging"], out parsed) && parsed;
        }

        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // A URL such as WinAuth/GetWinUser?vaultName=X reaches WinAuthController.GetWinUser
            // with the query value bound to vaultName.
            RouteTable.Routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "WinAuth", action = "Index", id = UrlParameter.Optional });
        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {
            // Log all WinAuth requests
            if (!VerboseLogging) return;

            var request = HttpContext.Current.Request;

            var path = request.Path;
            // Only paths containing /WinAuth/ or /GetWinUser are traced, and the Authorization
            // header is logged only as present or missing, never by its value.
            if (path.Contains("/WinAuth/") || path.Contains("/GetWinUser"))
            {
                var authHeader = request.Headers["Authorization"];
                var challengeCookie = request.Cookies[CHALLENGE_COOKIE];

                Trace.WriteLine($"[WinAuth BEGIN] Path: {path}, AuthHeader: {(authHeader != null ? "Present" : "Missing")}, ChallengeCookie: {(challengeCookie != null ? "Present" : "Missing")}\n");
            }
        }

        protected void Application_EndRequest(object sender, EventArgs e)
        {
            var context = HttpContext.Current;
            var response = context.Response;
            var request = context.Request;
            var path = request.Path;
            var fullAppPath = request.ApplicationPath ?? "";
            // Computed before any branch because the verbose log and both redirects below need it.
            var mainAppPath = GetMainApplicationPath(request);

            // Log all WinAuth requests
            if (VerboseLogging)
            {
                if (path.Contains("/WinAuth/") || path.Contains("/GetWinUser"))
                {
                    var authHeader = request.Headers["Authorization"];
                    Trace.WriteLine($"[WinAuth END] Status: {response.StatusCode}.{response.SubStatusCode}, " +
                                  $"AuthHeader: {(authHeader != null ? "Present" : "Missing")}, " +
                                  $"IsAuthenticated: {context.User?.Identity?.IsAuthenticated ?? false}\n");
                    Trace.WriteLine($"[WinAuth] Path calculation - Full: '{fullAppPath}', Main: '{mainAppPath}'");
                }
            }

            // Handle 401 Unauthorized responses for WinAuth requests
            // This detects when NTLM fails, STATUS_ACCESS_DENIED can return as 401 or 200
            if (response.StatusCode == 401)
            {
                // Only 401 responses on WinAuth paths are handled here. Any other status or path
                // passes through untouched.
                if (path.Contains("/WinAuth/") || path.Contains("/GetWinUser"))
                {
                    try
                    {
                        var authHeader = request.Headers["Authorization"];
                        var challengeCookie = request.Cookies[CHALLENGE_COOKIE];
                        // The presence of the Authorization header and of the challenge cookie
                        // gives four cases. Neither means the first challenge, and both mean a
                        // handshake under way. The cookie alone means the browser gave up. The
                        // header alone is left to pass.
                        bool hasAuthCredentials = !string.IsNullOrEmpty(authHeader);
                        bool hasChallengeCookie = challengeCookie != null;

                        // Track NTLM challenge-response using cookie
                        // This is necessary because Windows authentication provider clears authorization header
                        // making it appear as if the handshake didn't complete
                        if (!hasChallengeCookie && !hasAuthCredentials)
                        {
                            // First failure = NTLM challenge sent, set cookie and wait for browser's auth response
                            if (VerboseLogging) Trace.WriteLine("[WinAuth] Initial challenge - setting tracking cookie\n");
                            // The value is the current UTC time in ticks, which the stale check
                            // below reads back, and the browser drops the cookie after 60 seconds.
                            // Its Path is this request's own ApplicationPath, so the cookie comes
                            // back on the next request to this application.
                            var ntlmTracker = new HttpCookie(CHALLENGE_COOKIE, DateTime.UtcNow.Ticks.ToString())
                            {
                                Path = fullAppPath,  // Scope to main app, not /WinAuth (WinAuth redirects back to main app)
                                HttpOnly = true,
                                Secure = request.IsSecureConnection,
                                Expires = DateTime.Now.AddSeconds(60)
                            };
                            response.Cookies.Add(ntlmTracker);
                        }
                        else if (hasChallengeCookie && hasAuthCredentials)
                        {
                            // Second failure WITH credentials = handshake in progress, allow it to complete
                            if (VerboseLogging) Trace.WriteLine("[WinAuth] NTLM handshake in progress - allowing\n");
                        }
                        else if (hasChallengeCookie && !hasAuthCredentials)
                        {
                            // Second failure WITHOUT credentials = genuine auth failure

                            // Check if challenge cookie is stale (>60 seconds old)
                            // This prevents false positives when last login failed but persisted
                            bool isStale = false;
                            long challengeTicks;
                            // A value that is not a number leaves isStale false, so the request
                            // counts as a genuine failure. For example, a cookie set 75 seconds
                            // ago gives 75 > 60 and is stale, while one set 30 seconds ago leads
                            // to the redirect.
                            if (long.TryParse(challengeCookie.Value, out challengeTicks))
                            {
                                // The ticks were written from DateTime.UtcNow, so they are read
                                // back as UTC before being compared with UtcNow.
                                var challengeTime = new DateTime(challengeTicks, DateTimeKind.Utc);
                                var age = DateTime.UtcNow - challengeTime;
                                if (age.TotalSeconds > 60)
                                {
                                    isStale = true;
                                    if (VerboseLogging) Trace.WriteLine($"[WinAuth] Stale cookie detected ({age.TotalSeconds:F1}s old) - resetting\n");
                                }
                            }

                            // A stale cookie from an earlier failed login is replaced instead of
                            // causing a redirect. The expiring copy shares the name and Path the
                            // browser needs to match it, and the fresh cookie added after it
                            // starts a new 60-second window.
                            if (isStale)
                            {
                                // Cookie is too old, clear it and treat as new challenge
                                var clearStaleCookie = new HttpCookie(CHALLENGE_COOKIE)
                                {
                                    Path = fullAppPath,
                                    Expires = DateTime.Now.AddDays(-1)
                                };
                                response.Cookies.Add(clearStaleCookie);

                                // Set new cookie for fresh challenge
                                var freshCookie = new HttpCookie(CHALLENGE_COOKIE, DateTime.UtcNow.Ticks.ToString())
                                {
                                    Path = fullAppPath,
                                    HttpOnly = true,
                                    Secure = request.IsSecureConnection,
                                    Expires = DateTime.Now.AddSeconds(60)
                                };
                                response.Cookies.Add(freshCookie);
                            }
                            else
                            {
                                // Cookie is recent, this is a genuine failure
                                var vaultName = request.QueryString["vaultName"];
                                // vaultName is the same query key that GetWinUser binds, so the
                                // vault the user asked for can be carried into the login URL.
                                Trace.WriteLine($"[WinAuth] Authentication failed for vault '{vaultName ?? "unknown"}' - User: {context.User?.Identity?.Name ?? "anonymous"}\n");

                                // Cleared before redirecting so that the next attempt starts again
                                // at the first-challenge case.
                                var clearCookie = new HttpCookie(CHALLENGE_COOKIE)
                                {
                                    Path = fullAppPath,
                                    Expires = DateTime.Now.AddDays(-1)
                                };
                                response.Cookies.Add(clearCookie);

                                // Build redirect URL with vault name if available
                                var baseRedirect = request.Url.GetLeftPart(UriPartial.Authority);
                                var redirectUrl = baseRedirect + mainAppPath + "/Session/Login";  // Use main app path
                                if (!string.IsNullOrEmpty(vaultName))
                                {
                                    // The vault is escaped for the query. Without a vault only the
                                    // error code is sent, for example
                                    // /PDM/Session/Login?error=WINAUTH_CANCELLED.
                                    redirectUrl = $"{redirectUrl}?vault={Uri.EscapeDataString(vaultName)}&error=WINAUTH_CANCELLED";
                                }
                                else
                                {
                                    redirectUrl += "?error=WINAUTH_CANCELLED";
                                }

                                if (VerboseLogging) Trace.WriteLine($"[WinAuth] Redirecting to: {redirectUrl}\n");
                                // Passing false avoids Response.End and its ThreadAbortException,
                                // and CompleteRequest then skips the remaining pipeline events.
                                // Redirect also replaces the 401 status with 302.
                                response.Redirect(redirectUrl, false);  // Use main app path so login page is found
                                context.ApplicationInstance.CompleteRequest();
                            }
                        }
                        else
                        {
                            // Reached with credentials but no challenge cookie, and the 401 is
                            // left as is.
                            if (VerboseLogging) Trace.WriteLine("[WinAuth] Unexpected state - allowing\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the 401 handling ends here. The fallback redirect runs
                        // in its own try, so a second failure is only traced.
                        Trace.WriteLine($"[WinAuth ERROR] Exception in Application_EndRequest: {ex.Message}\n");
                        // Attempt fallback redirect to login page if exception occurs
                        try
                        {
                            var vaultNameFromQuery = request.QueryString["vaultName"];
                            // Without a scheme and authority no absolute login URL can be built,
                            // so in that case the 401 is left as is.
                            var fallbackUrl = request.Url?.GetLeftPart(UriPartial.Authority) ?? "";

                            // Only redirect if we have a valid base URL
                            if (!string.IsNullOrEmpty(fallbackUrl))
                            {
                                var loginUrl = fallbackUrl + mainAppPath + "/Session/Login";
                                if (!string.IsNullOrEmpty(vaultNameFromQuery))
                                {
                                    loginUrl = $"{loginUrl}?vault={Uri.EscapeDataString(vaultNameFromQuery)}&error=WINAUTH_ERROR";
                                }
                                else
                                {
                                    loginUrl += "?error=WINAUTH_ERROR";
                                }

                                response.Redirect(loginUrl, false);
                                context.ApplicationInstance.CompleteRequest();
                                if (VerboseLogging) Trace.WriteLine($"[WinAuth] Fallback redirect to {loginUrl}\n");
                            }
                        }
                        catch (Exception redirectEx)
                        {
                            // Last resort: log the error but don't crash
                            Trace.WriteLine($"[WinAuth ERROR] Fallback redirect also failed: {redirectEx.Message}\n");
                        }
                    }
                }
            }
        }

        protected void Application_Error(object sender, EventArgs e)
        {
            // Every unhandled exception is logged, but only requests on WinAuth paths are
            // redirected, and the others keep the default error handling.
            var lastError = Server.GetLastError();
            if (lastError != null)
            {
                var request = HttpContext.Current?.Request;
                var response = HttpContext.Current?.Response;

                Trace.WriteLine($"[WinAuth ERROR] Unhandled exception: {lastError.Message}\n{lastError.StackTrace}\n");

                // If this is a WinAuth request, try to redirect to login page
                if (request?.Path != null)
                {
                    if (request.Path.Contains("/WinAuth/") || request.Path.Contains("/GetWinUser"))
                    {
                        try
                        {
                            // Clearing the error first stops ASP.NET from rendering its error page
                            // over the redirect. Unlike EndRequest, this redirect carries no vault
                            // name.
                            Server.ClearError();
                            var baseUrl = request.Url?.GetLeftPart(UriPartial.Authority) ?? "";
                            var mainAppPath = GetMainApplicationPath(request);
                            var redirectUrl = baseUrl + mainAppPath + "/Session/Login?error=WINAUTH_ERROR";
                            response?.Redirect(redirectUrl, false);
                            HttpContext.Current?.ApplicationInstance.CompleteRequest();
                            Trace.WriteLine($"[WinAuth] Application_Error redirected to {redirectUrl}\n");
                        }
                        catch (Exception redirectEx)
                        {
                            Trace.WriteLine($"[WinAuth ERROR] Application_Error redirect failed: {redirectEx.Message}\n");
                        }
                    }
                }
            }
        }

        protected void Application_End(object sender, EventArgs e)
        {
            try
            {
                // The listener is removed before it is disposed, so no later trace call reaches a
                // disposed writer. Errors are ignored because the application is stopping.
                var listener = Trace.Listeners["epdmWriterListener"] as EPDMCompanionMVC.Utilities.EpdmTextWriterTraceListener;
                if (listener != null)
                {
                    Trace.Listeners.Remove(listener);
                    listener.Dispose();
                }
            }
            catch
            {
                // Ignore errors during shutdown
            }
        }

        /// <summary>
        /// Gets the application path where the main EPDM app is hosted.
        /// WinAuth special case: when ApplicationPath ends with /WinAuth,
        /// mainAppPath is BasePath (the hosting parent directory).
        /// </summary>
        private static string GetMainApplicationPath(HttpRequest request)
        {
            // Same mapping as in WinAuthController, except that a null request is treated as an
            // empty path. /PDM/WinAuth gives /PDM, and an empty path gives an empty string.
            var fullPath = request?.ApplicationPath ?? "";
            if (fullPath.EndsWith("/WinAuth", StringComparison.OrdinalIgnoreCase))
            {
                return fullPath.Substring(0, fullPath.Length - "/WinAuth".Length);
            }
            if (fullPath == "/WinAuth")
            {
                return ""; // Root application is at /WinAuth, hosting parent path is empty.
            }
            return fullPath;
        }
    }
}
