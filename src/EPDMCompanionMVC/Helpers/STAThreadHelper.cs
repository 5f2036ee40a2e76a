using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.SessionState;

namespace EPDMCompanionMVC.Helpers
{
    /// <summary>
    /// Runs an MVC request on a single-threaded apartment thread, as the vault's COM objects
    /// need, with the request's session state. The request thread waits for it.
    /// </summary>
    public class STAThreadHelper : IHttpHandler, IRequiresSessionState
    {
        private readonly RequestContext requestContext;

        public STAThreadHelper(RequestContext requestContext)
        {
            if (requestContext == null)
                throw new ArgumentNullException("requestContext");

            this.requestContext = requestContext;
        }

        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            ExceptionDispatchInfo failure = null;
            var principal = Thread.CurrentPrincipal;
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;

            var thread = new Thread(() =>
            {
                HttpContext.Current = context;
                Thread.CurrentPrincipal = principal;
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
                try
                {
                    // MvcHandler finds the controller from the route data and executes it.
                    IHttpHandler handler = new MvcHandler(requestContext);
                    handler.ProcessRequest(context);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    HttpContext.Current = null;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            thread.Join();

            // Errors surface on the request thread, so ASP.NET's error handling sees them.
            failure?.Throw();
        }
    }
}
