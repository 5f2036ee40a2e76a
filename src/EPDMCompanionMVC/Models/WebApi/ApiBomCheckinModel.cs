using EPDMCompanionMVC.Utilities;
using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
}
