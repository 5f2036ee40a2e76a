/*
 * Declares a vtable-bound COM interface on a vault file: size and date, versions, configuration,
 * transitions and counts looked up by document, folder or version number, plus BOM view switches
 * and flags. Slots follow declaration order and the DispIds play no part in binding, so members
 * must not be reordered or removed; a failing HRESULT surfaces as a COMException.
 */
namespace EPDM.Interop.EdmInternal
{
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;
  
  [Guid("78A28FC1-ECEC-4556-8516-F4DF49D6825E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport()]
  public interface IEdmFileInternal
  {
    /// <summary>
    /// The size comes back as a 64-bit integer and the date as a VARIANT boxed in object.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    void InternalGetFileSizeAndDate(
        out long plSize, 
        [MarshalAs(UnmanagedType.Struct)]
        out object poFileDate);
    [MethodImpl(MethodImplOptions.InternalCall)]
    int IntGetHighestAccessibleVersion([In] [MarshalAs(UnmanagedType.I4)] int lParentFolderID);

    /// <summary>
    /// The getter and setter take two consecutive slots, getter first; bool marshals as
    /// VARIANT_BOOL by default on COM interfaces.
    /// </summary>
    [DispId(3)]
    bool ToolboxPart { [MethodImpl(MethodImplOptions.InternalCall)] get; [MethodImpl(MethodImplOptions.InternalCall)] [param: In] set; }

    [DispId(4)]
    bool SetBOMViewPartsOnly { [MethodImpl(MethodImplOptions.InternalCall)] set; }

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string IntGetActiveConfiguration([In, MarshalAs(UnmanagedType.I4)] int lVersion);
    [MethodImpl(MethodImplOptions.InternalCall)]
    void GetAvailableTransitions([In] [MarshalAs(UnmanagedType.I4)] int lDocID, [In] [MarshalAs(UnmanagedType.I4)] int lFolderID, [Out][MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_VARIANT)] out object[] ppoTransitions);
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetCutlistTypeID([In, MarshalAs(UnmanagedType.I4)] int lDocumentID);
    [MethodImpl(MethodImplOptions.InternalCall)]
    int GetSharedCount([In, MarshalAs(UnmanagedType.I4)] int lDocumentID);

    [DispId(9)]
    bool SetBOMViewFlattened { [MethodImpl(MethodImplOptions.InternalCall)] set; }
    
    [DispId(10)]
    int HighestReadableVersion { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>
    /// DateTime marshals from an OLE DATE by default.
    /// </summary>
    [DispId(11)]
    DateTime LastTransitionDate { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    }
}
