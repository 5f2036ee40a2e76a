/*
 * Holds one logged-in PDM vault session for the web application. Login creates the vault COM
 * object and marks it as a web client. With licensing on, it also records the current request's IP
 * address. It then signs in by Windows SSO or by user name and password, and clears the ASP.NET
 * session on success. COM failures become exceptions that carry a localized message. The user,
 * group memberships and workflows are read lazily from the vault and cached per instance, while
 * the static Vaults list queries a new vault object on every read.
 */
using EPDMCompanionMVC.Models;

namespace EPDMCompanionMVC.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Web;
    using EPDM.Interop.epdm;
    using EPDM.Interop.EdmInternal;
    using EPDMCompanionMVC.Localization;

    public class PDM
    {
        private IEdmUser10 _user = null;
        private object[] _userGroupMemberships = null;
        private List<Workflow> _workflows = null;
      
        /// <summary>
        /// Private, so instances come only from Login, which wraps a newly created vault object.
        /// </summary>
        private PDM(IEdmVault5 vault)
        {
            this.Vault = vault as IEdmVault8;
        }

        public IEdmVault8 Vault { get; private set; }

        public IVaultPrincipal LoggedUsrInfo { get; private set; }

        /// <summary>
        /// Asks the user manager for the logged-in user on first read and caches it, so this is
        /// meaningful only after Login has succeeded.
        /// </summary>
        public IEdmUser10 User
        {
            get
            {
                if (_user == null)
                {
                    IEdmUserMgr7 mgr = this.Vault as IEdmUserMgr7;
                    _user = mgr.GetLoggedInUser() as IEdmUser10;
                }
                return _user;
            }
        }

        /// <summary>
        /// Fetched from the user once and cached for the life of this instance, so later changes to
        /// group membership are not seen.
        /// </summary>
        public object[] UserGroupMemberships
        {
            get
            {
                if (_userGroupMemberships == null)
                {
                    _userGroupMemberships = new object[0];
                    this.User.GetGroupMemberships(out _userGroupMemberships);
                }
                return _userGroupMemberships;
            }
        }

        /// <summary>
        /// Builds a new vault object on every read and lists the vault name of each local view, so
        /// no login is needed and nothing is cached.
        /// </summary>
        public static List<string> Vaults
        {
            get
            {
                EdmViewInfo[] vaults;
                (new EdmVault5Class() as IEdmVault8).GetVaultViews(out vaults, false);

                List<string> vaultList = new List<string>();
                foreach (EdmViewInfo info in vaults)
                {
                    vaultList.Add(info.mbsVaultName);
                }
                return vaultList;
            }
        }

        /// <summary>
        /// Walks the vault's workflows once and keeps only ID and name; GetNextWorkflow advances
        /// pos, which is what ends the loop once it becomes null.
        /// </summary>
        public List<Workflow> Workflows
        {
            get
            {
                if (_workflows == null)
                {
                    IEdmWorkflowMgr6 mgr = this.Vault as IEdmWorkflowMgr6;

                    IEdmPos5 pos = mgr.GetFirstWorkflowPosition();
                    _workflows = new List<Workflow>();
                    while (!pos.IsNull)
                    {
                        IEdmWorkflow6 wf = mgr.GetNextWorkflow(pos);
                        _workflows.Add(new Workflow()
                        {
                            Id = wf.ID,
                            Name = wf.Name
                        });
                    }
                }
                return _workflows;
            }
        }

        /// <summary>
        /// Defaults to a licensed login.
        /// </summary>
        public static PDM Login(IVaultPrincipal principal)
        {
            return Login(principal, true);
        }
        public static PDM Login(IVaultPrincipal principal, bool useLicense)
        {
            // A principal that is not a VaultPrincipalBase is always treated as a user name and
            // password login.
            bool is_windows_login = (principal as VaultPrincipalBase)?.IsWindowsLogin ?? false;
            PDM pdm = null;
            // Both messages are read before the try block; msg stays the generic failure text when
            // no vault error name can be read.
            string msg = LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.LoginFailed");
            string windowsLoginDisabledMsg = LocalizationManager.GetLocalizedString("Dialogs.Login.Headers.WindowsLoginDisabled");
            try
            {
                pdm = new PDM(new EdmVault5Class());
                IEdmVault17 v17 = pdm.Vault as IEdmVault17;

                pdm.LoggedUsrInfo = principal;
                // A principal License of 0 maps to 1 and any other value maps to 2; a Windows
                // login without licensing overrides this with 0 below.
                int license = principal.License == 0 ? 1 : 2;

                IEdmVaultInternal2 v = pdm.Vault as IEdmVaultInternal2;
                if (v != null)
                {
                    // EPDM could handle hosting of multiple clients (e.g. web login vs sw add-in) in the same process
                    // hosting each client in separate AppDomain so it's safer to set this here for each login
                    v.SetApplicationType(EdmApplicationType.Edmat_Web2);
                    
                    if(useLicense)
                    {
                        // The client IP is recorded only for licensed logins made within a web
                        // request, and the machine name is reset to empty.
                        if (HttpContext.Current?.Request != null)
                        {
                            string ip = HttpContext.Current.Request.UserHostAddress;

                            v.SetClientMachineIP(ip);
                            v.SetClientMachineName("");
                        }
                    }
                }

                if (is_windows_login)
                {
                    bool supports_win_login;
                    bool supports_win_autologin;
                    // The check that Windows login is enabled throws a plain Exception, so it
                    // skips the COMException handler and reaches the caller with its tagged
                    // message unchanged.
                    v.VaultSupportsWindowsAuth(principal.Vault, out supports_win_login, out supports_win_autologin);
                    if (!supports_win_login) throw new Exception(windowsLoginDisabledMsg + " (WIN_LOGIN_DISABLED)");

                    if (!useLicense)
                    {
                        license = 0;
                    }

                    v.LoginSSO(principal.Vault, principal.Username, "YOUR-SSO-APPLICATION-KEY", license);
                }
                else
                {
                    // Without IEdmVault17, or when no license is wanted, the basic Login is used
                    // and the license value is not passed.
                    if (v17 == null || !useLicense)
                        pdm.Vault.Login(principal.Username, principal.Password, principal.Vault);
                    else
                        v17.LoginEx(principal.Username, principal.Password, principal.Vault, license);
                }

                // Runs only after a successful login, because any failure above leaves the try
                // block first.
                if (v17 != null)
                {
                    v17.IgnoreSecondaryDatabaseConnection(true);
                }
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only COM errors are translated into a localized message. Any other exception
                // propagates as it is. When the vault object itself could not be created, the
                // generic login failure is reported.
                IEdmVault11 v11 = pdm?.Vault as IEdmVault11;
                if (v11 != null)
                {
                    IEdmVaultInternal v2 = pdm.Vault as IEdmVaultInternal;
                    msg = PDMUtility.GetPDMErrorMessage(v11.GetErrorName(ex.ErrorCode), v2.IntGetLocalizedErrorMessage((int)LocalizationManager.PDMLanguageCode, ex.ErrorCode));
                }
                throw new Exception(msg);
            }
            // The session is cleared only after a successful login, so a failed attempt leaves the
            // current session data in place.
            if (System.Web.HttpContext.Current != null)
            {
                System.Web.HttpContext.Current.Session.Clear();
            }
            return pdm;
        }

        /// <summary>
        /// Does nothing unless the vault exposes the internal interface. In that case it makes the
        /// IntLgf call, ignores the freed count and clears the session.
        /// </summary>
        public void Logout()
        {
            if (Vault != null)
            {
                IEdmVaultInternal v2 = this.Vault as EdmVaultInternal;
                if (v2 != null)
                {
                    int freed;
                    v2.IntLgf("YOUR-LICENSE-KEY", out freed);

                    if (HttpContext.Current != null)
                    {
                        System.Web.HttpContext.Current.Session.Clear();
                    }
                }
            }
        }
    }

    public class PDMException : Exception
    {
        public PDMException(string message) : base(message)
        { }

        public PDMException(string message, Exception innerException) : base(message, innerException)
        { }
    };
}
