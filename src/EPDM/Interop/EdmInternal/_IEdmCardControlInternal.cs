/*
 * Declares two vtable-bound COM interfaces: one for a card control, with read-only flags, a
 * controlling variable ID and two calls returning arrays, and one that reads a keyed property into
 * a VARIANT. Members bind by declaration order, and failing HRESULTs surface as COMExceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace EPDM.Interop.EdmInternal
{
    [Guid("B713CD83-B11B-4601-A486-1815A4995904")]
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]

    public interface IEdmCardControlInternal
    {
        [DispId(1)]
        bool ControlledByVariable { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(2)]
        int ControlledByVariableID { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// The bool result is the method's retval, and the values come back as a SAFEARRAY of BSTRs
        /// converted to string[].
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool ControlledByVariableList(
            [Out] [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] out string[] pVariableValues);

        [DispId(5)]
        bool TabControlledByUserName { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(6)]
        bool TabControlledByGroupName { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [DispId(7)]
        bool ShowInWeb { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        /// <summary>
        /// Records arrive as a SAFEARRAY of VT_RECORD, so CardListValuesInfo must match the native
        /// record layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool GetCardListValuesInfo(
            [MarshalAs(UnmanagedType.BStr)] [In] string pVariableItems,
            [Out] [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_RECORD)]
            out CardListValuesInfo[] pCardListValues);
    }

    [Guid("9C073981-6C66-4C1A-92DC-6C38EBBDD8E6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComImport]
    public interface IEdmRefItemInternal
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetPropertyInternal([In] [MarshalAs(UnmanagedType.I4)] int lKey, [MarshalAs(UnmanagedType.Struct)] out object poValue);
    }
}
