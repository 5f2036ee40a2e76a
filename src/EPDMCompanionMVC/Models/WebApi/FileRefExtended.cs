/*
 * Adds upload, check-in and added flags, all initially false, to both the plain and the generic
 * reference node.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Web;

    public class FileRefExtended : FileRef
    {
        public FileRefExtended()
        {
            IsUploaded = false;
            IsCheckedIn = false;
            IsAdded = false;
        }

        public bool IsUploaded { get; set; }

        public bool IsCheckedIn { get; set; }

        public bool IsAdded { get; set; }
    }

    /// <summary>
    /// The generic form inherits FileRef&lt;T&gt;'s own enum and lacks IsCyclic, so it cannot be
    /// used in place of the non-generic FileRefExtended.
    /// </summary>
    public class FileRefExtended<T> : FileRef<T> where T : new()
    {
        public FileRefExtended()
        {
            IsUploaded = false;
            IsCheckedIn = false;
            IsAdded = false;
        }

        public bool IsUploaded { get; set; }

        public bool IsCheckedIn { get; set; }

        public bool IsAdded { get; set; }
    }
}
