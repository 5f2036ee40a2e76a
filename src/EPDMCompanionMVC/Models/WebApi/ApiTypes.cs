/*
 * Web API enums; members without a value count on from the previous one.
 */
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Models.WebApi
{
  public enum CheckinType
  {
    /// <summary>
    /// Checkin is therefore 2, and 0 has no name.
    /// </summary>
    InitialCheckin = 1,
    Checkin
  }

  public enum ColType
  {
    Custom = 0,
    StandardOrDefault
  }

  public enum DocumentType
  {
    NoObject,
    NormalDocument, 
    VirtualComponent,
    SavedBOM, 
    Item,
    CutListItem
  }

  public enum LockProjectValues
  {
    Unlock = 2
  }

  public enum ObjectType
  {
    Folder = 0, 
    File,
    /// <summary>
    /// No member has the value 2.
    /// </summary>
    Bom = 3
  }

  public enum VaultType 
  {
    Professional, 
    Standard,
    Invalid
  }
}
