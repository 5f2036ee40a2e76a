// Stand-in for the vault client API: the batch utilities for check-in (unlock), get, add, delete
// and clearing the local cache.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BatchUnlock (6): the selected files checked out by the user are checked in (a new
    // version when the local copy changed, carrying the card values of the one before).
    internal class BatchUnlockObject : IEdmBatchUnlock, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;
        private readonly List<EdmSelItem> selection = new List<EdmSelItem>();
        private readonly List<RefItemObject> items = new List<RefItemObject>();
        private string comment;

        public BatchUnlockObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public string Comment
        {
            set { comment = value; }
        }

        public void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection)
        {
            selection.AddRange(ppoSelection ?? new EdmSelItem[0]);
        }

        // One item per selected file, with its result: 0, or why it cannot be checked in.
        public void CreateTree(int hParentWnd, int lEdmUnlockBuildTreeFlags, object poCallback)
        {
            items.Clear();
            int userId = vault.UserId;
            vault.Read(d =>
            {
                foreach (EdmSelItem sel in selection)
                {
                    FileData file = d.FileById(sel.mlDocID);
                    int code = file == null ? (int)EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID
                        : file.LockedByUserId != userId ? (int)EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU
                        : 0;
                    items.Add(new RefItemObject(vault, sel.mlDocID, sel.mlProjID)
                        .Set(EdmRefItemProperty.EdmRefProp_ID, sel.mlDocID)
                        .Set(EdmRefItemProperty.EdmRefProp_Filename, file == null ? "" : file.Name)
                        .Set(EdmRefItemProperty.EdmRefProp_ErrorCode, code)
                        .Set(EdmRefItemProperty.EdmRefProp_ErrorMessage, code == 0 ? "" : vault.GetErrorMessage(code)));
                }
                return true;
            });
        }

        public void UnlockFiles(int hParentWnd, object poCallback)
        {
            int userId = vault.UserId;
            List<int> ids = items.Where(i => (int)i.Get(EdmRefItemProperty.EdmRefProp_ErrorCode) == 0).Select(i => i.FileId).ToList();
            vault.Write(d =>
            {
                foreach (int fileId in ids)
                {
                    FileData file = d.FileById(fileId);
                    if (file == null || file.LockedByUserId != userId)
                    {
                        Errors.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU);
                    }
                    VersionData last = file.GetVersion(0);
                    string local = d.FileLocalPath(file, file.LockedInFolderId);
                    byte[] bytes = System.IO.File.Exists(local) ? System.IO.File.ReadAllBytes(local) : d.ReadContent(file, 0);
                    // A new version only when the local copy changed; the values written meanwhile
                    // are already on the latest version.
                    if (last == null || !bytes.SequenceEqual(d.ReadContent(file, 0)))
                    {
                        VersionData next = new VersionData
                        {
                            No = file.LatestVersionNo + 1,
                            Date = DateTime.UtcNow,
                            UserId = userId,
                            Comment = comment,
                            StateId = file.StateId,
                            Configurations = last == null ? new List<string>() : new List<string>(last.Configurations),
                            Variables = last == null ? new Dictionary<string, Dictionary<int, string>>()
                                : last.Variables.ToDictionary(c => c.Key, c => new Dictionary<int, string>(c.Value)),
                            References = last == null ? new List<ReferenceData>() : new List<ReferenceData>(last.References)
                        };
                        d.WriteContent(file, next, bytes);
                        file.Versions.Add(next);
                        d.AddHistory(file, "CheckedIn", userId, comment);
                    }
                    file.LocalVersion = file.LatestVersionNo;
                    file.LockedByUserId = 0;
                    file.LockedOnMachine = null;
                    file.LockedInFolderId = 0;
                    file.LockPath = null;
                }
            });
        }

        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            ppoItems = items.Cast<object>().ToArray();
        }
    }

    // EdmUtil_BatchGet (12).
    internal class BatchGetObject : IEdmBatchGet, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;

        public BatchGetObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection)
        {
            throw Todo.NotDone();
        }

        public void AddSelectionEx(EdmVault5 poVault, int lFileID, int lFolderID, object oVersionNo)
        {
            throw Todo.NotDone();
        }

        public void CreateTree(int hParentWnd, int lEdmGetCmdFlags)
        {
            throw Todo.NotDone();
        }

        public void GetFiles(int hParentWnd, object poCallback)
        {
            throw Todo.NotDone();
        }

        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            throw Todo.NotDone();
        }
    }

    // EdmUtil_BatchAdd (16).
    internal class BatchAddObject : IEdmBatchAdd2
    {
        private readonly EdmVault5Class vault;

        public BatchAddObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public int AddFileFromPath(string bsLocalFilePath, int lDestFolderID, int lParam, string bsNewName, int lEdmAddFlags)
        {
            throw Todo.NotDone();
        }

        public int CommitAdd(int hParentWnd, ref EdmFileInfo[] ppoRetFiles, int lEdmBatchAddFlags, object poCallback)
        {
            throw Todo.NotDone();
        }
    }

    // EdmUtil_BatchDelete (20).
    internal class BatchDeleteObject : IEdmBatchDelete
    {
        private readonly EdmVault5Class vault;

        public BatchDeleteObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddFileByID(int lFileID, int lFolderID)
        {
            throw Todo.NotDone();
        }

        public void AddFolder(string bsFolderPath)
        {
            throw Todo.NotDone();
        }

        public void ComputePermissions(bool bShowDlg, object poCallback)
        {
            throw Todo.NotDone();
        }

        public void CommitDelete(int hParentWnd, object poCallback)
        {
            throw Todo.NotDone();
        }
    }

    // EdmUtil_ClearLocalCache (19).
    internal class ClearLocalCacheObject : IEdmClearLocalCache
    {
        private readonly EdmVault5Class vault;

        public ClearLocalCacheObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddFileByPath(string bsFilePath)
        {
            throw Todo.NotDone();
        }

        public void CommitClear(object poCallback)
        {
            throw Todo.NotDone();
        }
    }
}
