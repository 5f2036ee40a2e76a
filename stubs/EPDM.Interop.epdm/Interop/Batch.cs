// Stand-in for the vault client API: the batch utilities made by IEdmVault7.CreateUtility.
using System;
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm
{
    [ComImport, Guid("FF0FE27D-7DB9-4BC1-AC67-C230DA83435F"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchAdd2
    {
        int AddFileFromPath(string bsLocalFilePath, int lDestFolderID, int lParam, string bsNewName, int lEdmAddFlags);
        int CommitAdd(int hParentWnd, ref EdmFileInfo[] ppoRetFiles, int lEdmBatchAddFlags, object poCallback);
    }

    /// <summary>
    /// IEdmBatchChangeState3 is empty in this stub. In the real API, AddFile, CreateTree and
    /// ChangeState come from the base IEdmBatchChangeState, so every later version offers them.
    /// Here they are declared only from IEdmBatchChangeState4 on, so a cast to
    /// IEdmBatchChangeState3 gives no usable member.
    /// </summary>
    [ComImport, Guid("5DAA677D-FD7E-42A9-B9E9-6D57C534A40A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchChangeState3
    {
    }

    [ComImport, Guid("EC75F311-B400-491D-BDA5-F7DBC8FA431C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchChangeState4 : IEdmBatchChangeState3
    {
        string Comment { set; }
        void AddFile(int lFileID, int lFolderID);
        bool CreateTree(string bsTransition);
        bool CreateTreeForRevoke(string bsTransition);
        void ChangeState(int hParentWnd, EdmCallback poCallback);
        void ChangeState2(int hParentWnd, string bsPasswd, EdmCallback poCallback);
    }

    [ComImport, Guid("1880BB3B-F859-4E8E-9304-1B7100A01EF4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchChangeState5 : IEdmBatchChangeState4
    {
        void IncludeParentsForRevokeTree(bool bInclude);
    }

    // Progress callback passed to ChangeState/ChangeState2.
    [ComImport, Guid("441B3473-A9AF-4C28-8A87-BC6A893E861B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface EdmCallback
    {
    }

    [ComImport, Guid("0AC32B43-BB7F-4BF1-A58D-81B492A5C00A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchDelete
    {
        void AddFileByID(int lFileID, int lFolderID);
        void AddFolder(string bsFolderPath);
        void ComputePermissions(bool bShowDlg, object poCallback);
        void CommitDelete(int hParentWnd, object poCallback);
    }

    [ComImport, Guid("5155687F-FF3F-44EC-B8C4-BBF41710748D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchGet
    {
        void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection);
        void AddSelectionEx(EdmVault5 poVault, int lFileID, int lFolderID, object oVersionNo);
        void CreateTree(int hParentWnd, int lEdmGetCmdFlags);
        void GetFiles(int hParentWnd, object poCallback);
    }

    [ComImport, Guid("332142A2-CB06-4709-BCB1-41C63BE46EB4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchUnlock
    {
        string Comment { set; }
        void AddSelection(EdmVault5 poVault, ref EdmSelItem[] ppoSelection);
        void CreateTree(int hParentWnd, int lEdmUnlockBuildTreeFlags, object poCallback);
        void UnlockFiles(int hParentWnd, object poCallback);
    }

    [ComImport, Guid("B46BCC32-AC1A-4F9F-A093-46C92E4ED966"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchUpdate2
    {
        void SetVar(int lFileID, int lVariableID, ref object poValue, string bsConfiguration, int lEdmBatchFlags);
        int CommitUpdate(out EdmBatchError2[] ppoErrors, object poCallback);
    }

    [ComImport, Guid("32530057-C870-43E6-B7DE-33D6E6972BE6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchListing2
    {
        void AddFile(string bsFilePath, DateTime oFileDate, int lParam, int lEdmListFileFlags);
        void AddFileCfg(int lFileID, DateTime oFileDate, int lParam, string bsConfiguration, int lEdmListFileFlags);
        void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, ref EdmListCol[] ppoColumns, object poAux);
        void GetFiles(ref EdmListFile[] ppoFiles);
    }

    // Its AddFile/CreateListEx differ from IEdmBatchListing2's (arity, out instead of ref).
    [ComImport, Guid("11084D5A-52E4-4362-A743-CE47CCC5F77A"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmBatchListing4 : IEdmBatchListing2
    {
        void AddFile(object oFilePathOrID, DateTime oFileDate);
        void AddFolder(int lFolderID, int lParam, int lFlags);
        void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, out EdmListCol[] ppoColumns);
        void GetFiles2(out EdmListFile2[] ppoFiles);
        void GetFolders(out EdmListFolder[] ppoFolders);
    }

    [ComImport, Guid("4E507589-353D-46B8-87C0-20F7230AB6DD"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmClearLocalCache
    {
        void AddFileByPath(string bsFilePath);
        void CommitClear(object poCallback);
    }
}
