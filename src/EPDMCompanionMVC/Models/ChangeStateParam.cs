/*
 * Plain request data for a state change on one item: its name, path, type, vault and file ID, the
 * new state ID, a comment and a password.
 */
using EPDMCompanionMVC.Utilities;
namespace EPDMCompanionMVC.Models
{
    public class ChangeStateParam : ServiceParam
    {
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public ItemType ItemType { get; set; }
        public int NewStateID { get; set; }
        public string Comment { get; set; }
        public string Password { get; set; }
        public int VaultFileID { get; set; }
        public string VaultName { get; set; }
    }
}
