/*
 * Collects COM objects so that Dispose can release all of them together.
 */
namespace EPDMCompanionMVC.Utilities
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    internal class COMReferenceHolder : IDisposable
    {
        private Stack<object> _objStack = new Stack<object>();

        public COMReferenceHolder()
        {
        }

        public object AddReference(object obj)
        {
            // Nulls and objects already held are skipped, so each object is released at most once;
            // the argument is returned so a call can wrap an expression.
            if (obj != null && !this._objStack.Contains(obj))
                this._objStack.Push(obj);
            return obj;
        }

        public void Dispose()
        {
            if (this._objStack.Count > 0)
            {
                foreach (object obj in this._objStack)
                {
                    // Only COM wrappers have a reference count to release; other objects throw.
                    if (obj != null && Marshal.IsComObject(obj))
                        Marshal.ReleaseComObject(obj);
                }
                // Cleared after releasing, so a second Dispose does nothing.
                this._objStack.Clear();
            }
        }
    }
}
