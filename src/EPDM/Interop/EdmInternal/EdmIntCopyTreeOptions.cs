using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	/// <summary>
	/// This struct uses 2-byte packing, and each flag is a short rather than a bool. Together these
	/// keep the native size at 10 bytes.
	/// </summary>
	[Guid("07D75822-6B42-41E5-B516-5414220F296E")]
	[StructLayout(LayoutKind.Sequential, Pack = 2)]
	[TypeIdentifier("4FF62F1F-3196-4FF1-953A-CD54F927578F", "EPDM.Interop.EdmInternal.EdmIntCopyTreeOptions")]
	public struct EdmIntCopyTreeOptions
	{
		public short mbIncludeDrawings;
		public short mbUseLatestVersion;
		public short mbPreserveRelativePath;
		public short mbIncludeSimulation;
		public short mbIncludeSubfolders;
	}
}
