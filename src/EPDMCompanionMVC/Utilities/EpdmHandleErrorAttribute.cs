/*
 * MVC exception filter that writes one log entry per unhandled exception, with session, user and
 * vault context, then hands the exception to the standard HandleErrorAttribute handling. Before
 * that, it stores a generic user-facing message in the exception's Data under ERROR_MESSAGE_KEY
 * unless one is already there.
 */
namespace EPDMCompanionMVC.Utilities
{
    using EPDMCompanionMVC.Models;
    using System;
    using System.Web.Mvc;

    public class EpdmHandleErrorAttribute : HandleErrorAttribute
    {
        /// <summary>
        /// Key to be used to display PDM error messages in TempData.
        /// </summary>
        public const string ERROR_MESSAGE_KEY = "PdmMessage";

        /// <summary>
        /// Called when [exception].
        /// </summary>
        /// <param name="filterContext">The filter context.</param>
        /// <exception cref="System.ArgumentNullException"></exception>
        public override void OnException(ExceptionContext filterContext)
        {
            if (filterContext == null)
            {
                throw new ArgumentNullException("filterContext in EpdmHandleErrorAttribute was null");
            }

            // Stays empty without a session "pdm" object or its Vault; a vault that is not logged
            // in gets a placeholder text instead of its name.
            string vaultName = string.Empty;
            if (filterContext.RequestContext != null)
            {
                PDM pdm = filterContext.RequestContext.HttpContext.Session["pdm"] as PDM;
                if (pdm != null)
                {
                    if (pdm.Vault != null)
                    {
                        if (pdm.Vault.IsLoggedIn)
                        {
                            vaultName = pdm.Vault.Name;
                        }
                        else
                        {
                            vaultName = "{User Not Logged In to Vault}";
                        }
                    }
                }
            }

            string userName = string.Empty;
            if (filterContext.RequestContext != null)
            {
                // Vault principals supply their Username; any other principal falls back to
                // Identity.Name.
                if (filterContext.HttpContext.User is IVaultPrincipal)
                {
                    userName = (filterContext.HttpContext.User as IVaultPrincipal).Username;
                }
                else
                {
                    userName = filterContext.HttpContext.User.Identity.Name;
                }
            }

            // Example: an exception thrown in a method named Open under a controller of type
            // X.Controllers.FilesController gives the source "X.Controllers.FilesController.Open".
            var controllerName = filterContext.Controller.GetType().ToString();
            // TargetSite can be null, for example on exceptions rethrown from some dynamic code; the
            // source then ends with the controller name and a dot.
            var source = string.Format("{0}.{1}", controllerName, filterContext.Exception.TargetSite?.Name);
            var message = filterContext.Exception.Message;

            Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Error, source, message)
            {
                Exception = filterContext.Exception,
                SessionId = filterContext.HttpContext.Session.SessionID,
                UserName = userName,
                VaultName = vaultName
            });

            // Exception.Data.Add throws on a duplicate key; checking first also keeps any message
            // the throwing code already put there.
            if (!filterContext.Exception.Data.Contains(ERROR_MESSAGE_KEY))
            {
                filterContext.Exception.Data.Add(ERROR_MESSAGE_KEY, "An error has occurred and was logged. Please try again.");
            }

            // Logging runs first, so an entry is written whatever the base class then does with
            // the exception.
            base.OnException(filterContext);
        }
    }
}
