using EPDMCompanionMVC.Models;
using System.Web;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Models.WebApi
{
}
