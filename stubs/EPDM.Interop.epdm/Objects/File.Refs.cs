// Stand-in for the vault client API: a file's references and configurations.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public IEdmStrLst5 GetConfigurations(ref object poVersion)
        {
            throw Todo.NotDone();
        }

        public string IntGetActiveConfiguration(int lVersion)
        {
            throw Todo.NotDone();
        }

        public object GetReferenceTree(int lProjectID, int lVersion)
        {
            throw Todo.NotDone();
        }
    }
}
