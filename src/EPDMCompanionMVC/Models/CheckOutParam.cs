/*
 * Plain request data for checking out one item: its name, path, type, vault name and a lock path.
 */
using EPDMCompanionMVC.Utilities;
namespace EPDMCompanionMVC.Models
{
    public class CheckOutParam : ServiceParam
    {
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public ItemType ItemType { get; set; }
        public string VaultName { get; set; }
        public string LockPath { get; set; }
    }
}
