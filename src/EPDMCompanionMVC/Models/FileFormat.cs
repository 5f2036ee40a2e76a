/*
 * File kinds numbered from zero; Undefined and Unsupported come last.
 */
namespace EPDMCompanionMVC.Models
{
  public enum FileFormat
  {
	  OutsideIn,
		SolidWorks,
		Image,
		Text,
		Html,
		Video,
		eDrawing,
    Inventor,
    WebGLSupported,
    Undefined,
    Unsupported

	}
}
