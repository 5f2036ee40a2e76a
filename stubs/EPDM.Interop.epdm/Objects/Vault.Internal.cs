// Stand-in for the vault client API: the vault's internal interfaces (browse, copy tree, preview,
// licence release, logs).
using System;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public void BrowseFolder(int lFolderID, out object[] ppoResults)
        {
            throw Todo.NotDone();
        }

        public int IntCopyTree(ref EdmIntSelItem[] ppoSelection, string bsDestinationFolderPath, EdmIntCopyTreeOptions oCopyTreeOptions, out string pbsOutFileToDownload, out int plErrCode)
        {
            throw Todo.NotDone();
        }

        public void SavePreviewBitmap(string bsFilePath, string bsBmpPath, bool bFlag)
        {
            throw Todo.NotDone();
        }

        // Licence release by key: no key is accepted (the stand-in has no key to check against),
        // so plRetVal reports the refusal; the session itself is left as it is.
        public void IntLgf(string bsCk, out int plRetVal)
        {
            plRetVal = (int)EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_SWSEC_LICENSE_CHECKIN_FAILED;
        }

        public void IntRemoveFileFromSWCache(string bsFileName)
        {
            throw Todo.NotDone();
        }

        public void AddToGetLog(int lA, DateTime oDate, EdmApplicationType eApp, string s4, string s5, int lUserID, int lFileID, int lVersion, string bsName, string bsPath, string s11)
        {
            throw Todo.NotDone();
        }
    }
}
