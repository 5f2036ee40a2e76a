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

        // Checks the file out to the logged-in user on this computer, in the given folder's local
        // view (its own folder for 0), with a local copy of the latest version.
        public void LockFile(int lParentFolderID, int hParentWnd, int lEdmLockFlags)
        {
            vault.Write(d =>
            {
                FileData file = d.FileById(id);
                if (file == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
                }
                if (file.IsLocked)
                {
                    Errors.Throw(file.LockedByUserId == vault.UserId ? EdmResultErrorCodes_e.E_EDM_FILE_IS_LOCKED : EdmResultErrorCodes_e.E_EDM_LOCKED_BY_ANOTHER_USER);
                }
                int folderId = lParentFolderID == 0 ? file.FolderId : lParentFolderID;
                file.LockedByUserId = vault.UserId;
                file.LockedOnMachine = Environment.MachineName;
                file.LockedInFolderId = folderId;
                file.LockPath = d.FileLocalPath(file, folderId);
                file.LockDate = DateTime.UtcNow;
                d.CopyToLocal(file, 0, folderId);
            });
        }

        public void UndoLockFile(int hParentWnd, bool bKeepLocalCopy)
        {
            throw Todo.NotDone();
        }

        public void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags, object poIEdmRefCallback)
        {
            throw Todo.NotDone();
        }
    }
}
