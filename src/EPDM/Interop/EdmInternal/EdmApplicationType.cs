/*
 * Lists application types as int-backed values, numbered from zero in declaration order.
 */
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	public enum EdmApplicationType
	{
		Edmat_None,
		Edmat_PDM,
		Edmat_PDM_RefreshCacheOnLogin,
		Edmat_Archive,
		Edmat_API,
		Edmat_Web2,
		Edmat_WebAPI,
	}
}
