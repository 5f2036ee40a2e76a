// Stand-in for the vault client API: a file's variables.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        // The configuration is named on each read, so bsCfgName is not kept. A deleted file throws.
        public object GetEnumeratorVariable(string bsCfgName)
        {
            Data(f => f.Id);
            return new EnumeratorVariableObject(vault, id);
        }
    }
}
