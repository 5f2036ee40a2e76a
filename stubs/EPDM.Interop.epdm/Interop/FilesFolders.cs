// Stand-in for the vault client API: files and folders.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("267000B4-5F82-4C71-898F-1B9A4DEF8810"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile5 : IEdmObject5
    {
        int CurrentVersion { get; }
        IEdmState5 CurrentState { get; }
        bool IsLocked { get; }
        string LockPath { get; }
        IEdmUser5 LockedByUser { get; }
        int LockedByUserID { get; }
        string LockedOnComputer { get; }
        IEdmStrLst5 GetConfigurations(ref object poVersion);
        object GetEnumeratorVariable(string bsCfgName);
        void GetFileCopy(int hParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags, string bsNewName);
        IEdmPos5 GetFirstFolderPosition();
        IEdmFolder5 GetNextFolder(IEdmPos5 poPos);
        object GetLocalFileDate(ref object poFolderIDorPath);
        int GetLocalFileSize(ref object poFolderIDorPath);
        string GetLocalPath(int lFolderID);
        int GetLocalVersionNo(ref object poFolderIDorPath);
        object GetReferenceTree(int lProjectID, int lVersion);
        void LockFile(int lParentFolderID, int hParentWnd, int lEdmLockFlags);
        void Refresh();
        void Rename(int hParentWnd, string bsNewName, bool bEvenIfUnlocked);
        void UndoLockFile(int hParentWnd, bool bKeepLocalCopy);
        void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags, object poIEdmRefCallback);
    }

    [ComImport, Guid("E3B3F0F0-AB9C-4159-824F-66533D863FF4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile7 : IEdmFile5
    {
        IEdmBomView GetComputedBOM(object oBomLayoutNameOrID, int lVersionNo, string bsConfiguration, int lEdmBomFlags);
    }

    [ComImport, Guid("53430238-4CAD-4AD5-8DAA-314452A6D74B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile8 : IEdmFile7
    {
        EdmFileType FileType { get; }
    }

    [ComImport, Guid("36B379F0-7061-485D-9137-2411388916E9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile9 : IEdmFile8
    {
        long GetLocalFileSize2(ref object poFolderIDorPath);
    }

    [ComImport, Guid("6C2A08DD-0104-445D-ACF6-1166D349DA8E"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile10 : IEdmFile9
    {
    }

    [ComImport, Guid("7A441C80-5D13-404C-9542-3B45F16D7AFC"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile11 : IEdmFile10
    {
        IEdmObject5 Category { get; }
        bool PrivateStateFile { get; }
    }

    [ComImport, Guid("32337070-0E56-43F1-AB69-7303A662A2D4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile12 : IEdmFile11
    {
        int GetLocalVersionNo2(ref object poFolderIDorPath, out bool pbOverwrittenLatestVersion);
    }

    [ComImport, Guid("C78DECA6-2EBB-4939-966E-06CF962484EE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile13 : IEdmFile12
    {
        void GetDerivedBOMs(out EdmBomInfo[] ppoBoms);
    }

    [ComImport, Guid("C5F00068-5BA0-4951-B26C-128051D5D219"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile15 : IEdmFile13
    {
    }

    [ComImport, Guid("3B0A6A8B-732D-4259-B88F-8CB9309093F6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFile17 : IEdmFile15
    {
        bool HasCutlistItems { get; }
    }

    [ComImport, Guid("42B27292-28C5-47EE-B2CE-D6EF56280A5C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFolder5 : IEdmObject5
    {
        string LocalPath { get; }
        IEdmFolder5 ParentFolder { get; }
        int AddFile(int hParentWnd, string bsLocalPath, string bsNewName, int lEdmAddFlags);
        IEdmFolder5 CreateFolderPath(string bsPath, int hParentWnd);
        void DeleteFile(int hParentWnd, int lFileID, bool bDeleteLocalCopy);
        void DeleteFolder(int hParentWnd, int lFolderID, bool bDeleteLocalCopy);
        object GetCard(string bsExtension);
        int GetCardID(string bsExtension);
        bool HasRightsEx(int lEdmRightFlags, int lStateOrTransitionID);
    }

    [ComImport, Guid("251D4FC6-26B1-496F-A33C-CCAC90550271"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmFolder10 : IEdmFolder5
    {
    }
}
