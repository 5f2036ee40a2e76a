/*
 * The same file, folder and version record as FileInfo but without a configuration; equality
 * follows the same id-and-name rule.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FileInfoConfigLess
    {
        public FileInfoConfigLess()
        {
            File = new File();
            Folder = new Folder();
            Version = 0;
        }

        public File File { get; set; }

        public Folder Folder { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// Matches on FileId and FileName only, so the folder and version never affect equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            FileInfoConfigLess fileInfo = obj as FileInfoConfigLess;
            if (fileInfo == null) return false;
            return File.FileId.Equals(fileInfo.File.FileId) &&
                   File.FileName.Equals(fileInfo.File.FileName);
        }

        /// <summary>
        /// Hashes the joined id and name text, in step with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return $"{File.FileId}{File.FileName}".GetHashCode();
            }
        }
    }
}
