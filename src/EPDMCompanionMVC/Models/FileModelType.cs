/*
 * Entry kinds numbered from zero; NotInternal equals File, both 0.
 */
using EPDM.Interop.EdmInternal;


namespace EPDMCompanionMVC.Models
{
  public enum FileModelType
  {
    File,
    Folder,
    InternalComponent,
    CutListItem,
    ToolboxPart,
    SubParent,
    NotInternal = File
  }

}
