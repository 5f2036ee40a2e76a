// Stand-in for the Windows sign-in the web server does for /WinAuth (absent under Mono): takes the user from
// the Authorization header ("Negotiate <base64 of DOMAIN\user>") and
// answers a 401 with "WWW-Authenticate: Negotiate", so the app's own challenge handling runs.
// Configure in Web.config: <system.web><httpModules><add name="NegotiateAuth" type="WindowsSignIn.NegotiateAuthModule, WindowsSignIn"/>
using System;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;

namespace WindowsSignIn
{
    public class NegotiateAuthModule : IHttpModule
    {
        public void Init(HttpApplication context)
        {
            context.AuthenticateRequest += OnAuthenticateRequest;
            context.EndRequest += OnEndRequest;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Sets a Windows-style user when the header names one; otherwise leaves the request anonymous.
        /// </summary>
        private static void OnAuthenticateRequest(object sender, EventArgs e)
        {
            HttpContext context = ((HttpApplication)sender).Context;
            string name = GetUserName(context.Request.Headers["Authorization"]);
            if (name == null)
                return;

            IPrincipal user = new GenericPrincipal(new GenericIdentity(name, "Negotiate"), new string[0]);
            context.User = user;
            Thread.CurrentPrincipal = user;
        }

        /// <summary>
        /// A response still 401 at the end of the request carries the challenge, as the web server's
        /// sign-in would add it.
        /// </summary>
        private static void OnEndRequest(object sender, EventArgs e)
        {
            HttpResponse response = ((HttpApplication)sender).Context.Response;
            if (response.StatusCode == 401)
                response.AppendHeader("WWW-Authenticate", "Negotiate");
        }

        /// <summary>
        /// The user name in the header, or null when there is none or it cannot be read.
        /// </summary>
        private static string GetUserName(string header)
        {
            if (string.IsNullOrWhiteSpace(header))
                return null;

            string[] parts = header.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !parts[0].Equals("Negotiate", StringComparison.OrdinalIgnoreCase))
                return null;

            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Trim()));
            }
            catch (FormatException)
            {
                return null;
            }

            string name = decoded.Trim();
            return name.Length > 0 ? name : null;
        }
    }
}
