using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models.WebApi;

using System.Web;
using EPDMCompanionMVC.Models;

namespace EPDMCompanionMVC.Services {
}
