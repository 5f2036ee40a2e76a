/*
 * Two zero-based enums: a file list's data source and its layout.
 */
using System.Web;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models.WebApi;

namespace EPDMCompanionMVC.Models
{
	public enum FileListDataType {
		Path,
		File,
		Search
	};

	public enum FileListViewType
	{
		Web,
		Mobile
	};
}
