/*
 * Names one file to check out by its file id and folder id.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class CheckOutItem
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
    }
}
