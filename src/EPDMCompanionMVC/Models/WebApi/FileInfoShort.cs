/*
 * A file's id, version and folder id in compact form.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FileInfoShort
    {
        public int FileId { get; set; }

        public int Version { get; set; }

        public int FolderId { get; set; }
    }
}
