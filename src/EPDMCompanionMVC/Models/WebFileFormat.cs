using EPDMCompanionMVC.Services;

namespace EPDMCompanionMVC.Models
{
}
