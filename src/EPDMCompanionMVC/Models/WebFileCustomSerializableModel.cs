using EPDMCompanionMVC.Services;
using System.Web;

namespace EPDMCompanionMVC.Models
{
}
