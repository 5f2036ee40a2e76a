/*
 * Declares two zero-based license kinds and a principal's vault, user name, password and license,
 * each readable and writable.
 */
using System;
using System.Security.Principal;
using System.Runtime.CompilerServices;
using System.Security.Permissions;

namespace EPDMCompanionMVC.Models
{
  public enum LicenseType
  {
    Web, 
    Viewer
  }
  public interface IVaultPrincipal  
  {
    String Vault { get; set; }

    String Username { get; set; }

    String Password { get; set; }

		LicenseType License { get; set; }
  }
}
