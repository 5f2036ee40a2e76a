using System.Web;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models.WebApi;
using EPDM.Interop.EdmInternal;

namespace EPDMCompanionMVC.Services.DataCard
{
}
