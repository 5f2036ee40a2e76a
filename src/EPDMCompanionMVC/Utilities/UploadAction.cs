/*
 * Three upload actions numbered from zero; None is 0.
 */
using System.Web;
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;

namespace EPDMCompanionMVC.Utilities
{
  public enum UploadAction
  {
    None,
    Add,
    CheckIn
  }
}
