/*
 * Declares Document Manager enums for open results, document types and preview errors, two COM
 * interfaces that return a preview image as bytes, and the stdole picture interface read through
 * IDispatch for its Handle. Enum values are set explicitly.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Web;

namespace SolidWorks.Interop.swdocumentmgr
{
    #region DM API1 Enums

    [Guid("B3373D34-0D7B-4E3B-8458-A84D54ECF47C")]
    public enum SwDmDocumentOpenError
    {
        swDmDocumentOpenErrorNone = 0,
        swDmDocumentOpenErrorFail = 1,
        swDmDocumentOpenErrorNonSW = 2,
        swDmDocumentOpenErrorFileNotFound = 3,
        swDmDocumentOpenErrorFileReadOnly = 4,
        swDmDocumentOpenErrorNoLicense = 5,
        swDmDocumentOpenErrorFutureVersion = 6
    }

    [Guid("46AC2AEE-4EE9-4A29-9966-78300320C0F6")]
    public enum SwDmDocumentType
    {
        swDmDocumentUnknown = 0,
        swDmDocumentPart = 1,
        swDmDocumentAssembly = 2,
        swDmDocumentDrawing = 3
    }

    [Guid("DFE025C8-3F62-4EBF-9DD9-7CE27AF2D2A9")]
    public enum SwDmPreviewError
    {
        swDmPreviewErrorNone = 0,
        swDmPreviewErrorFileOpen = 1,
        swDmPreviewErrorNoPreview = 2,
        /// <summary>
        /// No member has the value 3.
        /// </summary>
        swDmPreviewErrorMakeBmpFail = 4
    }
    #endregion

    #region DM API1 Interfaces

		[ComImport()]
		[Guid("0245EA0B-3622-428B-A7A6-896B512DC2B9")]
		[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		public interface ISwDMDocument11
		{
				/// <summary>
				/// Only this method is declared, so it binds to the first slot after IUnknown's
				/// three; the bytes come back as a VARIANT in object and the outcome in result.
				/// </summary>
				[MethodImpl(MethodImplOptions.InternalCall)]
				[return: MarshalAs(UnmanagedType.Struct)]
        object GetPreviewBitmapBytes(out SwDmPreviewError result);
		}

		/// <summary>
		/// Inherits ISwDMConfiguration8, but COM interop lays out no base slots in the vtable, so the
		/// method is called through IDispatch, by name.
		/// </summary>
		[ComImport()]
		[Guid("278F0A29-F6C5-4D13-AF66-450299BCA3E8")]
		[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
		public interface ISwDMConfiguration9 : ISwDMConfiguration8
		{
      /// <summary>
      /// A failing HRESULT is thrown as a COMException; other outcomes come through result.
      /// </summary>
      [MethodImpl(MethodImplOptions.InternalCall)]
      [return: MarshalAs(UnmanagedType.Struct)]
      object GetPreviewBitmapBytes(out SwDmPreviewError result);
		}


  #endregion
}

namespace stdole
{
    using System;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security;
    using System.Runtime.CompilerServices;

    [ComImport()]
    [Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB")]
    [DefaultMember("Handle")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPictureDisp
    {
        /// <summary>
        /// DispId 0 makes Handle the default value for IDispatch callers, matching DefaultMember
        /// for reflection callers.
        /// </summary>
        [DispId(0)]
        int Handle
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            get;
        }

		}

}
