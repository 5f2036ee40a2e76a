/*
 * Carries the login form's vault, license and credentials. Username and Password are required for
 * model validation, and Password is marked so views render it as a password field.
 */
using System.ComponentModel.DataAnnotations;

namespace EPDMCompanionMVC.Models
{
    public class LoginForm : IVaultPrincipal
    {
        public string Vault { get; set; }
        public LicenseType License { get; set; }

        [Required]
        public string Username { get; set; }

        [Required]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public bool RememberMe { get; set; }

        public bool IsValid(string _username, string _pwd)
        {
            return true;
        }

        public bool AllowLicenseChange { get; set; }
    }
}
