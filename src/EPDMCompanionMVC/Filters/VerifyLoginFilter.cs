/*
 * Action filter that lets a request through only when the current user is a VaultPrincipal; any
 * other request is handed to BaseController.UnauthenticatedRequest.
 */
using EPDMCompanionMVC.Controllers;
using EPDMCompanionMVC.Models;
using System.Web.Mvc;

namespace EPDMCompanionMVC.Filters
{
    public class VerifyLoginFilter : ActionFilterAttribute
    {
        public string Controller { get; private set; }

        public VerifyLoginFilter(string controller)
        {
            this.Controller = controller;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            if (filterContext.HttpContext.User is VaultPrincipal == false)
            {
                // The filter context is passed on so the handler can set what is returned for this
                // request; requests with a VaultPrincipal continue untouched.
                BaseController.UnauthenticatedRequest(filterContext);
            }
        }
    }    
}
