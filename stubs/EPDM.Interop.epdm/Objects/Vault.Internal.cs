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

        // Copies the selected files (mlVersion, 0 = latest) and folders with their references into a
        // new folder under bsDestinationFolderPath, named after the first item; pbsOutFileToDownload
        // is that folder. References come at the referenced version unless mbUseLatestVersion;
        // drawings of the copied files only with mbIncludeDrawings, simulation results (.cwr) only
        // when selected or with mbIncludeSimulation, sub-folders of a selected folder only with
        // mbIncludeSubfolders. mbPreserveRelativePath keeps the vault's folders, else all files lie
        // flat (the first of two equal names wins). Returns 0, or the error code (also in plErrCode).
        public int IntCopyTree(ref EdmIntSelItem[] ppoSelection, string bsDestinationFolderPath, EdmIntCopyTreeOptions oCopyTreeOptions, out string pbsOutFileToDownload, out int plErrCode)
        {
            EdmIntSelItem[] selection = ppoSelection ?? new EdmIntSelItem[0];
            EdmIntCopyTreeOptions options = oCopyTreeOptions;
            string outPath = null;
            int code = 0;
            bool getLatest = GetLoggedInUserSVPermission(11);
            try
            {
                outPath = Read(d =>
                {
                    // file id -> (folder id, version), in the order met.
                    List<int[]> files = new List<int[]>();
                    Action<int, int, int> add = null;
                    add = (fileId, folderId, versionNo) =>
                    {
                        FileData file = d.FileById(fileId);
                        VersionData version = file == null ? null : file.GetVersion(versionNo);
                        if (version == null || files.Exists(f => f[0] == fileId))
                        {
                            return;
                        }
                        files.Add(new[] { fileId, folderId == 0 ? file.FolderId : folderId, version.No });
                        foreach (ReferenceData r in version.References)
                        {
                            FileData referenced = d.FileById(r.FileId);
                            if (referenced != null && (options.mbIncludeSimulation != 0 || !referenced.Name.EndsWith(".cwr", StringComparison.OrdinalIgnoreCase)))
                            {
                                // "Latest" is the latest the user may read.
                                add(r.FileId, 0, options.mbUseLatestVersion != 0 ? referenced.HighestAccessibleVersion(getLatest) : r.Version);
                            }
                        }
                    };
                    string name = null;
                    foreach (EdmIntSelItem item in selection)
                    {
                        if (item.mlDocID != 0)
                        {
                            FileData file = d.FileById(item.mlDocID);
                            if (file == null || file.GetVersion(item.mlVersion) == null)
                            {
                                Errors.Throw(file == null ? EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND : EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
                            }
                            name = name ?? Path.GetFileNameWithoutExtension(file.Name);
                            add(item.mlDocID, item.mlProjID, item.mlVersion);
                            continue;
                        }
                        FolderData folder = d.FolderById(item.mlProjID);
                        if (folder == null)
                        {
                            Errors.Throw(EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
                        }
                        name = name ?? (folder.ParentId == 0 ? d.Name : folder.Name);
                        foreach (FolderData sub in options.mbIncludeSubfolders != 0 ? d.FoldersBelow(folder.Id) : new List<FolderData> { folder })
                        {
                            foreach (FileData file in d.FilesIn(sub.Id).Where(f => options.mbIncludeSimulation != 0 || !f.Name.EndsWith(".cwr", StringComparison.OrdinalIgnoreCase)))
                            {
                                add(file.Id, sub.Id, 0);
                            }
                        }
                    }
                    if (options.mbIncludeDrawings != 0)
                    {
                        List<int> models = files.Select(f => f[0]).ToList();
                        foreach (FileData drawing in d.DrawingsOf(models))
                        {
                            add(drawing.Id, 0, 0);
                        }
                    }
                    if (files.Count == 0)
                    {
                        Errors.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
                    }

                    string root = Path.Combine(bsDestinationFolderPath, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    for (int n = 2; Directory.Exists(root) || File.Exists(root + ".zip"); n++)
                    {
                        root = Path.Combine(bsDestinationFolderPath, name + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + n);
                    }
                    foreach (int[] f in files)
                    {
                        FileData file = d.FileById(f[0]);
                        string folderRel = options.mbPreserveRelativePath != 0 ? d.FolderRelPath(f[1]).Replace('/', Path.DirectorySeparatorChar) : "";
                        string target = Path.Combine(root, folderRel, file.Name);
                        if (File.Exists(target))
                        {
                            continue;
                        }
                        d.CopyVersionTo(file.GetVersion(f[2]), target);
                    }
                    return root;
                });
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                code = e.ErrorCode;
            }
            pbsOutFileToDownload = outPath;
            plErrCode = code;
            return code;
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

        // The stand-in keeps no CAD document cache, so there is nothing to drop.
        public void IntRemoveFileFromSWCache(string bsFileName)
        {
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
