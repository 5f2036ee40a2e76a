/*
 * Request data for downloading one item: its name, path, a Ver string, item type and a download
 * location; the one-argument constructor sets only the path.
 */
using EPDMCompanionMVC.Utilities;
namespace EPDMCompanionMVC.Models
{
    public class DownloadParam : ServiceParam
    {
        public DownloadParam()
        {
        }

        public DownloadParam(string path)
        {
            this.ItemPath = path;
        }

        public string ItemName { get; set; }

        public string ItemPath { get; set; }

        public string Ver { get; set; }

        public ItemType ItemType { get; set; }

        public string DownloadLocation { get; set; }
    }
}
