// Stand-in for the vault client API: a file's variables.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public object GetEnumeratorVariable(string bsCfgName)
        {
            throw Todo.NotDone();
        }
    }
}
