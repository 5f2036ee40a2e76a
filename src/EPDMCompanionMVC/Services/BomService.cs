using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Models.WebApi;
using EPDMCompanionMVC.Utilities;
using System.Web;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services
{
}
