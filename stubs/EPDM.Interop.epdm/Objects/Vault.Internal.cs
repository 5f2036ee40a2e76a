// Stand-in for the vault client API: the vault's internal interfaces (browse, copy tree, preview,
// licence release, logs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;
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

        // Writes the preview of a file on disk as a BMP: the picture itself for an image, else a
        // blank one.
        public void SavePreviewBitmap(string bsFilePath, string bsBmpPath, bool bFlag)
        {
            if (!File.Exists(bsFilePath))
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
            }
            using (Bitmap bitmap = PreviewRenderer.Render(File.ReadAllBytes(bsFilePath)))
            {
                bitmap.Save(bsBmpPath, ImageFormat.Bmp);
            }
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

        // Records a get of a file version (e.g. a web download) in the vault's history as a "Get" event.
        public void AddToGetLog(int lA, DateTime oDate, EdmApplicationType eApp, string s4, string s5, int lUserID, int lFileID, int lVersion, string bsName, string bsPath, string s11)
        {
            Write(d =>
            {
                FileData file = d.FileById(lFileID);
                if (file == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID);
                }
                d.History.Add(new HistoryEvent
                {
                    FileId = file.Id,
                    FolderId = file.FolderId,
                    Type = "Get",
                    UserId = lUserID,
                    Date = oDate.ToUniversalTime(),
                    Version = lVersion,
                    Details = eApp.ToString()
                });
            });
        }
    }
}
