/*
 * Zero-based item, reference-direction and upload file kinds; Folder and Part are 0.
 */
namespace EPDMCompanionMVC.Utilities
{
  public enum ItemType
  {
    Folder,
    File
  }

  public enum ReferenceType
  {
    Parents,
    Children
  }

  public enum UploadFileType
  {
    Part,
    Assembly,
    Drawing,
    Other
  }
}
