/*
 * Route handler that returns a new STAThreadHelper built from the request context of each request
 * routed through it.
 */
using System;

namespace EPDMCompanionMVC.Helpers
{
    public class STAThreadRouteHelper : System.Web.Routing.IRouteHandler
    {
        public System.Web.IHttpHandler GetHttpHandler(System.Web.Routing.RequestContext requestContext)
        {
            // A null request context is rejected before any handler is created.
            if (requestContext == null)
                throw new ArgumentNullException("requestContext");

            return new STAThreadHelper(requestContext);
        }        
    }
}
