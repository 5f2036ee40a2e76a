/*
 * Holds a username, vault name, issue time and license type as settable properties, with no logic
 * or checks.
 */
using EPDMCompanionMVC.Models;
using System;


namespace EPDMCompanionMVC.Controllers
{
    public class WinAuthData
    {
        public string Username { get; set; }
        public string VaultName { get; set; }
        public DateTime IssuedAt { get; set; }
        public LicenseType License { get; set; }
    }
}
