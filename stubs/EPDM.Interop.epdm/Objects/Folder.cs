// Stand-in for the vault client API: the folder object. DB-backed: it keeps only the vault and its id.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal class FolderObject : IEdmFolder5, IEdmFolder10
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public FolderObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return vault.Read(d => d.FolderById(id).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Folder; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public string LocalPath
        {
            get { return vault.Read(d => d.FolderLocalPath(id)); }
        }

        // The root folder has no parent.
        public IEdmFolder5 ParentFolder
        {
            get
            {
                int parentId = vault.Read(d => d.FolderById(id).ParentId);
                return parentId == 0 ? null : new FolderObject(vault, parentId);
            }
        }

        // Adds a file from disk; it stays checked out to the user until checked in.
        public int AddFile(int hParentWnd, string bsLocalPath, string bsNewName, int lEdmAddFlags)
        {
            int userId = vault.UserId;
            return vault.Write(d => FileOps.Add(d, userId, bsLocalPath, id, bsNewName).Id);
        }

        // Makes the folders of a path below this one (existing ones are kept); returns the last.
        public IEdmFolder5 CreateFolderPath(string bsPath, int hParentWnd)
        {
            int userId = vault.UserId;
            return new FolderObject(vault, vault.Write(d => FileOps.CreateFolderPath(d, userId, id, bsPath).Id));
        }

        public void DeleteFile(int hParentWnd, int lFileID, bool bDeleteLocalCopy)
        {
            int userId = vault.UserId;
            vault.Write(d => FileOps.DeleteFile(d, userId, FileOps.Find(d, lFileID), id, bDeleteLocalCopy));
        }

        // Deletes a sub-folder of this one with everything in it.
        public void DeleteFolder(int hParentWnd, int lFolderID, bool bDeleteLocalCopy)
        {
            int userId = vault.UserId;
            vault.Write(d =>
            {
                FolderData folder = d.FolderById(lFolderID);
                if (folder == null || folder.ParentId != id)
                {
                    FileOps.Throw(EPDM.Interop.EPDMResultCode.EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
                }
                FileOps.DeleteFolder(d, userId, folder, bDeleteLocalCopy);
            });
        }

        // The card for files of that extension in this folder; null when there is none.
        public object GetCard(string bsExtension)
        {
            int cardId = GetCardID(bsExtension);
            return cardId == 0 ? null : new CardObject(vault, cardId);
        }

        // 0 when no card is made for that extension here.
        public int GetCardID(string bsExtension)
        {
            return vault.Read(d => d.CardFor(id, bsExtension)?.Id ?? 0);
        }

        // True when the logged-in user holds all the given folder rights, directly or through a group.
        public bool HasRightsEx(int lEdmRightFlags, int lStateOrTransitionID)
        {
            return vault.Read(d => d.HasFolderRight(vault.UserId, id, lEdmRightFlags));
        }
    }
}
