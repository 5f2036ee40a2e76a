// Stand-in for the vault client API: search. Results end with null.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("9EBC65EA-322A-4ED4-809F-EE7201A1DB93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmSearch5
    {
        int StartFolderID { get; set; }
        IEdmSearchResult5 GetFirstResult();
        IEdmSearchResult5 GetNextResult();
    }

    [ComImport, Guid("0D55EDE0-D4FE-42A5-85CD-C4307D019FFA"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmSearch6 : IEdmSearch5
    {
        bool FindFiles { set; }
        bool FindFolders { set; }
        bool FindLockedFiles { set; }
        bool FindUnlockedFiles { set; }
        bool Recursive { set; }
        void AddVariable(ref object poVarIDorName, ref object poValue);
        void Clear();
        void SetToken(EdmSearchToken eToken, object oValue);
    }

    [ComImport, Guid("8E567BE4-21B2-42FD-AEFF-687D1500EB93"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmSearch9 : IEdmSearch6
    {
        void AddMultiVariableCondition(string[] pbsVariableNames, string bsValue);
    }

    // Not an IEdmObject5: the product code has overload pairs for both.
    [ComImport, Guid("684323CA-734C-478C-BE70-54BAD326029E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmSearchResult5
    {
        int ID { get; }
        string Name { get; }
        EdmObjectType ObjectType { get; }
        object FileDate { get; }
        int FileSize { get; }
        int LockedByUserID { get; }
        string LockedByUserName { get; }
        int ParentFolderID { get; }
        string Path { get; }
        string StateName { get; }
        int Version { get; }
    }

    [ComImport, Guid("2C4D294B-AB4A-47F1-AFC3-9F78F8B955D4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmSearchResult6 : IEdmSearchResult5
    {
        long FileSize2 { get; }
    }
}
