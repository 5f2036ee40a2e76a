/*
 * Carries folder and file IDs to delete with a Destroy flag, plus zero-based sync result kinds.
 */
using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
  public struct DeleteComputeTree
  {
    public int[] FolderIDs;
    public int[] FileIDs;
    public bool Destroy;
  }

  public enum ResultType
  {
    NewOrModified,
    Deleted,
    Moved, 
    Renamed,
    Restored,
    Shared,
    All,
    None
  }
}
