using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Utilities.Callback
{
    /// <summary>
    /// Callback handed to batch state changes and batch updates. There is no user on the
    /// server, so it shows nothing and lets the batch run on: errors are collected by the
    /// callers from the batch itself.
    /// </summary>
    [ComVisible(true)]
    public class EdmCallbackImpl : EdmCallback
    {
        public EdmCallbackImpl()
        {
        }
    }
}
