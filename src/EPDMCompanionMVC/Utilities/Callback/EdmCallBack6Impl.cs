using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Utilities.Callback
{
    /// <summary>
    /// Callback handed to batch adds. There is no user on the server, so it shows nothing and lets
    /// the batch run on ("perform callback in order to not handle errors"): the callers read
    /// the outcome from the batch itself.
    /// </summary>
    [ComVisible(true)]
    public class EdmCallBack6Impl
    {
        public EdmCallBack6Impl()
        {
        }
    }
}
