/*
 * Declares a struct that pairs a displayed value with an alias value. It uses sequential layout
 * with 4-byte packing, and both strings marshal as COM BSTRs.
 */
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	[Guid("07EBF503-63F3-4AC5-BE1B-A1B466042B72")]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct CardListValuesInfo
	{
		[MarshalAs(UnmanagedType.BStr)]
		public string mbsDisplayedValue;
		[MarshalAs(UnmanagedType.BStr)]
		public string mbsAliasValue;
	}
}
