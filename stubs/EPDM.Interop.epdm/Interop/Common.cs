// Stand-in for the vault client API: the base object, position cursors and string lists.
// All vault interfaces are COM imports (made-up GUIDs) so that calls may leave out "ref" as with
// the real COM API; managed classes implement them.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("A2733F78-8593-4060-8DEB-EF73F7116751"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmObject5
    {
        int ID { get; }
        string Name { get; }
        EdmObjectType ObjectType { get; }
        IEdmVault5 Vault { get; }
    }

    // A cursor; GetNextXxx(pos) returns the current item and moves this same object on.
    [ComImport, Guid("DE31B936-0DE0-43A8-A647-85059FCD0DA5"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmPos5
    {
        bool IsNull { get; }
    }

    [ComImport, Guid("B87305CB-5162-40DA-8954-7A51731046DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmStrLst5
    {
        IEdmPos5 GetHeadPosition();
        string GetNext(IEdmPos5 poPos);
    }
}
