namespace EPDMCompanionMVC.Models
{
    using EPDMCompanionMVC.Extensions;
    using EPDMCompanionMVC.Services.BOM;
    using System.IO;

    public class Thumbnail
    {
        #region Fields

        /// <summary>
        /// The name prefix of the thumbnail folder.
        /// </summary>
        private const string THUMBNAILS_FOLDER = "Web2SolidWorksThumbnailRenders";
        #endregion

        #region "Conversion Methods"

        /// <summary>
        /// Returns a filepath to the thumbnail.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetThumbnailLocalPath(string path)
        {
            // path must begin with LocalVaultPath, because its prefix is cut by length without
            // being checked.
            string vaultpath = GetVaultPath(path);
            string dir = System.IO.Path.GetDirectoryName(vaultpath);
            string name = System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(path), ".png");
            return CleanUrl(System.IO.Path.Combine(ContentPath, dir, GetRenderFolderName(path), name));
        }

        /// <summary>
        /// Returns a filepath to the thumbnail.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string GetThumbnailWebPath(string path)
        {
            string vaultpath = GetVaultPath(path);
            string dir = System.IO.Path.GetDirectoryName(vaultpath);
            string url = CleanUrl(System.IO.Path.Combine(WebPath, dir, GetRenderFolderName(path), GetThumbnailName(path)));
            // The local and web paths share the same layout, but only the web path is encoded.
            return BomService.Url.EncodeValue(url);
        }

        /// <summary>
        /// Returns a Vaultpath from a filepath.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string GetVaultPath(string path)
        {
            // The separator left after the vault path is dropped, so the rest stays relative.
            return path.Substring(LocalVaultPath.Length).TrimStart('\\', '/');
        }

        /// <summary>
        /// Returns the name of the folder where the thumbnail file is nested.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string GetRenderFolderName(string path)
        {
            // The source extension is part of the folder name, for example
            // "Web2SolidWorksThumbnailRenders_sldprt", so same-named files with different types do
            // not overwrite each other's .png.
            return string.Format("{0}_{1}", THUMBNAILS_FOLDER, System.IO.Path.GetExtension(path).TrimStart('.'));
        }

        /// <summary>
        /// Returns the name of the thumbnail.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string GetThumbnailName(string path)
        {
            return System.IO.Path.ChangeExtension(System.IO.Path.GetFileName(path), ".png");
        }
        #endregion

        #region "Path Methods"

        /// <summary>
        /// Joins and cleans a given url.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private static string CleanUrl(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            // A single pass turns "//" into "/", but three or more slashes in a row are only
            // partly collapsed.
            return path.Replace("\\", "/").Replace("//", "/");
        }

        /// <summary>
        /// The id of the file or folder.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The SolidWorks file path.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The relative web path to the thumbnail rendered image.
        /// </summary> 
        public static string WebPath { get; set; }

        /// <summary>
        /// The physical path to the thumbnail rendered image.
        /// </summary>
        public static string ContentPath { get; set; }

        /// <summary>
        /// The physical path to the vault. i.e. Z:\Vault
        /// </summary>
        public static string LocalVaultPath { get; set; }
        #endregion
    }
}
