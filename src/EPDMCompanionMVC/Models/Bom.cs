/*
 * Zero-based enums for BOM column, BOM type and view mode; Undefined is the last BomType value.
 */
using System.Web;

namespace EPDMCompanionMVC.Models
{
  public enum BomColumnType
  {
    RefCount, 
    RefCountNoBomQty, 
    FileName
  }

  public enum BomType
  {
    Computed,
    Solidworks,
    Weldment,
    WeldmentCutList,
    Saved,
    Undefined
  }

  public enum BomViewMode
  {
    indented,
    parts,
    topLevel,
    flattened
  }



}
