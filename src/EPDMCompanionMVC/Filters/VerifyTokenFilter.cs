/*
 * Action filter that applies the same VaultPrincipal check as the login filter. The controller
 * name passed to its constructor is stored but is not read by that check.
 */
using EPDMCompanionMVC.Controllers;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Filters
{
    public class VerifyTokenFilter : ActionFilterAttribute
    {
        public string Controller { get; private set; }

        public VerifyTokenFilter(string controller)
        {
            this.Controller = controller;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            // Any user object that is not a VaultPrincipal, including an anonymous user, counts as
            // unauthenticated here.
            if (filterContext.HttpContext.User is VaultPrincipal == false)
            {
                BaseController.UnauthenticatedRequest(filterContext);
            }
        }
    }    
}
