// Stand-in for the CAD document manager API: the class factory, application, document and configuration
// interfaces a renderer uses to open a CAD document and read its preview bitmap. The licence check stays
// in force: GetApplication refuses every key, so no document is ever opened through this stand-in.
using stdole;

namespace SolidWorks.Interop.swdocumentmgr
{
    /// <summary>
    /// Entry point: hands out the application object for a valid licence key.
    /// </summary>
    public interface ISwDMClassFactory
    {
        /// <summary>
        /// Returns null when the licence key is not accepted.
        /// </summary>
        ISwDMApplication GetApplication(string LicenseKey);
    }

    /// <summary>
    /// Created with new, like the COM class it stands in for.
    /// </summary>
    public class SwDMClassFactory : ISwDMClassFactory
    {
        public ISwDMApplication GetApplication(string LicenseKey)
        {
            // No key is valid for this stand-in (the placeholder key included): the caller gets
            // null and takes its own no-licence path.
            return null;
        }
    }

    public interface ISwDMApplication
    {
        ISwDMDocument GetDocument(string FullPathName, SwDmDocumentType docType, bool allowReadOnly, out SwDmDocumentOpenError result);
    }

    /// <summary>
    /// An open document. ISwDMDocument11 (in the product's declarations) is reached by casting it.
    /// </summary>
    public interface ISwDMDocument
    {
        ISwDMConfigurationMgr ConfigurationManager { get; }

        IPictureDisp GetPreviewBitmap(out SwDmPreviewError result);

        void CloseDoc();
    }

    public interface ISwDMConfigurationMgr
    {
        string GetActiveConfigurationName();

        ISwDMConfiguration GetConfigurationByName(string ConfigName);
    }

    public interface ISwDMConfiguration
    {
        IPictureDisp GetPreviewBitmap(out SwDmPreviewError result);
    }

    /// <summary>
    /// Base of the product's ISwDMConfiguration9.
    /// </summary>
    public interface ISwDMConfiguration8 : ISwDMConfiguration
    {
    }
}
