/*
 * Carries five 16-bit option values in sequential layout with 2-byte packing. Native code sees
 * them as a 10-byte block in declaration order.
 */
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	[Guid("07D75822-6B42-41E5-B516-5414220F296E")]
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	public struct EdmIntCopyTreeOptions
	{
		public short mbIncludeDrawings;
		public short mbUseLatestVersion;
		public short mbPreserveRelativePath;
		public short mbIncludeSimulation;
		public short mbIncludeSubfolders;
	}
}
