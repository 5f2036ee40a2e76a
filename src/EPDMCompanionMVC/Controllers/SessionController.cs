/*
 * Handles sign-in and sign-out for a PDM vault web session, through either a posted login form or
 * a Windows sign-in flow. Form posts go through ProcessLoginForm, which either reuses the PDM
 * object held in session state or calls PDM.Login, then stores it under "pdm" and issues an
 * encrypted one-hour forms ticket. The Windows flow runs from Home (an automatic redirect when
 * eligible) to WinAuthLanding, then to WindowsCallback, which reads the encrypted WINAUTH_TOKEN
 * cookie, checks its age and vault, logs in and renders the WinAuthBoot view. Windows sign-in
 * failures redirect to the GET Login action with an error code, which Login turns into a localized
 * message. The session "pdm" entry, the forms cookie and the two WinAuth cookies are the state
 * these actions share.
 */
using EPDMCompanionMVC.Helpers;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.Security;
using static EPDMCompanionMVC.Utilities.Logger;
using static EPDMCompanionMVC.Utilities.PDM;
using EPDM.Interop.epdm;
namespace EPDMCompanionMVC.Controllers
{
	public class SessionController : BaseController
	{
		/// <summary>
		/// Name of the cookie that remembers the last login form fields, without the password. It
		/// is assigned in the static constructor.
		/// </summary>
		private static readonly string RememberMeCookieName;
		private const string WINAUTH_COOKIE_NAME = "WINAUTH_TOKEN";
		private const string WINAUTH_CHALLENGE_COOKIE = "WinAuthChallengeSent";
		/// <summary>
		/// Maximum age in minutes of a Windows sign-in token. It comes from the WinAuthTokenTimeout
		/// app setting and is 1 when that setting is missing or not an integer.
		/// </summary>
		private static readonly int WINAUTH_TIMEOUT_MINUTES;
		/// <summary>
		/// Clears the WinAuth cookies before rendering, so a leftover token or challenge marker
		/// from an earlier attempt is not present on the next one.
		/// </summary>
		[HttpGet]
		public ActionResult Login(string vault, string error = null)
		{
			this.SetVaultSelectionToViewBag(vault);
			this.ClearWinAuthCookies();
			if (!string.IsNullOrEmpty(error))
			{
				string message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.LoginFailed");
				// Codes are matched case-insensitively. Each localized lookup falls back to
				// English text if it returns null, and any unknown code gets the generic
				// LoginFailed header.
				switch (error.ToUpperInvariant())
				{
					case "WINAUTH_ERROR":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.WinAuthError") ?? "An error occurred during Windows authentication. Please try standard login.";
						break;
					case "WINAUTH_CANCELLED":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.WinAuthCancelled") ?? "Windows authentication was cancelled. Please use standard login.";
						break;
					case "WINAUTH_UNAVAILABLE":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.WinAuthUnavailable") ?? "Windows authentication is unavailable.";
						break;
					case "WIN_LOGIN_DISABLED":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.WindowsLoginDisabled") ?? "Windows Login is disabled.";
						break;
					case "EXPIRED":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.Expired") ?? "Windows Login: token expired. Please try again later.";
						break;
					case "TIMEDOUT":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.Timedout") ?? "Windows authentication timed out. Please try again.";
						break;
					case "WINAUTH_FAILED":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.WinAuthFailed") ?? "Windows authentication failed. Please use standard login.";
						break;
					case "INVALID_TOKEN":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.InvalidToken") ?? "Invalid or expired authentication token. Please try again.";
						break;
					case "NO_TOKEN":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.NoToken") ?? "Windows Login: missing token. Please wait and try again.";
						break;
					case "INVALID_VAULT":
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Errors.InvalidVault") ?? "The selected vault is not available or invalid.";
						break;
					default:
						message = EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.LoginFailed");
						break;
				}
				// The error is stored under the "Login" key, the same key the POST Login action
				// reads when reporting failures.
				base.ModelState.AddModelError("Login", message);
			}
			return base.View("Home", SessionController.InitLoginForm(vault, this));
		}
		/// <summary>
		/// Builds the form's starting values. If the remember-me cookie holds Vault "Eng", a
		/// request for "eng" keeps the cookie's fields because the compare ignores case, while a
		/// request for "Sales" discards them and starts a form with Vault "Sales". With no
		/// requested vault and no cookie vault, Settings.VaultName is used.
		/// </summary>
		internal static LoginForm InitLoginForm(string vault, Controller me)
		{
			LoginForm loginForm = new LoginForm();
			if (Settings.RememberMeVisible)
			{
				HttpCookie httpCookie = me.Request.Cookies.Get(SessionController.RememberMeCookieName);
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
				// A cookie that fails to deserialize is ignored, and the empty form is kept.
				try
				{
					if (httpCookie != null)
					{
						loginForm = javaScriptSerializer.Deserialize<LoginForm>(httpCookie.Value);
					}
				}
				catch (Exception)
				{
				}
			}
			if (!string.IsNullOrEmpty(vault) && string.Compare(vault, loginForm.Vault, true) != 0)
			{
				loginForm = new LoginForm();
			}
			if (string.IsNullOrEmpty(loginForm.Vault))
			{
				if (string.IsNullOrEmpty(vault))
				{
					loginForm.Vault = Settings.VaultName;
				}
				else
				{
					loginForm.Vault = vault;
				}
			}
			// License and AllowLicenseChange always come from settings, overwriting any value read
			// from the cookie.
			loginForm.License = Settings.DefaultLicenseType;
			loginForm.AllowLicenseChange = Settings.AllowLicenseChange;
			return loginForm;
		}
		/// <summary>
		/// Answers with JSON rather than a view. On failure it returns the first "Login" model
		/// error, or an empty object; on success it returns user and folder rights.
		/// </summary>
		[HttpPost]
		public ActionResult Login(LoginForm login, string returnUrl)
		{
			this.SetVaultSelectionToViewBag(login.Vault);
			if (!SessionController.ProcessLoginForm(login, this))
			{
				this.SetVaultSelectionToViewBag(null);
				if (base.ModelState["Login"] != null)
				{
					// ProcessLoginForm adds a "Login" error only when an exception is caught. When
					// PDM.Login returns null, the error goes under the empty key, so this action
					// returns the empty object.
					return CustomJsonResult.Json(base.ModelState["Login"].Errors[0]);
				}
				return CustomJsonResult.Json(new object());
			}
			else
			{
				base.ViewBag.Vault = login.Vault;
				base.ViewBag.PDM = pdm;
				dynamic userRights = FileListModelHelper.GenerateUserRightsJS(User, base.ViewBag.PDM);
				dynamic folderRights = FileListModelHelper.GenerateModelRightsJS(base.ViewBag.PDM, base.ViewBag.Path);
				// The JSON is assembled by concatenation, so each helper's output is inserted as
				// raw JSON text.
				return new JsonStringResult("{\"user\":" + userRights + ", \"folder\":" + folderRights + "}");
			}
		}
		/// <summary>
		/// Returns true after the controller's PDM is set, or false after a model error is added.
		/// </summary>
		internal static bool ProcessLoginForm(LoginForm login, BaseController me)
		{
			PDM pdm = null;
			HttpCookie httpCookie = me.HttpContext.Request.Cookies[FormsAuthentication.FormsCookieName];
			try
			{
				// The existing forms ticket is reused only when it decrypts and names the same
				// vault as the form, and the session still holds a vault with the form's user
				// logged in. Otherwise the code falls through to a fresh PDM.Login.
				if (httpCookie != null && string.CompareOrdinal(httpCookie.Name, FormsAuthentication.FormsCookieName) == 0 && !string.IsNullOrEmpty(httpCookie.Value))
				{
					FormsAuthenticationTicket formsAuthenticationTicket = FormsAuthentication.Decrypt(httpCookie.Value);
					if (formsAuthenticationTicket != null && string.CompareOrdinal(formsAuthenticationTicket.Name, login.Vault) == 0)
					{
						pdm = (me.HttpContext.Session["pdm"] as PDM);
						if (((pdm != null) ? pdm.Vault : null) != null)
						{
							IEdmUserMgr5 userMgr = pdm.Vault as IEdmUserMgr5;
							IEdmUser5 loggedInUser = (userMgr != null) ? userMgr.GetLoggedInUser() : null;
							// The user name is compared case-insensitively. On this reuse path no
							// new cookies are written.
							if (loggedInUser != null && string.Compare(loggedInUser.Name, login.Username, true) == 0)
							{
								me.SetPDM(pdm);
								return true;
							}
						}
					}
				}
				// Any exception from PDM.Login is caught below, and its message becomes the
				// "Login" error shown to the user.
				pdm = PDM.Login(login);
			}
			catch (Exception ex)
			{
				me.ModelState.AddModelError("Login", ex.Message);
				return false;
			}
			if (pdm != null)
			{
				me.Session["pdm"] = pdm;
				VaultPrincipalBase vaultPrincipalBase = new VaultPrincipalBase(login);
				// The remember-me cookie keeps every form field except the password and expires
				// after Settings.RememberMeDays days.
				if (Settings.RememberMeVisible && login.RememberMe)
				{
					JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
					HttpCookie cookie = new HttpCookie(SessionController.RememberMeCookieName, javaScriptSerializer.Serialize(new LoginForm
					{
						License = login.License,
						Password = null,
						RememberMe = login.RememberMe,
						Username = login.Username,
						Vault = login.Vault
					}))
					{
						Expires = DateTime.Now.AddDays(Settings.RememberMeDays),
						HttpOnly = true,
						Secure = me.Request.IsSecureConnection
					};
					me.Response.Cookies.Add(cookie);
				}
				// A fresh login always issues a new forms ticket, replacing any stale cookie the
				// request carried (expired, or for another vault or user).
				string userData = new JavaScriptSerializer().Serialize(vaultPrincipalBase);
				// The ticket's name is the vault, which is what the reuse check above compares
				// against. It expires after one hour and is not persistent.
				FormsAuthenticationTicket ticket = new FormsAuthenticationTicket(1, vaultPrincipalBase.Vault, DateTime.Now, DateTime.Now.AddHours(1.0), false, userData);
				HttpCookie authCookie = new HttpCookie(FormsAuthentication.FormsCookieName, FormsAuthentication.Encrypt(ticket))
				{
					HttpOnly = true,
					Secure = me.Request.IsSecureConnection
				};
				me.Response.Cookies.Add(authCookie);
				// Sets the user for the rest of this request, because the new cookie is only read
				// on later requests.
				me.HttpContext.User = new VaultPrincipal(ticket.Name, vaultPrincipalBase);
				me.SetPDM(pdm);
				return true;
			}
			me.ModelState.AddModelError("", EPDMCompanionMVC.Localization.LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.LoginFailed"));
			return false;
		}
		/// <summary>
		/// Signs out forms authentication, clears the session and the WinAuth cookies, then tries
		/// to end the vault login through the internal vault interface. Any failure there is
		/// swallowed, and the action always redirects to Login.
		/// </summary>
		[HttpGet]
		public ActionResult Logout()
		{
			FormsAuthentication.SignOut();
			this.Session.Clear();
			this.ClearWinAuthCookies();
			int num = 0;
			if (pdm != null && pdm.Vault != null)
			{
				try
				{
					EPDM.Interop.EdmInternal.IEdmVaultInternal edmVaultInternal = (object)pdm.Vault as EPDM.Interop.EdmInternal.EdmVaultInternal;
					if (edmVaultInternal != null)
					{
						// The value returned in num is not used.
						edmVaultInternal.IntLgf("24874D16-5862-4AFB-951F-DDF9341A2BD6", out num);
					}
				}
				catch
				{
				}
			}
			return base.RedirectToAction("Login");
		}
		public ActionResult Home(string vault, string path, string error = null)
		{
			this.SetVaultSelectionToViewBag(vault);
			PDM sessionPdm = this.Session["pdm"] as PDM;
			// Only vaults that PDM reports and that settings mark as visible are offered.
			string[] visibleVaults = (from v in PDM.Vaults.Intersect(Settings.GetVisibleVaults())
							  select v).ToArray<string>();
			// Automatic Windows sign-in is attempted only when it is enabled and
			// ShouldAttemptAutoWinAuth approves. That check requires exactly one visible vault, so
			// visibleVaults[0] is always defined here.
			if (Settings.WindowsLoginEnabled && this.ShouldAttemptAutoWinAuth(sessionPdm, error, visibleVaults))
			{
				try
				{
					// Viewer maps to "Viewer"; every other default license type maps to "Web".
					string licenseName = Settings.DefaultLicenseType == LicenseType.Viewer ? "Viewer" : "Web";
					return base.Redirect(base.Url.Action("WinAuthLanding", "Session", new
					{
						vaultName = visibleVaults[0],
						license = licenseName
					}));
				}
				catch (Exception ex)
				{
					// If building the redirect fails, the form is rendered for the single visible
					// vault with an error code.
					this.LogWinAuthFailure("WINAUTH_FAILED", visibleVaults[0], ex);
					base.ModelState.AddModelError("Login", "WINAUTH_FAILED");
					return base.View("Home", SessionController.InitLoginForm(visibleVaults[0], this));
				}
			}
			base.ViewBag.Vault = vault;
			return base.View("Home", SessionController.InitLoginForm(vault, this));
		}
		[HttpGet]
		public ActionResult WinAuthLanding(string vaultName, string license = null)
		{
			base.ViewBag.Vault = vaultName;
			base.ViewBag.License = (license ?? ((Settings.DefaultLicenseType == LicenseType.Viewer) ? "Viewer" : "Web"));
			return base.View("WinAuthLanding");
		}
		[HttpGet]
		public ActionResult WinAuthBoot()
		{
			if (!base.Request.IsAuthenticated || base.Session["pdm"] == null)
			{
				return base.RedirectToAction("Home");
			}
			return base.View("WinAuthBoot");
		}
		[HttpGet]
		public ActionResult WindowsCallback()
		{
			string requestedVault = base.Request.QueryString["vault"] ?? Settings.VaultName;
			try
			{
				if (!Settings.WindowsLoginEnabled)
				{
					return base.RedirectToAction("Login", new
					{
						vault = requestedVault,
						error = "WIN_LOGIN_DISABLED"
					});
				}
				HttpCookie httpCookie = base.Request.Cookies[SessionController.WINAUTH_COOKIE_NAME];
				if (httpCookie == null || string.IsNullOrEmpty(httpCookie.Value))
				{
					string errorCode = "NO_TOKEN";
					this.LogWinAuthFailure(errorCode, requestedVault, null);
					return base.RedirectToAction("Login", new
					{
						vault = requestedVault,
						error = errorCode
					});
				}
				WinAuthData winAuthData;
				try
				{
					string stateToken = WinAuth.Security.WinAuthTokenEncryption.Unprotect(httpCookie.Value);
					JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer();
					winAuthData = javaScriptSerializer.Deserialize<WinAuthData>(stateToken);
				}
				catch (Exception ex)
				{
					string errorCode = "INVALID_TOKEN";
					this.LogWinAuthFailure(errorCode, requestedVault, ex);
					// This redirect carries no vault, since the token's vault could not be read.
					return base.RedirectToAction("Login", new
					{
						error = errorCode
					});
				}
				// IssuedAt is compared with UtcNow. With a one-minute timeout, a token issued 90
				// seconds ago gives 1.5 > 1, which is EXPIRED.
				if ((DateTime.UtcNow - winAuthData.IssuedAt).TotalMinutes > SessionController.WINAUTH_TIMEOUT_MINUTES)
				{
					string errorCode = "EXPIRED";
					this.LogWinAuthFailure(errorCode, winAuthData.VaultName, null);
					return base.RedirectToAction("Login", new
					{
						vault = winAuthData.VaultName,
						error = errorCode
					});
				}
				string tokenVault = winAuthData.VaultName;
				// The token's vault must match a visible vault, ignoring case.
				if (!Array.Exists<string>(PDM.Vaults.Intersect(Settings.GetVisibleVaults()).ToArray<string>(), (string v) => string.Equals(v, tokenVault, StringComparison.OrdinalIgnoreCase)))
				{
					string errorCode = "INVALID_VAULT";
					this.LogWinAuthFailure(errorCode, winAuthData.VaultName, null);
					return base.RedirectToAction("Login", new
					{
						vault = winAuthData.VaultName,
						error = errorCode
					});
				}
				// A Windows login carries an empty password, with IsWindowsLogin set.
				VaultPrincipalBase vaultPrincipalBase = new VaultPrincipalBase
				{
					Vault = winAuthData.VaultName,
					Username = winAuthData.Username,
					Password = "",
					License = winAuthData.License,
					IsWindowsLogin = true
				};
				// The previous PDM is removed first. If PDM.Login then throws, the catch redirects
				// and the session holds no "pdm".
				base.Session.Remove("pdm");
				PDM pdm = PDM.Login(vaultPrincipalBase, true);
				this.SetupAuthenticatedSession(pdm, vaultPrincipalBase);
				// The token cookie is expired once it has been used, so the same token is not
				// processed again.
				HttpCookie expiredTokenCookie = new HttpCookie(SessionController.WINAUTH_COOKIE_NAME)
				{
					Expires = DateTime.Now.AddDays(-1.0),
					HttpOnly = true,
					Secure = base.Request.IsSecureConnection,
					Path = "/"
				};
				base.Response.Cookies.Add(expiredTokenCookie);
				MvcHtmlString userRights = FileListModelHelper.GenerateUserRightsJS(User, pdm);
				// Falls back to the root folder when ViewBag.Path is empty.
				string folderPath = ViewBag.Path as string;
				if (string.IsNullOrEmpty(folderPath))
				{
					folderPath = "/";
				}
				MvcHtmlString folderRights = FileListModelHelper.GenerateModelRightsJS(pdm, folderPath);
				// The rights JSON is stored in session under these keys, and the response is the
				// WinAuthBoot view.
				base.Session["WinAuth_UserJson"] = userRights.ToHtmlString();
				base.Session["WinAuth_FolderJson"] = folderRights.ToHtmlString();
				return base.View("WinAuthBoot");
			}
			catch (Exception ex)
			{
				string errorCode = "WINAUTH_FAILED";
				this.LogWinAuthFailure(errorCode, requestedVault, ex);
				return base.RedirectToAction("Login", new
				{
					vault = requestedVault,
					error = errorCode
				});
			}
		}
		[HttpGet]
		public ActionResult CheckWindowsSupport(string vault)
		{
			if (string.IsNullOrEmpty(base.HttpContext.Request.Browser.Platform) || !base.HttpContext.Request.Browser.Platform.StartsWith("Win", StringComparison.InvariantCultureIgnoreCase) || base.HttpContext.Request.Browser.IsMobileDevice)
			{
				return base.Json(new
				{
					supported = false,
					reason = "not_windows_desktop"
				}, JsonRequestBehavior.AllowGet);
			}
			if (!Settings.WindowsLoginEnabled)
			{
				return base.Json(new
				{
					supported = false,
					reason = "disabled_globally"
				}, JsonRequestBehavior.AllowGet);
			}
			List<string> windowsLoginVaults = Settings.GetWindowsLoginVaults();
			if (!windowsLoginVaults.Contains("*") && !windowsLoginVaults.Contains(vault, StringComparer.OrdinalIgnoreCase))
			{
				return base.Json(new
				{
					supported = false,
					reason = "vault_not_configured"
				}, JsonRequestBehavior.AllowGet);
			}
			try
			{
				EPDM.Interop.EdmInternal.IEdmVaultInternal2 edmVaultInternal = new EdmVault5Class() as IEdmVault8 as EPDM.Interop.EdmInternal.IEdmVaultInternal2;
				// If the cast yields null, the vault check is skipped and the answer is supported.
				if (edmVaultInternal != null)
				{
					bool supportsWinLogin;
					bool supportsWinAutoLogin;
					edmVaultInternal.VaultSupportsWindowsAuth(vault, out supportsWinLogin, out supportsWinAutoLogin);
					if (!supportsWinLogin)
					{
						// archiveServerConfigured always carries supportsWinLogin, which is false
						// at this point.
						return base.Json(new
						{
							supported = false,
							reason = "vault_archive_disabled",
							archiveServerConfigured = supportsWinLogin,
							windowsAuthEnabled = supportsWinAutoLogin
						}, JsonRequestBehavior.AllowGet);
					}
				}
				return base.Json(new
				{
					supported = true
				}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception ex)
			{
				Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Warning, "SessionController.CheckWindowsSupport", "Failed to check vault Windows support via COM API")
				{
					Exception = ex,
					VaultName = vault
				});
				return base.Json(new
				{
					supported = false,
					reason = "check_failed"
				}, JsonRequestBehavior.AllowGet);
			}
		}
		/// <summary>
		/// Writes the same kind of one-hour forms ticket as ProcessLoginForm and sets the request
		/// user. The principal's name falls back to the vault when the user name is null.
		/// </summary>
		private void SetupAuthenticatedSession(PDM pdmSession, VaultPrincipalBase principal)
		{
			base.Session["pdm"] = pdmSession;
			this.SetPDM(pdmSession);
			base.ViewBag.PDM = pdmSession;
			string userData = new JavaScriptSerializer().Serialize(principal);
			string value = FormsAuthentication.Encrypt(new FormsAuthenticationTicket(1, principal.Vault, DateTime.Now, DateTime.Now.AddHours(1.0), false, userData));
			HttpCookie httpCookie = new HttpCookie(FormsAuthentication.FormsCookieName, value)
			{
				HttpOnly = true,
				Secure = base.Request.IsSecureConnection
			};
			base.Response.Cookies.Add(httpCookie);
			base.HttpContext.User = new VaultPrincipal(principal.Username ?? principal.Vault, principal);
		}
		/// <summary>
		/// Any error code or existing session PDM rules out an attempt, so a failed attempt that
		/// comes back with an error does not redirect again. Unlike CheckWindowsSupport, both
		/// Windows login and auto-login support are required. A null cast passes, and any exception
		/// fails.
		/// </summary>
		private bool ShouldAttemptAutoWinAuth(PDM sessionPdm, string error, string[] visibleVaults)
		{
			if (error != null || sessionPdm != null)
			{
				return false;
			}
			if (visibleVaults.Length != 1)
			{
				return false;
			}
			if (string.IsNullOrEmpty(base.HttpContext.Request.Browser.Platform) || !base.HttpContext.Request.Browser.Platform.StartsWith("Win", StringComparison.InvariantCultureIgnoreCase) || base.HttpContext.Request.Browser.IsMobileDevice)
			{
				return false;
			}
			string vaultName = visibleVaults[0];
			if (!Settings.IsWindowsLoginEnabledForVault(vaultName))
			{
				return false;
			}
			try
			{
				EPDM.Interop.EdmInternal.IEdmVaultInternal2 edmVaultInternal = new EdmVault5Class() as IEdmVault8 as EPDM.Interop.EdmInternal.IEdmVaultInternal2;
				if (edmVaultInternal != null)
				{
					bool supportsWinLogin;
					bool supportsWinAutoLogin;
					edmVaultInternal.VaultSupportsWindowsAuth(vaultName, out supportsWinLogin, out supportsWinAutoLogin);
					if (!supportsWinLogin || !supportsWinAutoLogin)
					{
						return false;
					}
				}
			}
			catch
			{
				return false;
			}
			return true;
		}
		/// <summary>
		/// Logs at Information level when no exception is given, and at Error level otherwise.
		/// </summary>
		private void LogWinAuthFailure(string errorCode, string vaultName, Exception ex = null)
		{
			Logger.MessageSeverity severity;
			if (ex == null)
			{
				severity = Logger.MessageSeverity.Information;
			}
			else
			{
				severity = Logger.MessageSeverity.Error;
			}
			Logger.WriteLog(new Logger.LogMessage(severity, "WinAuth", "Login failed: " + errorCode)
			{
				VaultName = vaultName,
				Exception = ex
			});
		}
		/// <summary>
		/// Expires the challenge cookie at the application path plus "/WinAuth", and the token
		/// cookie at "/". A browser only replaces a cookie whose name and path both match. For
		/// example, ApplicationPath "/" gives "/WinAuth", and "/app" gives "/app/WinAuth".
		/// </summary>
		private void ClearWinAuthCookies()
		{
			try
			{
				string appPath = (base.Request.ApplicationPath == "/") ? "" : base.Request.ApplicationPath;
				string path = appPath + "/WinAuth";
				HttpCookie challengeCookie = new HttpCookie(SessionController.WINAUTH_CHALLENGE_COOKIE)
				{
					Path = path,
					Expires = DateTime.Now.AddDays(-1.0),
					HttpOnly = true,
					Secure = base.Request.IsSecureConnection
				};
				base.Response.Cookies.Add(challengeCookie);
				HttpCookie tokenCookie = new HttpCookie(SessionController.WINAUTH_COOKIE_NAME)
				{
					Path = "/",
					Expires = DateTime.Now.AddDays(-1.0),
					HttpOnly = true,
					Secure = base.Request.IsSecureConnection
				};
				base.Response.Cookies.Add(tokenCookie);
			}
			catch (Exception ex)
			{
				// Failures here are only traced, so callers continue to their response.
				System.Diagnostics.Trace.WriteLine("[Logout] Failed to clear WinAuth cookies: " + ex.Message);
			}
		}
		static SessionController()
		{
			SessionController.RememberMeCookieName = "rememberme";
			int timeout;
			SessionController.WINAUTH_TIMEOUT_MINUTES = ((int.TryParse(System.Configuration.ConfigurationManager.AppSettings["WinAuthTokenTimeout"], out timeout) ? timeout : 1));
		}
	}
}
