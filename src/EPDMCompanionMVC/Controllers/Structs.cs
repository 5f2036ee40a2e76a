/*
 * Two zero-based enums: file view layouts and not-editable reasons.
 */
namespace EPDMCompanionMVC.Controllers
{
  public enum FileView
  {
    Details,
    Tiles
  }

  public enum NotEditableReasons
  {
    Elsewhere,
    InOtherFolder,
    EditNotAllowed
  }

}
