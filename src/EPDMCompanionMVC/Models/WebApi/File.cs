/*
 * A file's id and name, holding -1 and an empty name until set.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class File
    {
        public File()
        {
            FileId = -1;
            FileName = string.Empty;
        }

        public int FileId { get; set; }

        public string FileName { get; set; }
    }
}
