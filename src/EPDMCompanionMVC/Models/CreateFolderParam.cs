/*
 * Request data for creating a folder; the setters normalise their input, so every property reads
 * back as a string and never as null.
 */
using EPDMCompanionMVC.Controllers;

namespace EPDMCompanionMVC.Models
{
    public class CreateFolderParam : ServiceParam
    {
        private string parentPath = string.Empty;

        private string path = string.Empty;

        private string name = string.Empty;

        private string encodedName = string.Empty;

        public string ParentPath
        {
            get => this.parentPath;
            // Null becomes empty; any other value goes through BaseController.CleanPath before it
            // is stored.
            set => this.parentPath = value == null ? string.Empty : BaseController.CleanPath(value);
        }

        public string NewFolder
        {
            get => this.name;
            set => this.name = value == null ? string.Empty : value.Trim();
        }

        public string Path
        {
            get => this.path;
            set => this.path = value == null ? string.Empty : value;
        }
    }
}
