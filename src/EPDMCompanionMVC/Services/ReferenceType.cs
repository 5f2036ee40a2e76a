/*
 * Parents-or-Children enum; Utilities.ReferenceType has the same members, so code importing both
 * namespaces must qualify the name.
 */
namespace EPDMCompanionMVC.Services {
	using System.Web;
	using EPDM.Interop.epdm;
	using EPDM.Interop.EdmInternal;
	using Microsoft.Win32;
	using System.Windows.Forms;
	using System.Net.Http;
	using Newtonsoft.Json;
	using EPDMCompanionMVC.Utilities;
	using Newtonsoft.Json.Serialization;
	using System.Security.Cryptography;

	public enum ReferenceType
	{
		Parents,
		Children
	}
}
