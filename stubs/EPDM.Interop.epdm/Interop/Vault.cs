// Stand-in for the vault client API: the vault (session, login, lookups, utilities, error texts).
// Note: GetFolder(string), GetFolderId(string) and GetLocalVaultPath(string) must not be declared
// here; the product code has extension methods with these names.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("3AD33E34-7BC8-4684-9378-3D3CA5212ED0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault5
    {
        string Name { get; }
        bool IsLoggedIn { get; }
        IEdmFolder5 RootFolder { get; }
        int RootFolderID { get; }
        string RootFolderPath { get; }
        void Login(string bsUserName, string bsPassword, string bsVaultName);
        IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder);
        IEdmFolder5 GetFolderFromPath(string bsFolderPath);
        IEdmObject5 GetObject(EdmObjectType eType, int lObjectID);
        IEdmSearch5 CreateSearch();
        void GetVersion(ref int plMajorVersion, ref int plMinorVersion);
        void GetErrorString(int lErrorCode, out string pbsErrorName, out string pbsErrorDescription);
    }

    [ComImport, Guid("703E354D-BD16-4319-ADEE-4CA11FE2CB24"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault7 : IEdmVault5
    {
        object CreateUtility(EdmUtility eType);
    }

    [ComImport, Guid("17F67CCD-D692-458F-912B-06E70BDDE6F1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault8 : IEdmVault7
    {
        void GetVaultViews(out EdmViewInfo[] ppoViews, bool bOnlyLoggedIn);
    }

    [ComImport, Guid("E4BD955E-A15D-4B41-B1B2-A57C24A07DA7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault10 : IEdmVault8
    {
    }

    [ComImport, Guid("B41CBE2A-F484-4BEA-A365-D9D020B9E694"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault11 : IEdmVault10
    {
        string GetErrorName(int lErrorCode);
    }

    [ComImport, Guid("D4AA79AF-2578-4FCA-BC3A-E53E3A07754B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault13 : IEdmVault11
    {
        void LoginEx(string bsUserName, string bsPassword, string bsVaultName, int lFlags);
        string GetErrorMessage(int lErrorCode);
    }

    [ComImport, Guid("E4AA5C34-F96C-433A-981A-13411BD4CCB7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault17 : IEdmVault13
    {
        void IgnoreSecondaryDatabaseConnection(bool bIgnore);
    }

    [ComImport, Guid("2C3919F9-480D-4CC4-9538-C534F6D8C74E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault20 : IEdmVault17
    {
        // Flat array indexed file * names + name.
        bool[] GetTransitionCommentPermissions(int lUserID, int[] plFileIDs, string[] pbsTransitionNames);
    }

    [ComImport, Guid("98D46F9B-9A4C-4EC9-8C86-512075C4EF47"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVault21 : IEdmVault20
    {
        IEdmSearch9 CreateSearch2();
    }

    // The coclass interface of the vault.
    [ComImport, Guid("FD2FF562-522C-40BA-AEE3-15F5EC9A9517"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface EdmVault5 : IEdmVault5
    {
    }
}
