// Stand-in for the vault client API: the vault object (login, names, paths, lookups, utilities,
// error texts). One object carries every vault interface the product code casts it to.
using System;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class : EdmVault5, IEdmVault5, IEdmVault7, IEdmVault8, IEdmVault10, IEdmVault11,
        IEdmVault13, IEdmVault17, IEdmVault20, IEdmVault21, IEdmUserMgr5, IEdmUserMgr7, IEdmUserMgr9, IEdmUserMgr10,
        IEdmWorkflowMgr6, IEdmWorkflow5, IEdmVaultInternal, IEdmVaultInternal2, EdmVaultInternal
    {
        public EdmVault5Class()
        {
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public bool IsLoggedIn
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmFolder5 RootFolder
        {
            get { throw Todo.NotDone(); }
        }

        public int RootFolderID
        {
            get { throw Todo.NotDone(); }
        }

        public string RootFolderPath
        {
            get { throw Todo.NotDone(); }
        }

        public void Login(string bsUserName, string bsPassword, string bsVaultName)
        {
            throw Todo.NotDone();
        }

        public void LoginEx(string bsUserName, string bsPassword, string bsVaultName, int lFlags)
        {
            throw Todo.NotDone();
        }

        public void IgnoreSecondaryDatabaseConnection(bool bIgnore)
        {
            throw Todo.NotDone();
        }

        public void GetVaultViews(out EdmViewInfo[] ppoViews, bool bOnlyLoggedIn)
        {
            throw Todo.NotDone();
        }

        public void GetVersion(ref int plMajorVersion, ref int plMinorVersion)
        {
            throw Todo.NotDone();
        }

        public IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder)
        {
            throw Todo.NotDone();
        }

        public IEdmFolder5 GetFolderFromPath(string bsFolderPath)
        {
            throw Todo.NotDone();
        }

        public IEdmObject5 GetObject(EdmObjectType eType, int lObjectID)
        {
            throw Todo.NotDone();
        }

        public object CreateUtility(EdmUtility eType)
        {
            throw Todo.NotDone();
        }

        public void GetErrorString(int lErrorCode, out string pbsErrorName, out string pbsErrorDescription)
        {
            throw Todo.NotDone();
        }

        public string GetErrorName(int lErrorCode)
        {
            throw Todo.NotDone();
        }

        public string GetErrorMessage(int lErrorCode)
        {
            throw Todo.NotDone();
        }

        public string IntGetLocalizedErrorMessage(int lLangCode, int lHRESULT)
        {
            throw Todo.NotDone();
        }

        // Internal login calls.

        public void SetApplicationType(EdmApplicationType eType)
        {
            throw Todo.NotDone();
        }

        public void SetClientMachineIP(string bsIP)
        {
            throw Todo.NotDone();
        }

        public void SetClientMachineName(string bsName)
        {
            throw Todo.NotDone();
        }

        public void VaultSupportsWindowsAuth(string bsVaultName, out bool pbSupportsWinLogin, out bool pbSupportsWinAutoLogin)
        {
            throw Todo.NotDone();
        }

        public void LoginSSO(string bsVaultName, string bsUserName, string bsAppKey, int lLicense)
        {
            throw Todo.NotDone();
        }
    }
}
