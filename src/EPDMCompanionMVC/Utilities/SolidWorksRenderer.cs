using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using SolidWorks.Interop.swdocumentmgr;
using stdole;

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
            string dir = Path.GetDirectoryName(physicalFilePath);
            string outputPath = string.IsNullOrEmpty(fileHash)
                ? Path.Combine(dir, Path.GetFileName(Path.ChangeExtension(physicalFilePath, ".png")))
                : Path.Combine(dir, fileHash + ".png");
            return SavePreview(physicalFilePath, outputPath) ? outputPath : null;
        }

        /// <summary>
        /// Writes the file's thumbnail as a PNG to thumbnailPngPath; null when there is none.
        /// </summary>
        public static object RenderThumbnail(string localVaultFilePath, string thumbnailPngPath)
        {
            return SavePreview(localVaultFilePath, thumbnailPngPath) ? thumbnailPngPath : null;
        }

        /// <summary>
        /// Saves the preview bitmap stored in a CAD document as a PNG. False when the file is not
        /// a CAD document, the document manager refuses the licence key, the file is not on disk,
        /// or the document cannot be opened or holds no preview.
        /// </summary>
        private static bool SavePreview(string filePath, string pngPath)
        {
            SwDmDocumentType docType = GetDocumentType(filePath);
            if (docType == SwDmDocumentType.swDmDocumentUnknown)
            {
                return false;
            }
            ISwDMApplication application = new SwDMClassFactory().GetApplication(SwDocMgrLicKey.LicenseKey);
            if (application == null)
            {
                Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Warning, "SolidWorksRenderer",
                    "The document manager refused the licence key; no preview of " + Path.GetFileName(filePath)));
                return false;
            }
            if (!File.Exists(filePath))
            {
                return false;
            }
            SwDmDocumentOpenError openError;
            ISwDMDocument document = application.GetDocument(filePath, docType, true, out openError);
            if (document == null || openError != SwDmDocumentOpenError.swDmDocumentOpenErrorNone)
            {
                return false;
            }
            try
            {
                using (Image image = ReadPreview(document, docType))
                {
                    if (image == null)
                    {
                        return false;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(pngPath));
                    image.Save(pngPath, ImageFormat.Png);
                    return true;
                }
            }
            finally
            {
                document.CloseDoc();
            }
        }

        /// <summary>
        /// The preview of the active configuration (parts and assemblies), else the document's own.
        /// </summary>
        private static Image ReadPreview(ISwDMDocument document, SwDmDocumentType docType)
        {
            SwDmPreviewError previewError;
            if (docType != SwDmDocumentType.swDmDocumentDrawing)
            {
                ISwDMConfigurationMgr configurations = document.ConfigurationManager;
                ISwDMConfiguration9 configuration = configurations.GetConfigurationByName(
                    configurations.GetActiveConfigurationName()) as ISwDMConfiguration9;
                if (configuration != null)
                {
                    byte[] bytes = configuration.GetPreviewBitmapBytes(out previewError) as byte[];
                    if (bytes != null && previewError == SwDmPreviewError.swDmPreviewErrorNone)
                    {
                        return ImageFromBytes(bytes);
                    }
                }
            }
            ISwDMDocument11 document11 = document as ISwDMDocument11;
            if (document11 != null)
            {
                byte[] bytes = document11.GetPreviewBitmapBytes(out previewError) as byte[];
                if (bytes != null && previewError == SwDmPreviewError.swDmPreviewErrorNone)
                {
                    return ImageFromBytes(bytes);
                }
            }
            IPictureDisp picture = document.GetPreviewBitmap(out previewError);
            if (picture == null || previewError != SwDmPreviewError.swDmPreviewErrorNone)
            {
                return null;
            }
            return AxHostConverter.PictureDispToImage(picture);
        }

        // A copy, so the image does not depend on the stream it was read from.
        private static Image ImageFromBytes(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            using (var image = Image.FromStream(stream))
            {
                return new Bitmap(image);
            }
        }

        private static SwDmDocumentType GetDocumentType(string filePath)
        {
            switch ((Path.GetExtension(filePath) ?? string.Empty).ToLowerInvariant())
            {
                case ".sldprt":
                    return SwDmDocumentType.swDmDocumentPart;
                case ".sldasm":
                    return SwDmDocumentType.swDmDocumentAssembly;
                case ".slddrw":
                    return SwDmDocumentType.swDmDocumentDrawing;
                default:
                    return SwDmDocumentType.swDmDocumentUnknown;
            }
        }
    }
}
