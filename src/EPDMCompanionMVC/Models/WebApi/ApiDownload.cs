using EPDM.Interop.epdm;

using System.Web;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Models.WebApi
{
}
