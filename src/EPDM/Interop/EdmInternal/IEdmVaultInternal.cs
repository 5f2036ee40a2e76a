/*
 * Declares a vtable-bound COM interface on a vault with four calls: one taking a string and giving
 * an int through an out parameter, a tree copy of selected items to a folder path, removal of a
 * named file from a cache, and a localized message for a language code and HRESULT.
 */
namespace EPDM.Interop.EdmInternal
{
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;

  [Guid("9CE25CC6-FD56-4663-ACD0-A9E1EBE3720C")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  [ComImport()]
  public interface IEdmVaultInternal
  {
    [MethodImpl(MethodImplOptions.InternalCall)]
    void IntLgf(
        [In] [MarshalAs(UnmanagedType.BStr)] 
        string bsCk, 
        out int plRetVal);

    /// <summary>
    /// The selection travels as a SAFEARRAY of records, so EdmIntSelItem's layout must match the
    /// native record.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    int IntCopyTree(
        [In] [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_RECORD)]
        ref EdmIntSelItem[] ppoSelection,
        [In] [MarshalAs(UnmanagedType.BStr)] 
        string bsDestinationFolderPath, 
        [In] EdmIntCopyTreeOptions oCopyTreeOptions,
        
        [MarshalAs(UnmanagedType.BStr)]
        [Optional, DefaultParameterValue("0")]
        out string pbsOutFileToDownload,

        [Optional, DefaultParameterValue(0)]
        out int plErrCode);

    [MethodImpl(MethodImplOptions.InternalCall)]
    void IntRemoveFileFromSWCache([In, MarshalAs(UnmanagedType.BStr)] string bsFileName);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string IntGetLocalizedErrorMessage([In] int lLangCode, [In] int lHRESULT);
  }
}
