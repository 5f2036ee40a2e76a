// Stand-in for the vault client API: the batch listing utility (column values of files and folders).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BatchList / EdmUtil_BatchListing. Both listing interfaces' forms of AddFile and
    // CreateListEx are implemented. Files and folders are added, CreateListEx picks a column set
    // of the vault (the first one for an empty name) and GetFiles/GetFiles2/GetFolders hand out
    // one text value per column for each entry.
    internal class BatchListingObject : IEdmBatchListing2, IEdmBatchListing4, IEdmBatchListingInternal
    {
        private class Entry
        {
            public int FileId;
            public int FolderId;
            public string Configuration;
        }

        private readonly EdmVault5Class vault;
        private readonly List<Entry> files = new List<Entry>();
        private readonly List<int> folders = new List<int>();
        private List<ListColumnData> columns;

        public BatchListingObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        // The vault's columns keep their default captions, which the client may translate.
        public bool LocalizeDefaultColumns
        {
            get { return true; }
        }

        /// <summary>
        /// This stub ignores lParam and lEdmListFileFlags, so no value passed as lParam comes back
        /// from GetFiles. In the vault API, lParam is handed back in each listed file's mlParam.
        /// </summary>
        public void AddFile(string bsFilePath, DateTime oFileDate, int lParam, int lEdmListFileFlags)
        {
            AddFile(bsFilePath, oFileDate);
        }

        // By id or by local path; a path that names no file of the vault is left out.
        public void AddFile(object oFilePathOrID, DateTime oFileDate)
        {
            Entry entry = vault.Read(d =>
            {
                FolderData folder = null;
                FileData file = oFilePathOrID is string ? d.FileByPath((string)oFilePathOrID, out folder) : d.FileById(Convert.ToInt32(oFilePathOrID));
                return file == null ? null : new Entry { FileId = file.Id, FolderId = folder != null ? folder.Id : file.FolderId };
            });
            if (entry != null)
            {
                files.Add(entry);
            }
        }

        public void AddFileCfg(int lFileID, DateTime oFileDate, int lParam, string bsConfiguration, int lEdmListFileFlags)
        {
            int folderId = vault.Read(d => d.FileById(lFileID)?.FolderId ?? 0);
            if (folderId != 0)
            {
                files.Add(new Entry { FileId = lFileID, FolderId = folderId, Configuration = bsConfiguration });
            }
        }

        public void AddFolder(int lFolderID, int lParam, int lFlags)
        {
            if (!folders.Contains(lFolderID))
            {
                folders.Add(lFolderID);
            }
        }

        public void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, ref EdmListCol[] ppoColumns, object poAux)
        {
            EdmListCol[] cols;
            CreateListEx(bsColumnSetName, lEdmCreateListExFlags, out cols);
            ppoColumns = cols;
        }

        // An unknown column set name is refused.
        public void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, out EdmListCol[] ppoColumns)
        {
            ppoColumns = vault.Read(d =>
            {
                ColumnSetData set = string.IsNullOrEmpty(bsColumnSetName)
                    ? d.ColumnSets.FirstOrDefault()
                    : d.ColumnSets.Find(s => VaultData.Same(s.Name, bsColumnSetName));
                if (set == null && !string.IsNullOrEmpty(bsColumnSetName))
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_NAME, "There is no column set named '" + bsColumnSetName + "'.");
                }
                columns = set == null ? new List<ListColumnData>() : set.Columns;
                return columns.Select(c => new EdmListCol
                {
                    mbsCaption = c.Name,
                    meColType = (EdmColType)c.ColType,
                    meVarType = VariableObject.TypeOf(d.FindVariable(c.VariableId)),
                    mlVariableID = c.VariableId,
                    mlWidth = c.Width
                }).ToArray();
            });
        }

        public void GetFiles(ref EdmListFile[] ppoFiles)
        {
            EdmListFile2[] list;
            GetFiles2(out list);
            // Each EdmListFile gets only moColumnData here; every other field stays at its
            // default, and the file id from GetFiles2 is dropped.
            ppoFiles = list.Select(f => new EdmListFile { moColumnData = f.moColumnData }).ToArray();
        }

        public void GetFiles2(out EdmListFile2[] ppoFiles)
        {
            List<ListColumnData> cols = Columns();
            ppoFiles = vault.Read(d => files.Select(e =>
            {
                FileData file = d.FileById(e.FileId);
                return new EdmListFile2
                {
                    mlFileID = e.FileId,
                    moColumnData = cols.Select(c => (object)FileValue(d, file, e, c)).ToArray()
                };
            }).ToArray());
        }

        public void GetFolders(out EdmListFolder[] ppoFolders)
        {
            List<ListColumnData> cols = Columns();
            ppoFolders = vault.Read(d => folders.Where(id => d.FolderById(id) != null).Select(id => new EdmListFolder
            {
                mlFolderID = id,
                moColumnData = cols.Select(c => (object)FolderValue(d, d.FolderById(id), c)).ToArray()
            }).ToArray());
        }

        // The columns of the last CreateListEx, else the vault's first column set.
        private List<ListColumnData> Columns()
        {
            if (columns == null)
            {
                EdmListCol[] unused;
                CreateListEx(null, (int)EdmCreateListFlags.EdmCLF_Columns, out unused);
            }
            return columns;
        }

        private static string FileValue(VaultData d, FileData file, Entry entry, ListColumnData col)
        {
            VersionData latest = file.GetVersion(0);
            CultureInfo ci = CultureInfo.InvariantCulture;
            switch ((EdmColType)col.ColType)
            {
                case EdmColType.EdmColType_PI:
                    VariableData variable = d.FindVariable(col.VariableId);
                    return variable == null ? "" : d.GetVarText(file, 0, entry.Configuration, variable) ?? "";
                case EdmColType.EdmColType_Name:
                    return file.Name;
                case EdmColType.EdmColType_Size:
                    return latest == null ? "0" : latest.Size.ToString(ci);
                case EdmColType.EdmColType_Date:
                    return latest == null ? "" : latest.Date.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", ci);
                case EdmColType.EdmColType_Version:
                    bool local = d.LocalCopyPath(file, entry.FolderId) != null;
                    return (local ? file.LocalVersion.ToString(ci) : "-") + "/" + file.LatestVersionNo.ToString(ci);
                case EdmColType.EdmColType_State:
                    return d.StateById(file.StateId)?.Name ?? "";
                case EdmColType.EdmColType_LockedBy:
                    return d.FindUser(file.LockedByUserId)?.Name ?? "";
                case EdmColType.EdmColType_LockedIn:
                    return file.IsLocked && !string.IsNullOrEmpty(file.LockPath) ? Path.GetDirectoryName(file.LockPath) : "";
                case EdmColType.EdmColType_FoundIn:
                    return d.FolderLocalPath(entry.FolderId);
                case EdmColType.EdmColType_Type:
                    return Path.GetExtension(file.Name).TrimStart('.').ToUpperInvariant() + " File";
                default:
                    return "";
            }
        }

        private static string FolderValue(VaultData d, FolderData folder, ListColumnData col)
        {
            switch ((EdmColType)col.ColType)
            {
                case EdmColType.EdmColType_Name:
                    return folder.Name;
                case EdmColType.EdmColType_FoundIn:
                    return folder.ParentId == 0 ? "" : d.FolderLocalPath(folder.ParentId);
                default:
                    return "";
            }
        }
    }
}
