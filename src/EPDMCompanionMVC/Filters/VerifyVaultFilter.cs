/*
 * Parameterless action filter that sends requests whose user is not a VaultPrincipal to
 * BaseController.UnauthenticatedRequest.
 */
using EPDMCompanionMVC.Controllers;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Filters
{
    public class VerifyVaultFilter : ActionFilterAttribute
    {
        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.User is VaultPrincipal == false)
            {
                BaseController.UnauthenticatedRequest(filterContext);
            }
        }
    }    
}
