// Stand-in for the vault client API: the batch utilities for check-in (unlock), get, add, delete
// and clearing the local cache.
using System;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BatchUnlock (6).
    internal class BatchUnlockObject : IEdmBatchUnlock, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;

        public BatchUnlockObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public string Comment
        {
            set { throw Todo.NotDone(); }
        }

        public void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection)
        {
            throw Todo.NotDone();
        }

        public void CreateTree(int hParentWnd, int lEdmUnlockBuildTreeFlags, object poCallback)
        {
            throw Todo.NotDone();
        }

        public void UnlockFiles(int hParentWnd, object poCallback)
        {
            throw Todo.NotDone();
        }

        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            throw Todo.NotDone();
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
