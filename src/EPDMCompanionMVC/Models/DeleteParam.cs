/*
 * Plain request data naming one item to delete by its name, path and type.
 */
using EPDMCompanionMVC.Utilities;
namespace EPDMCompanionMVC.Models
{
    public class DeleteParam : ServiceParam
    {
        public string ItemName { get; set; }
        public string ItemPath { get; set; }
        public ItemType ItemType { get; set; }
    }
}
