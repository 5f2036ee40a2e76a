using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EPDMCompanionMVC.Services.WebApi
{
    /// <summary>
    /// Access to the vault Web API server (Settings.WebApiBaseUrl): one shared HttpClient and a
    /// session token per vault user. Once a call fails the Web API is switched off for the life
    /// of the application and the callers use the vault client API instead.
    /// </summary>
    public static class WebApiAuthenticationService
    {
        /// <summary>
        /// Requests that run longer than this are treated as timed out.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(200);

        private static readonly object clientLock = new object();
        private static HttpClient httpClient;
        private static volatile bool disabled;

        /// <summary>
        /// Sessions by vault and user name.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WebApiSession> sessions = new ConcurrentDictionary<string, WebApiSession>(StringComparer.OrdinalIgnoreCase);

        private class WebApiSession
        {
            public int UserId;
            public string Token;
        }

        /// <summary>
        /// Thrown when the server takes too long, so the callers do not retry the same query.
        /// </summary>
        public class WebApiTimeoutException : Exception
        {
            public WebApiTimeoutException(string message) : base(message)
            { }

            public WebApiTimeoutException(string message, Exception innerException) : base(message, innerException)
            { }
        }

        public static bool IsWebApiAvailable
        {
            get { return !disabled && BaseUri != null; }
        }

        private static Uri BaseUri
        {
            get
            {
                string url = Settings.WebApiBaseUrl;
                Uri uri;
                if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.EndsWith("/") ? url : url + "/", UriKind.Absolute, out uri))
                {
                    return null;
                }
                return uri;
            }
        }

        public static void DisableWebApi(string reason)
        {
            disabled = true;
            Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Warning, "WebApiAuthenticationService", "Web API disabled: " + reason));
        }

        /// <summary>
        /// The Web API user id of the principal, logging in when there is no session yet; 0 when
        /// that fails.
        /// </summary>
        public static int GetOrAuthenticateUser(IVaultPrincipal principal)
        {
            WebApiSession session;
            if (principal != null && sessions.TryGetValue(SessionKey(principal), out session))
            {
                return session.UserId;
            }
            return Authenticate(principal);
        }

        /// <summary>
        /// Drops the principal's session (e.g. after HTTP 401) and logs in again; 0 on failure.
        /// </summary>
        public static int ReAuthenticate(IVaultPrincipal principal)
        {
            if (principal != null)
            {
                WebApiSession removed;
                sessions.TryRemove(SessionKey(principal), out removed);
            }
            return Authenticate(principal);
        }

        /// <summary>
        /// A request to a URL relative to the server's base URL, carrying the principal's token.
        /// The caller disposes it.
        /// </summary>
        public static HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string relativeUrl, IVaultPrincipal principal)
        {
            Uri baseUri = BaseUri;
            if (baseUri == null)
            {
                throw new InvalidOperationException("The Web API base URL is not configured.");
            }
            var request = new HttpRequestMessage(method, new Uri(baseUri, relativeUrl));
            WebApiSession session;
            if (principal != null && sessions.TryGetValue(SessionKey(principal), out session))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
            }
            return request;
        }

        public static HttpClient GetHttpClient()
        {
            lock (clientLock)
            {
                if (httpClient == null)
                {
                    httpClient = new HttpClient { Timeout = RequestTimeout };
                }
                return httpClient;
            }
        }

        /// <summary>
        /// Forgets every session (at application start).
        /// </summary>
        public static void ClearAllCache()
        {
            sessions.Clear();
        }

        public static void DisposeHttpClient()
        {
            lock (clientLock)
            {
                if (httpClient != null)
                {
                    httpClient.Dispose();
                    httpClient = null;
                }
            }
        }

        /// <summary>
        /// Logs in with the principal's name and password (POST api/{vault}/Web2/authenticate,
        /// answer { UserId, Token }). Principals without a password (Windows login) get no
        /// session.
        /// </summary>
        private static int Authenticate(IVaultPrincipal principal)
        {
            if (!IsWebApiAvailable || principal == null || string.IsNullOrEmpty(principal.Vault) || string.IsNullOrEmpty(principal.Password))
            {
                return 0;
            }
            try
            {
                using (var request = CreateAuthenticatedRequest(HttpMethod.Post, "api/" + Uri.EscapeDataString(principal.Vault) + "/Web2/authenticate", null))
                {
                    string body = JsonConvert.SerializeObject(new { UserName = principal.Username, Password = principal.Password });
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using (var response = GetHttpClient().SendAsync(request).Result)
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return 0;
                        }
                        JObject answer = JObject.Parse(response.Content.ReadAsStringAsync().Result);
                        JToken userId = answer.GetValue("UserId", StringComparison.OrdinalIgnoreCase);
                        JToken token = answer.GetValue("Token", StringComparison.OrdinalIgnoreCase);
                        if (userId == null || token == null || userId.Value<int>() == 0)
                        {
                            return 0;
                        }
                        var session = new WebApiSession { UserId = userId.Value<int>(), Token = token.Value<string>() };
                        sessions[SessionKey(principal)] = session;
                        return session.UserId;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Warning, "WebApiAuthenticationService", "Web API login failed: " + e.Message)
                {
                    UserName = principal.Username,
                    VaultName = principal.Vault
                });
                return 0;
            }
        }

        private static string SessionKey(IVaultPrincipal principal)
        {
            return principal.Vault + "|" + principal.Username;
        }
    }
}
