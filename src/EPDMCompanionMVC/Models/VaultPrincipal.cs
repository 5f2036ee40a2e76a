/*
 * Holds a signed-in user's vault, credentials, license and Windows-login flag, and wraps them as
 * an IPrincipal. The copy constructor takes the four interface values from any IVaultPrincipal but
 * takes IsWindowsLogin only from a VaultPrincipalBase, leaving it false otherwise. VaultPrincipal
 * adds a GenericIdentity built from the given username and reports membership in no role.
 */
using System.Security.Principal;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Models
{
    public class VaultPrincipalBase : IVaultPrincipal
    {
        public VaultPrincipalBase() { }

        public VaultPrincipalBase(IVaultPrincipal copy)
        {
            Vault = copy.Vault;
            Username = copy.Username;
            Password = copy.Password;
            License = copy.License;
                
            if (copy is VaultPrincipalBase)
            {
                IsWindowsLogin = (copy as VaultPrincipalBase).IsWindowsLogin;
            }

        }

        public string Vault { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public LicenseType License { get; set; }
        public bool IsWindowsLogin { get; set; }
    }

    public class VaultPrincipal : VaultPrincipalBase, IPrincipal
    {
        public VaultPrincipal(string username, VaultPrincipalBase data) : base(data)
        {
            this.Identity = new GenericIdentity(username);
        }

        public IIdentity Identity { get; private set; }
        
        public bool IsInRole(string role)
        {
            return false;
        }
    }
}
