// Stand-in for the vault client API: check-out and check-in of a file.
using System;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public bool IsLocked
        {
            get { return Data(f => f.IsLocked); }
        }

        public string LockPath
        {
            get { return Data(f => f.IsLocked ? f.LockPath : null); }
        }

        public IEdmUser5 LockedByUser
        {
            get
            {
                int userId = Data(f => f.LockedByUserId);
                return userId == 0 ? null : new UserObject(vault, userId);
            }
        }

        public int LockedByUserID
        {
            get { return Data(f => f.LockedByUserId); }
        }

        public string LockedOnComputer
        {
            get { return Data(f => f.IsLocked ? f.LockedOnMachine : null); }
        }

        // Checks the file out to the user on this computer, getting the latest version into the
        // folder's local view first.
        public void LockFile(int lParentFolderID, int hParentWnd, int lEdmLockFlags)
        {
            int userId = vault.UserId;
            vault.Write(d =>
            {
                FileData file = FileOps.Find(d, id);
                int folderId = lParentFolderID == 0 ? file.FolderId : lParentFolderID;
                if (file.IsLocked)
                {
                    FileOps.Throw(file.LockedByUserId == userId ? EdmResultErrorCodes_e.E_EDM_FILE_IS_LOCKED : EdmResultErrorCodes_e.E_EDM_LOCKED_BY_ANOTHER_USER);
                }
                if (!d.HasFolderRight(userId, folderId, FileOps.RightCheckInOut))
                {
                    FileOps.Throw(EdmResultErrorCodes_e.E_EDM_PERMISSION_DENIED);
                }
                string local = d.FileLocalPath(file, folderId);
                if (file.LocalVersion != file.LatestVersionNo || !System.IO.File.Exists(local))
                {
                    local = d.CopyToLocal(file, 0, folderId);
                }
                FileOps.Lock(file, userId, folderId, local);
            });
        }

        // Releases the user's check-out (a user with the right to undo others' check-outs may release
        // any). Without bKeepLocalCopy the local copy goes back to the latest version; a file added
        // but never checked in leaves the vault.
        public void UndoLockFile(int hParentWnd, bool bKeepLocalCopy)
        {
            int userId = vault.UserId;
            vault.Write(d =>
            {
                FileData file = FileOps.Find(d, id);
                if (!file.IsLocked)
                {
                    FileOps.Throw(EdmResultErrorCodes_e.E_ITEM_NOT_LOCKED);
                }
                if (file.LockedByUserId != userId && !d.HasSysPerm(userId, (int)EdmSysPerm2.edmSysPerm_UnlockOthers))
                {
                    FileOps.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_LOCKED_BY_YOU);
                }
                if (file.Versions.Count == 0)
                {
                    // Undoing the add of a file never checked in needs no delete right.
                    FileOps.DeleteFile(d, userId, file, file.FolderId, true, false);
                    return;
                }
                int folderId = FileOps.LockFolder(file);
                FileOps.Unlock(file);
                if (!bKeepLocalCopy)
                {
                    d.CopyToLocal(file, 0, folderId);
                }
            });
        }

        // Checks in this one file from its local copy.
        public void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags, object poIEdmRefCallback)
        {
            int userId = vault.UserId;
            vault.Write(d =>
            {
                FileData file = FileOps.Find(d, id);
                EdmResultErrorCodes_e code = FileOps.CheckInResult(d, userId, file, 0, 0, true);
                if (code != 0)
                {
                    FileOps.Throw(code);
                }
                FileOps.CheckIn(d, userId, file, bsComment);
            });
        }
    }
}
