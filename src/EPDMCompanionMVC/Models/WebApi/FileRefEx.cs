/*
 * A reference node that also lists parent references in SubParents, starting empty.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;
    using System.Web;

    public class FileRefEx : FileRef
    {
        public FileRefEx()
        {
            SubParents = new List<FileRef>();
        }

        public List<FileRef> SubParents { get; set; }
    }
}
