// Stand-in for the vault client API: versions, revisions and history.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("7A827FBD-D515-421C-94C9-37B86CE7C73C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmEnumeratorVersion5
    {
        IEdmPos5 GetFirstVersionPosition();
        object GetNextVersion(IEdmPos5 poPos);
        IEdmVersion5 GetVersion(int lVersionNo);
    }

    [ComImport, Guid("7F918C11-F6B7-4874-B728-5B9FB71D6984"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVersion5
    {
        string Comment { get; }
        object FileDate { get; }
    }

    [ComImport, Guid("63C127DF-8A8F-450D-8657-D97D5A2B163D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmVersion7 : IEdmVersion5
    {
        int VersionNo { get; }
        bool HasRevision { get; }
        IEdmPos5 GetFirstRevisionPosition();
        IEdmRevision5 GetNextRevision(IEdmPos5 poPos);
    }

    [ComImport, Guid("74F8CDB0-7702-4825-8EA6-F504A3CE6736"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmRevision5
    {
        string Name { get; }
    }

    [ComImport, Guid("13638D32-2D8F-4284-B238-AC57FA836B71"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmHistory
    {
        void AddFile(int lFileID);
        void GetHistory(out EdmHistoryItem[] ppoRetHistory, int lEdmHistoryFlags);
    }

    [ComImport, Guid("002070A9-6394-4FC9-A793-070F2D0431EB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmHistory5 : IEdmHistory
    {
        void GetSortedHistory2(ref EdmHistoryItem2[] ppoRetHistory, int lEdmHistoryFlags);
        string GetEventDescription2(ref EdmHistoryItem2 poHistoryItem, EdmLangCode eLanguage);
    }
}
