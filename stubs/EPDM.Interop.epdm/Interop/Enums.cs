// Stand-in for the vault client API: its enumerations. Values follow the numbers the product code
// mixes in as literals; where the code fixes none, the stand-in's own objects agree with these.
namespace EPDM.Interop.epdm
{
    public enum EdmObjectType
    {
        EdmObject_Unknown = 0,
        EdmObject_File = 1,
        EdmObject_Folder = 2,
        EdmObject_User = 3,
        EdmObject_UserGroup = 4,
        EdmObject_Variable = 5,
        EdmObject_Card = 6,
        EdmObject_CardControl = 7,
        EdmObject_Workflow = 8,
        EdmObject_State = 9,
        EdmObject_Transition = 10,
        EdmObject_BOM = 11
    }

    public enum EdmUtility
    {
        EdmUtil_BatchUpdate = 1,
        EdmUtil_History = 2,
        EdmUtil_BatchChangeState = 3,
        EdmUtil_BomMgr = 4,
        EdmUtil_VariableMgr = 5,
        EdmUtil_Var = 5,
        EdmUtil_BatchUnlock = 6,
        EdmUtil_BatchList = 7,
        EdmUtil_BatchListing = 7,
        EdmUtil_BatchGet = 12,
        // The product code asks for these three by number only.
        EdmUtil_BatchAdd = 16,
        EdmUtil_ClearLocalCache = 19,
        EdmUtil_BatchDelete = 20
    }

    public enum EdmVariableType
    {
        EdmVarType_NoType = 0,
        EdmVarType_Text = 1,
        EdmVarType_Int = 2,
        EdmVarType_Float = 3,
        EdmVarType_Date = 4,
        EdmVarType_Bool = 5,
        // Other names the code uses for the same types.
        EdmType_Date = 4,
        EdmType_Bool = 5,
        EdmVar_Date = 4,
        EdmVariable_Integer = 2,
        EdmVariable_Double = 3,
        EdmVariable_Date = 4
    }

    public enum EdmCardControlType
    {
        EdmCardControl_EditableText = 1,
        EdmCardControl_Checkbox = 2,
        EdmCardControl_RadioButton = 3,
        EdmCardControl_ComboBox = 4,
        EdmCardControl_EditDropdown = 5,
        EdmCardControl_EditableCombobox = 6,
        EdmCardControl_ListBox = 7,
        EdmCardControl_DateBox = 8,
        EdmCardControl_Frame = 9,
        EdmCardControl_Tab = 10,
        // Other names the code uses for the same kinds.
        EdmCtrl_Edit = 1,
        EdmCtrl_CheckBox = 2,
        EdmCtrl_RadioButton = 3,
        EdmCtrl_Radiobutton = 3,
        EdmCtrl_ComboboxEdit = 6,
        EdmCtrl_Date = 8,
        // Controls without a variable.
        EdmCtrl_Image = 11,
        EdmCtrl_ActionHotspot = 12
    }

    public enum EdmColType
    {
        EdmColType_PI = 0,
        EdmColType_Name = 1,
        EdmColType_Size = 2,
        EdmColType_Date = 3,
        EdmColType_Version = 4,
        EdmColType_State = 6,
        EdmColType_LockedBy = 7,
        EdmColType_LockedIn = 8,
        EdmColType_FoundIn = 9,
        EdmColType_Type = 10,
        EdmColType_Category = 12
    }

    public enum EdmCreateListFlags
    {
        EdmCLF_Columns = 1
    }

    public enum EdmFileType
    {
        EdmFileType_Unknown = 0,
        EdmFileType_SolidWorks_Drawing = 3,
        EdmFileType_Inserted = 4,
        EdmFileType_CutList = 5
    }

    public enum EdmGetCmdFlags
    {
        Egcf_Nothing = 0
    }

    public enum EdmGetFlag
    {
        EdmGet_Refs = 2
    }

    public enum EdmHistoryFlags
    {
        EdmHistFlags_State = 2
    }

    public enum EdmLangCode
    {
        EdmLang_Dflt = 0,
        EdmLang_Cs = 1,
        EdmLang_De = 2,
        EdmLang_Es = 3,
        EdmLang_Fr = 4,
        EdmLang_It = 5,
        EdmLang_Ja = 6,
        EdmLang_Ko = 7,
        EdmLang_Pl = 8,
        EdmLang_Pt = 9,
        EdmLang_Ru = 10,
        EdmLang_Tr = 11,
        EdmLang_Zh = 12,
        EdmLang_Zh_Tw = 13
    }

    public enum EdmRefFlags
    {
        EdmRef_Item = 4
    }

    public enum EdmRefItemProperty
    {
        // The numbers are the ones the product code passes as literals.
        EdmRefProp_ID = 0,
        EdmRefProp_Filename = 2,
        EdmRefProp_LockedOnComputer = 4,
        EdmRefProp_LockedBy = 5,
        EdmRefProp_Path = 7,
        EdmRefProp_LocalVersion = 8,
        EdmRefProp_LatestVersion = 9,
        EdmRefProp_Version = 11,
        EdmRefProp_State = 13,
        EdmRefProp_ErrorCode = 25,
        EdmRefItemProperty_Result = 25,
        EdmRefProp_ErrorMessage = 26,
        EdmRefItemProperty_ResultMessage = 26,
        EdmRefProp_IsApprovalWarning = 30,
        EdmRefProp_ItemType = 32,
        EdmRefProp_SizeInBytes = 33,
        EdmRefProp_CanGetLatest = 35
    }

    public enum EdmRefItemType
    {
        // 1 and 2 are the literals the product code uses (whole tree, items to check in). The named
        // File items are walked as tree roots (ServiceController), so File = 1.
        EdmRefItemType_File = 1,
        EdmRefItem_Refs = 2,
        EdmRefItemType_Error = 3
    }

    public enum EdmRefType
    {
        EdmRef_File = 1,
        EdmRef_Drawing = 2
    }

    public enum EdmRight
    {
        ERight_View_Computed_BOM = 0x4000,
        ERight_Activate_Computed_BOM = 0x8000
    }

    public enum EdmRightFlags
    {
        EdmRight_See = 0x1
    }

    public enum EdmRightFlags2
    {
        edmRight_ModifyPrivateState = 0x400000,
        edmRight_ReadPrivateData = 0x20000000
    }

    public enum EdmSearchToken
    {
        Edmstk_AllVersions = 1,
        Edmstk_ContentWord = 2
    }

    public enum EdmSysPerm
    {
        EdmSysPerm_ForceCheckinComment = 0x10000,
        EdmSysPerm_ForceStateChangeComment = 0x20000
    }

    public enum EdmSysPerm2
    {
        edmSysPerm_UnlockOthers = 4,
        edmSysPerm_TakeOthersCheckout = 1024
    }

    public enum EdmTransitionType
    {
        EdmTransType_Normal = 0,
        EdmTransType_Parallel = 1,
        EdmTransition_Parallel = 1
    }

    // The product code uses the numbers 0-9 only.
    public enum EdmBomType
    {
    }

    public enum EdmBomColumnType
    {
        EdmBomColumn_FileName = 1,
        EdmBomColumn_Date = 3
    }

    public enum EdmBomFlag
    {
        EdmBf_AsBuilt = 1
    }

    public enum EdmBomCellFlags
    {
        EBCF_DUMMY_COMP = 1
    }
}
