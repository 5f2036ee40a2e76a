/*
 * Vault identity with version, order data and timestamp; Version starts at 0.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class VaultInfo
    {
        public VaultInfo()
        {
            Version = 0;
        }

        public int Version { get; set; }

        public Guid VaultId { get; set; }

        public string OrderData { get; set; }

        public string TimeStamp { get; set; }
    }
}
