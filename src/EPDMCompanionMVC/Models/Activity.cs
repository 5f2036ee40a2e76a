using System.Web;

namespace EPDMCompanionMVC.Models
{
}
