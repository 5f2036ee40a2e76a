// Stand-in for the vault client API: a file's references and configurations.
using System;
using System.Linq;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        // The configurations of a version (null or 0 = latest), as stored.
        public IEdmStrLst5 GetConfigurations(ref object poVersion)
        {
            int versionNo = poVersion == null ? 0 : Convert.ToInt32(poVersion);
            return new StrLstObject(Data(f => f.GetVersion(versionNo)?.Configurations.ToList()));
        }

        // The version's first stored configuration is its active one ("" when it has none).
        public string IntGetActiveConfiguration(int lVersion)
        {
            return Data(f => f.GetVersion(lVersion)?.Configurations.FirstOrDefault() ?? "");
        }

        public object GetReferenceTree(int lProjectID, int lVersion)
        {
            throw Todo.NotDone();
        }
    }
}
