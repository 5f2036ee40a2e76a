// Stand-in for the vault client API: users, groups and permissions.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("57279712-0D0A-41B5-B152-55EF7C2083CD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUser5 : IEdmObject5
    {
    }

    [ComImport, Guid("D3D45C50-96AA-4B33-A4BC-9A553F15B930"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUser7 : IEdmUser5
    {
        bool HasSysRightEx(EdmSysPerm eEdmSysPerm);
    }

    [ComImport, Guid("B88AA8F1-C829-4090-957D-008D56F45BC6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUser10 : IEdmUser7
    {
        void GetGroupMemberships(out object[] ppoGroups);
    }

    [ComImport, Guid("147C24D7-62AC-4B02-9C11-2D45713AD9E5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUserGroup8 : IEdmObject5
    {
    }

    [ComImport, Guid("AACA0243-E9CD-4ECA-8E94-91ADA6C740B8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUserMgr5
    {
        IEdmUser5 GetLoggedInUser();
        IEdmUser5 GetUser(object oNameOrID);
    }

    [ComImport, Guid("203EEB97-A32C-43AE-9717-107E7D529F20"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUserMgr7 : IEdmUserMgr5
    {
        void GetFolderPermissions(int lUserOrGroupID, EdmObjectType eType, int lFolderID, int lFlags, out EdmFolderPermission[] ppoPermissions);
    }

    [ComImport, Guid("2B7E33DC-BBF9-4280-99AC-1650745FAEC0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUserMgr9 : IEdmUserMgr7
    {
        void GetStatePermissions(int lUserOrGroupID, EdmObjectType eType, int lStateID, out EdmStatePermission[] ppoPermissions);
    }

    [ComImport, Guid("A95F5943-4715-4BA4-83C3-D6CBA0161C68"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmUserMgr10 : IEdmUserMgr9
    {
    }
}
