// Stand-in for the vault client API: bills of materials.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("88FAB4D1-A7BE-42BD-A3FC-4C8F9EED9D04"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBom
    {
        IEdmBomView GetView(int lVersionNo);
    }

    /// <summary>
    /// IEdmBomMgr declares no members in this stub, unlike the real interface, which declares
    /// GetBomLayouts; here layouts can be read only through IEdmBomMgr2 or IEdmBomMgr4.
    /// </summary>
    [ComImport, Guid("DD01593B-03E8-4FCA-A44E-802B09C17B8F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomMgr
    {
    }

    [ComImport, Guid("CA4EBD1B-E8BC-4B9C-A528-8A37DF03E563"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomMgr2 : IEdmBomMgr
    {
        void GetBomLayouts2(out EdmBomLayout2[] ppoRetLayouts);
        bool CanSeeBomLayout(int lLayoutID, int lUserID);
    }

    [ComImport, Guid("5EDE1AD2-CB66-4294-BBE1-93B6AB01E9FE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomMgr4 : IEdmBomMgr2
    {
        EdmBomDefaultSetting GetBomDefaultSetting(int lLayoutID);
    }

    [ComImport, Guid("658DDEE8-912D-4F2E-B84C-D7882E3EC4B2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomView
    {
        void GetColumns(out EdmBomColumn[] ppoColumns);
        void GetRows(out object[] ppoRows);
    }

    [ComImport, Guid("3D7C8134-8961-47D7-BF99-21EC09C57764"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomCell
    {
        string GetPathName();
        int GetTreeLevel();
        void GetVar(int lVariableID, EdmBomColumnType eColumnType, out object poValue, out object poComputedValue, out string pbsConfiguration, out bool pbReadOnly);
    }

    [ComImport, Guid("3BC90462-E967-4194-822B-52893D7319DF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBomCell2 : IEdmBomCell
    {
        bool IsVirtual();
    }
}
