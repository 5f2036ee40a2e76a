using System;

namespace EPDMCompanionMVC.Utilities
{
    /// <summary>
    /// Preview images of CAD files.
    /// </summary>
    public static class SolidWorksRenderer
    {
        /// <summary>
        /// Writes a PNG preview next to the file ("&lt;hash&gt;.png", or "&lt;name&gt;.png" when hash is
        /// null) and returns its physical path, or null.
        /// </summary>
        public static string RenderImage(string physicalFilePath, string fileHash)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the file's thumbnail as a PNG to thumbnailPngPath; null when there is none.
        /// </summary>
        public static object RenderThumbnail(string localVaultFilePath, string thumbnailPngPath)
        {
            throw new NotImplementedException();
        }
    }
}
