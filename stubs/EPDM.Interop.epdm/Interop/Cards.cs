// Stand-in for the vault client API: data cards and their controls.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("3F212869-52D2-4FD0-8FE2-7DBBFC8DB410"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmCard6
    {
        IEdmPos5 GetFirstControlPosition();
        object GetNextControl(IEdmPos5 poPos);
    }

    [ComImport, Guid("05BD675E-7A7A-4FE3-8EA0-D954AC46AC40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmCard7 : IEdmCard6
    {
    }

    [ComImport, Guid("15D09E24-D2B4-459C-B2B1-AF4F003E4AC1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmCardControl6
    {
        EdmCardControlType ControlType { get; }
        bool IsReadOnly { get; }
        string Name { get; }
        bool UpdatesAllConfigurations { get; }
        int VariableID { get; }
        EdmVariableType GetValidation(out object poMin, out object poMax);
    }

    [ComImport, Guid("06931A77-F378-4C15-AD8B-9FE01AE689FA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmCardControl7 : IEdmCardControl6
    {
        int ID { get; }
        EdmObjectType ObjectType { get; }
        bool IsMultiLine { get; }
        bool GetControlVariableList(int lFileID, out string[] ppoStrings);
        void GetParentInfo(out int plParentCtrlID, out int plPageNo);
    }
}
