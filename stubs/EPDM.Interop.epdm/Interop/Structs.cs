// Stand-in for the vault client API: the records it exchanges.
using System;

namespace EPDM.Interop.epdm
{
    public struct EdmSelItem
    {
        public int mlDocID;
        public int mlProjID;
    }

    public struct EdmViewInfo
    {
        public string mbsVaultName;
    }

    public struct EdmFileInfo
    {
        public int mlFileID;
        public int mlFolderID;
        public string mbsPath;
    }

    public struct EdmBatchError2
    {
        public int mlErrorCode;
        public int mlVariableID;
    }

    public struct EdmListCol
    {
        public string mbsCaption;
        public EdmColType meColType;
        public EdmVariableType meVarType;
        public int mlEdmListColFlags;
        public int mlVariableID;
        public int mlWidth;
    }

    public struct EdmListFile
    {
        public object moColumnData;
    }

    public struct EdmListFile2
    {
        public int mlFileID;
        public object moColumnData;
    }

    public struct EdmListFolder
    {
        public int mlFolderID;
        public object moColumnData;
    }

    public struct EdmHistoryItem
    {
        public int mlFileID;
        public DateTime moDate;
    }

    public struct EdmHistoryItem2
    {
        public string mbsComment;
        public string mbsDetails;
        public string mbsUserName;
        public int meType;
        public int mlVersion;
        public DateTime moDate;
    }

    public struct EdmGetVarData
    {
        public int mlDateFmt;
    }

    public struct EdmFolderPermission
    {
        public int mlEdmRightFlag;
    }

    public struct EdmStatePermission
    {
        public int mlEdmRightFlag;
        public int mlStateID;
    }

    public struct EdmChangeStateTransitionInfo
    {
        public short mbIsRevoke;
        public int mlCommitsNum;
        public int mlRequiredNum;
        public string moDescription;
        public string moIcon;
        public string moName;
    }

    public struct EdmBomColumn
    {
        public string mbsCaption;
        public EdmBomColumnType meType;
        public int mlColumnID;
        public int mlFlags;
        public int mlVariableID;
    }

    public struct EdmBomInfo
    {
        public string mbsBomName;
        public EdmBomType meType;
        public int mlBomID;
    }

    public struct EdmBomLayout2
    {
        public string mbsLayoutName;
        public EdmBomType meType;
        public int mlLayoutID;
    }

    public struct EdmBomDefaultSetting
    {
        public int mlBomDisplayType;
        public int mlBomRefVersion;
    }
}
