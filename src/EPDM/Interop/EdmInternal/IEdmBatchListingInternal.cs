using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	/// <summary>
	/// The members and their order must mirror the COM vtable.
	/// </summary>
	[ComImport()]
	[Guid("5D5549B4-2DC4-47EC-8CD9-B306E730C620")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEdmBatchListingInternal
	{
		[DispId(2)]
		bool LocalizeDefaultColumns
		{
			// The body is supplied by the runtime through COM, so no managed implementation
			// exists.
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
			get;
		}
	}
}
