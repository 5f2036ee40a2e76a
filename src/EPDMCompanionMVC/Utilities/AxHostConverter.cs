using stdole;

namespace EPDMCompanionMVC.Utilities
{
	using System.Drawing;
	using System.Windows.Forms;

	/// <summary>
	/// Since AxHost is an abstract class, we need to create a concrete class just for the conversion methods
	/// </summary>
	internal class AxHostConverter : AxHost
	{
		/// <summary>
		/// The base constructor needs a CLSID string; an empty one is passed because no control is
		/// ever hosted, and the private constructor keeps the class from being created.
		/// </summary>
		private AxHostConverter()
			: base(string.Empty)
		{
		}
		public static IPictureDisp ImageToPictureDisp(Image image)
		{
			// GetIPictureDispFromPicture is protected static on AxHost, so only a subclass like
			// this can reach it from outside.
			return (IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
		}
	
		public static Image PictureDispToImage(IPictureDisp pictureDisp)
		{
			return AxHost.GetPictureFromIPicture(pictureDisp);
		}
	}
}
