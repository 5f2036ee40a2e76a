/*
 * Zero-based cut-list, control and model kinds; UpdateTreeItem shares UploadTreeItem's value, 1,
 * so they compare equal.
 */
using EPDM.Interop.epdm;
using System;
using System.Web;

namespace EPDMCompanionMVC.Models
{
  public enum CutListType
  {
    Weldment,
    SolidBody,
    Sheetmetal
  }

	public enum ControlType
	{
		Text,
		Numeric,
		Other,
		Boolean,
		Radio,
    Date
	}


  public enum ModelType
  {
    ListItem, 
    UploadTreeItem,
    DownloadTreeItem,
    UpdateTreeItem = UploadTreeItem
  }

}
