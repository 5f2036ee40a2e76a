/*
 * Issues a short-lived encrypted token that carries a Windows-authenticated user to the main
 * application. GetWinUser runs only for an authenticated request. It checks the vault name, strips
 * the domain from the Windows account name, chooses a license, serializes the result as JSON and
 * encrypts it with WinAuthTokenEncryption.Protect. The token travels in the WINAUTH_TOKEN cookie,
 * and the browser is sent to the main application's Session/WindowsCallback. On any failure the
 * browser goes to Session/Login with an error code instead. GetMainApplicationPath turns this
 * application's path into the main application's path used in these redirects.
 */
using System;
using System.Configuration;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using WinAuth.Security;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;

namespace WinAuth.Controllers
{
    public class WinAuthController : Controller
    {
        /// <summary>
        /// Allows 1 to 50 characters made of letters, combining marks, digits, space separators,
        /// underscore, hyphen and ampersand, and the lookahead enforces the length. Eng Vault-2
        /// passes, while Eng/Vault or an empty string fails.
        /// </summary>
        private static readonly Regex AllowedVaultRx = new Regex(
            @"^(?=.{1,50}\z)[\p{L}\p{M}\p{N}\p{Zs}_\-&]+$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private const string WINAUTH_COOKIE_NAME = "WINAUTH_TOKEN";
        /// <summary>
        /// Read once when the type initializes. A missing or non-numeric WinAuthTokenTimeout
        /// setting gives one minute.
        /// </summary>
        private static readonly int WINAUTH_TIMEOUT_MINUTES =
            int.TryParse(ConfigurationManager.AppSettings["WinAuthTokenTimeout"], out int t) ? t : 1;

        [Authorize]
        public ActionResult GetWinUser(string vaultName, string license)
        {
            var currentRequest = Request.Url.GetLeftPart(UriPartial.Authority);
            var mainAppPath = GetMainApplicationPath();

            // Decode any escaped characters
            try
            {
                // Trimming happens after unescaping, so %20Vault%20 becomes Vault. Any exception
                // leaves the name empty, so the check below rejects it.
                vaultName = Uri.UnescapeDataString(vaultName ?? string.Empty).Trim().Trim('\u3000');
            }
            catch
            {
                vaultName = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(vaultName) || !AllowedVaultRx.IsMatch(vaultName))
            {
                return Redirect(currentRequest + mainAppPath + "/Session/Login?error=INVALID_VAULT");
            }

            try
            {
                // User is already authenticated by IIS Windows Authentication
                var identityName = User.Identity.Name;
                // A null identity name makes ExtractUsername throw, and the catch below then
                // redirects with WINAUTH_FAILED.
                var username = ExtractUsername(identityName);

                LicenseType licType;

                // Viewer in any letter case selects the viewer license, any other non-empty value
                // selects Web, and a missing value uses Settings.DefaultLicenseType.
                if (!string.IsNullOrEmpty(license))
                {
                    if (license.Equals("Viewer", StringComparison.InvariantCultureIgnoreCase))
                    {
                        licType = LicenseType.Viewer;
                    }
                    else
                    {
                        licType = LicenseType.Web;
                    }
                }
                else
                {
                    licType = Settings.DefaultLicenseType;
                }

                var authData = new WinAuthData
                {
                    Username = username,
                    VaultName = vaultName,
                    IssuedAt = DateTime.UtcNow,
                    License = licType
                };

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var json = serializer.Serialize(authData);

                // Encrypt the JSON using WinAuth encryption keys
                var encryptedData = WinAuthTokenEncryption.Protect(json);

                // Set encrypted cookie (short-lived, just for transfer)
                var cookie = new HttpCookie(WINAUTH_COOKIE_NAME, encryptedData)
                {
                    HttpOnly = true,
                    Secure = Request.IsSecureConnection,
                    // SameSite=Lax is the browsers' default: Mono's HttpCookie has no SameSite member
                    Expires = DateTime.Now.AddMinutes(WINAUTH_TIMEOUT_MINUTES),
                    Path = "/"
                };
                // Path / sends the cookie to every application on this host, including the main
                // application that the redirect below targets.
                Response.Cookies.Add(cookie);

                // Redirect to main app callback
                return Redirect($"{currentRequest}{mainAppPath}/Session/WindowsCallback?vault={Uri.EscapeDataString(vaultName)}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine($"WinAuth Error: {ex.Message}");
                // The vault name is escaped so that characters such as & or spaces cannot break
                // the query string.
                return Redirect(currentRequest + mainAppPath + "/Session/Login?vault=" + Uri.EscapeDataString(vaultName) + "&error=WINAUTH_FAILED");
            }
        }

        private string ExtractUsername(string domainUser)
        {
            if (domainUser.Contains("\\"))
            {
                return domainUser.Substring(domainUser.IndexOf("\\") + 1);
            }
            else if (domainUser.Contains("@"))
            {
                return domainUser.Substring(0, domainUser.IndexOf("@"));
            }
            return domainUser;
        }

        /// <summary>
        /// Gets the application path where the main EPDM app is hosted.
        /// WinAuth special case: when ApplicationPath ends with /WinAuth,
        /// mainAppPath is BasePath (the hosting parent directory).
        /// </summary>
        private string GetMainApplicationPath()
        {
            var fullPath = Request.ApplicationPath ?? "";
            // With an application path of /PDM/WinAuth the result is /PDM. A path not ending in
            // /WinAuth, such as /PDM, is returned unchanged.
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

    /// <summary>
    /// The token's JSON payload. IssuedAt is stamped in UTC when GetWinUser creates the token.
    /// </summary>
    public class WinAuthData
    {
        public string Username { get; set; }
        public string VaultName { get; set; }
        public DateTime IssuedAt { get; set; }
        public LicenseType License { get; set; }
    }
}
