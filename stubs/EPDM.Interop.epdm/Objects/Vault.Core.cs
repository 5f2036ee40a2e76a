// Stand-in for the vault client API: the vault object (login, names, paths, lookups, utilities,
// error texts). One object carries every vault interface the product code casts it to.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class : EdmVault5, IEdmVault5, IEdmVault7, IEdmVault8, IEdmVault10, IEdmVault11,
        IEdmVault13, IEdmVault17, IEdmVault20, IEdmVault21, IEdmUserMgr5, IEdmUserMgr7, IEdmUserMgr9, IEdmUserMgr10,
        IEdmWorkflowMgr6, IEdmWorkflow5, IEdmVaultInternal, IEdmVaultInternal2, EdmVaultInternal
    {
        // The session: the vault and user of the last successful login, and what the client told us.
        private string vaultName;
        private int userId;
        private int licenseFlags;
        private bool ignoreSecondaryDatabase;
        private EdmApplicationType applicationType;
        private string clientMachineIP;
        private string clientMachineName;

        public EdmVault5Class()
        {
        }

        /// <summary>The logged-in vault's name; throws E_EDM_NOT_LOGGED_IN before login.</summary>
        internal string VaultName
        {
            get
            {
                if (vaultName == null)
                {
                    throw Errors.Create(EdmResultErrorCodes_e.E_EDM_NOT_LOGGED_IN, "Not logged in to a vault.");
                }
                return vaultName;
            }
        }

        /// <summary>The logged-in user's id.</summary>
        internal int UserId
        {
            get { return VaultName != null ? userId : 0; }
        }

        /// <summary>Runs a read-only query on the logged-in vault's data (see VaultStore.Read).</summary>
        internal T Read<T>(Func<VaultData, T> query)
        {
            try
            {
                return VaultStore.Read(VaultName, query);
            }
            catch (VaultNotFoundException e)
            {
                throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_VAULT_NAME, e.Message);
            }
        }

        /// <summary>Runs a change on the logged-in vault's data and saves it (see VaultStore.Write).</summary>
        internal T Write<T>(Func<VaultData, T> change)
        {
            try
            {
                return VaultStore.Write(VaultName, change);
            }
            catch (VaultNotFoundException e)
            {
                throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_VAULT_NAME, e.Message);
            }
        }

        internal void Write(Action<VaultData> change)
        {
            Write<bool>(d => { change(d); return true; });
        }

        public string Name
        {
            get { return VaultName; }
        }

        public bool IsLoggedIn
        {
            get { return vaultName != null; }
        }

        public IEdmFolder5 RootFolder
        {
            get { return new FolderObject(this, RootFolderID); }
        }

        public int RootFolderID
        {
            get { return Read(d => d.RootFolderId); }
        }

        public string RootFolderPath
        {
            get { return Read(d => d.RootPath); }
        }

        public void Login(string bsUserName, string bsPassword, string bsVaultName)
        {
            LoginEx(bsUserName, bsPassword, bsVaultName, 0);
        }

        // The user name is matched in any case, the password exactly. lFlags (the licence kind) is kept.
        public void LoginEx(string bsUserName, string bsPassword, string bsVaultName, int lFlags)
        {
            string name = ExistingVault(bsVaultName);
            UserData user = VaultStore.Read(name, d => d.FindUser(bsUserName ?? ""));
            if (user == null || !string.Equals(user.Password ?? "", bsPassword ?? "", StringComparison.Ordinal))
            {
                throw Errors.Create(EdmResultErrorCodes_e.E_EDM_LOGIN_FAILED, "The user name or password is wrong.");
            }
            if (!user.Enabled)
            {
                throw Errors.Create(EdmResultErrorCodes_e.E_EDM_USER_BLOCKED, "The user account is disabled.");
            }
            vaultName = name;
            userId = user.Id;
            licenseFlags = lFlags;
        }

        public void IgnoreSecondaryDatabaseConnection(bool bIgnore)
        {
            ignoreSecondaryDatabase = bIgnore;
        }

        // All vaults in the data folder, or only the logged-in one.
        public void GetVaultViews(out EdmViewInfo[] ppoViews, bool bOnlyLoggedIn)
        {
            IEnumerable<string> names = bOnlyLoggedIn
                ? (vaultName == null ? new string[0] : new[] { vaultName })
                : VaultStore.VaultNames();
            ppoViews = names.Select(n => new EdmViewInfo { mbsVaultName = n }).ToArray();
        }

        // The client version this stand-in reports (a current one: 32.5).
        public void GetVersion(ref int plMajorVersion, ref int plMinorVersion)
        {
            plMajorVersion = 32;
            plMinorVersion = 5;
        }

        // Null when the path names no file of the vault.
        public IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder)
        {
            int folderId = 0;
            int fileId = Read(d =>
            {
                FolderData folder;
                FileData file = d.FileByPath(bsFilePath, out folder);
                folderId = folder == null ? 0 : folder.Id;
                return file == null ? 0 : file.Id;
            });
            ppoRetParentFolder = fileId == 0 ? null : new FolderObject(this, folderId);
            return fileId == 0 ? null : new FileObject(this, fileId);
        }

        // Null when the path names no folder of the vault.
        public IEdmFolder5 GetFolderFromPath(string bsFolderPath)
        {
            int folderId = Read(d => d.FolderByPath(bsFolderPath)?.Id ?? 0);
            return folderId == 0 ? null : new FolderObject(this, folderId);
        }

        // Throws the vault's "not found" code for an id that names no object of that type.
        public IEdmObject5 GetObject(EdmObjectType eType, int lObjectID)
        {
            int id = lObjectID;
            switch (eType)
            {
                case EdmObjectType.EdmObject_File:
                    Found(Read(d => d.FileById(id) != null), EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID);
                    return new FileObject(this, id);
                case EdmObjectType.EdmObject_Folder:
                    Found(Read(d => d.FolderById(id) != null), EdmResultErrorCodes_e.E_EDM_FOLDER_NOT_FOUND);
                    return new FolderObject(this, id);
                case EdmObjectType.EdmObject_User:
                    Found(Read(d => d.FindUser(id) != null), EdmResultErrorCodes_e.E_EDM_INVALID_ID);
                    return new UserObject(this, id);
                case EdmObjectType.EdmObject_UserGroup:
                    Found(Read(d => d.FindGroup(id) != null), EdmResultErrorCodes_e.E_EDM_GROUP_NOT_FOUND);
                    return new GroupObject(this, id);
                case EdmObjectType.EdmObject_BOM:
                    Found(Read(d => d.Boms.Exists(b => b.Id == id)), EdmResultErrorCodes_e.E_EDM_BOM_NOT_FOUND);
                    return new BomObject(this, id);
                case EdmObjectType.EdmObject_Workflow:
                    Found(Read(d => d.WorkflowById(id) != null), EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_ID);
                    return new WorkflowObject(this, id);
                case EdmObjectType.EdmObject_State:
                    Found(Read(d => d.StateById(id) != null), EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_STATE_ID);
                    return new StateObject(this, id);
                case EdmObjectType.EdmObject_Transition:
                    WorkflowData wf;
                    Found(Read(d => d.TransitionById(id, out wf) != null), EdmResultErrorCodes_e.E_EDM_INVALID_WORKFLOW_TRANSITION_ID);
                    return new TransitionObject(this, id);
                default:
                    throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_TYPE);
            }
        }

        // A new utility object of the kind asked for; null for a kind the stand-in does not have.
        public object CreateUtility(EdmUtility eType)
        {
            switch (eType)
            {
                case EdmUtility.EdmUtil_BatchUpdate: return new BatchUpdateObject(this);
                case EdmUtility.EdmUtil_History: return new HistoryObject(this);
                case EdmUtility.EdmUtil_BatchChangeState: return new BatchChangeStateObject(this);
                case EdmUtility.EdmUtil_BomMgr: return new BomMgrObject(this);
                case EdmUtility.EdmUtil_VariableMgr: return new VariableMgrObject(this);
                case EdmUtility.EdmUtil_BatchUnlock: return new BatchUnlockObject(this);
                case EdmUtility.EdmUtil_BatchList: return new BatchListingObject(this);
                case EdmUtility.EdmUtil_BatchGet: return new BatchGetObject(this);
                case EdmUtility.EdmUtil_BatchAdd: return new BatchAddObject(this);
                case EdmUtility.EdmUtil_BatchDelete: return new BatchDeleteObject(this);
                default: return null;
            }
        }

        public void GetErrorString(int lErrorCode, out string pbsErrorName, out string pbsErrorDescription)
        {
            pbsErrorName = GetErrorName(lErrorCode);
            pbsErrorDescription = GetErrorMessage(lErrorCode);
        }

        // The EdmResultErrorCodes_e member name, or the code in hex when it names none.
        public string GetErrorName(int lErrorCode)
        {
            return Errors.Name(lErrorCode);
        }

        public string GetErrorMessage(int lErrorCode)
        {
            return Errors.Text(lErrorCode);
        }

        // English only: the language code is not used.
        public string IntGetLocalizedErrorMessage(int lLangCode, int lHRESULT)
        {
            return GetErrorMessage(lHRESULT);
        }

        // Internal login calls.

        public void SetApplicationType(EdmApplicationType eType)
        {
            applicationType = eType;
        }

        public void SetClientMachineIP(string bsIP)
        {
            clientMachineIP = bsIP;
        }

        public void SetClientMachineName(string bsName)
        {
            clientMachineName = bsName;
        }

        // As set in the vault's definition.
        public void VaultSupportsWindowsAuth(string bsVaultName, out bool pbSupportsWinLogin, out bool pbSupportsWinAutoLogin)
        {
            bool[] flags = VaultStore.Read(ExistingVault(bsVaultName), d => new[] { d.SupportsWindowsAuth, d.SupportsWindowsAuth && d.SupportsWindowsAutoLogin });
            pbSupportsWinLogin = flags[0];
            pbSupportsWinAutoLogin = flags[1];
        }

        // Sign-in by application key: no key is accepted (the stand-in has no key to check against).
        public void LoginSSO(string bsVaultName, string bsUserName, string bsAppKey, int lLicense)
        {
            ExistingVault(bsVaultName);
            throw Errors.Create(EdmResultErrorCodes_e.E_EDM_LOGIN_FAILED, "The application key was refused.");
        }

        // ---- helpers ----

        // The stored name of an existing vault; E_EDM_INVALID_VAULT_NAME when there is none.
        private static string ExistingVault(string name)
        {
            string found = string.IsNullOrEmpty(name) ? null : VaultStore.VaultNames().FirstOrDefault(n => VaultData.Same(n, name));
            if (found == null)
            {
                throw Errors.Create(EdmResultErrorCodes_e.E_EDM_INVALID_VAULT_NAME, "There is no vault named '" + name + "' on this computer.");
            }
            return found;
        }

        private static void Found(bool found, EdmResultErrorCodes_e code)
        {
            if (!found)
            {
                throw Errors.Create(code);
            }
        }
    }
}
