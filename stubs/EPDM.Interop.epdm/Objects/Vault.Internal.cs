// Stand-in for the vault client API: the vault's internal interfaces (browse, copy tree, preview,
// licence release, logs).
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        // The sub-folders and files (shared ones included) of a folder that the user may see, folders
        // first, each by name.
        public void BrowseFolder(int lFolderID, out object[] ppoResults)
        {
            List<object> results = new List<object>();
            Read(d =>
            {
                if (d.FolderById(lFolderID) == null)
                {
                    Errors.Throw(EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
                }
                foreach (FolderData folder in d.SubFolders(lFolderID).Where(f => d.HasFolderRight(UserId, f.Id, (int)EdmRightFlags.EdmRight_See)))
                {
                    results.Add(new FolderObject(this, folder.Id));
                }
                if (d.HasFolderRight(UserId, lFolderID, (int)EdmRightFlags.EdmRight_See))
                {
                    results.AddRange(d.FilesIn(lFolderID).Select(f => (object)new FileObject(this, f.Id)));
                }
                return true;
            });
            ppoResults = results.ToArray();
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
