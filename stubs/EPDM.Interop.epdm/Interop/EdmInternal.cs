// Stand-in for the vault client API: the internal interfaces missing from src/EPDM.
using System;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace EPDM.Interop.EdmInternal
{
    [ComImport, Guid("83D0AB75-6A0E-4A76-8233-3FFA2FE6F2B5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVaultInternal2
    {
        void SetApplicationType(EdmApplicationType eType);
        void SetClientMachineIP(string bsIP);
        void SetClientMachineName(string bsName);
        void VaultSupportsWindowsAuth(string bsVaultName, out bool pbSupportsWinLogin, out bool pbSupportsWinAutoLogin);
        void LoginSSO(string bsVaultName, string bsUserName, string bsAppKey, int lLicense);
        bool GetLoggedInUserSVPermission(int lPermission);
        void BrowseFolder(int lFolderID, out object[] ppoResults);
        void SavePreviewBitmap(string bsFilePath, string bsBmpPath, bool bFlag);
        void AddToGetLog(int lA, DateTime oDate, EdmApplicationType eApp, string s4, string s5, int lUserID, int lFileID, int lVersion, string bsName, string bsPath, string s11);
    }

    // The coclass interface of the internal vault.
    [ComImport, Guid("A1D4BF34-179A-4D08-9272-23534D5E4D9D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface EdmVaultInternal : IEdmVaultInternal
    {
    }
}
