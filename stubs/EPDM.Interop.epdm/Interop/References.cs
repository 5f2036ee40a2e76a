// Stand-in for the vault client API: reference trees and the result items of batch operations.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("05ECD277-2CBB-4334-B63B-EC39868D8EE0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmReference10
    {
        int EdmRefFlags { get; }
        IEdmFile5 File { get; }
        int FileID { get; }
        string FoundPath { get; }
        bool IsLocked { get; }
        IEdmUser5 LockedByUser { get; }
        string Name { get; }
        int VersionLocal { get; }
        // bsConfigFilter: the configuration whose references are shown ("" = all), for PDMFileLister.GetReferences.
        IEdmPos5 GetFirstChildPosition(ref string pbsProjectName, bool bIsTopLevel, bool bShowExtRefs, int lEdmRefFlags, string bsConfigFilter = "");
        object GetNextChild(IEdmPos5 poPos);
        // "Where used" and the configuration a link names, for PDMFileLister.GetReferences.
        IEdmPos5 GetFirstParentPosition(ref string pbsProjectName, bool bIsTopLevel, int lEdmRefFlags);
        object GetNextParent(IEdmPos5 poPos);
        string ReferencedConfiguration { get; }
    }

    [ComImport, Guid("8B798745-1C0C-43BE-A5BA-C0E77A4D16DB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmRefItem
    {
        void GetProperty(EdmRefItemProperty eProperty, out object poValue);
        void GetRefs(EdmRefType eType, out object[] ppoRefs);
    }

    [ComImport, Guid("BC1F6EF5-6A2B-44EB-90BD-CADB362A676D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmRefItemContainer
    {
        void GetItems(EdmRefItemType eType, out object[] ppoItems);
    }
}
