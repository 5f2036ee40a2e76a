// Stand-in for the vault client API: a file's references and configurations.
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        // "@" (the file itself) first, then the configurations of the version asked for (a
        // version number, else the latest).
        public IEdmStrLst5 GetConfigurations(ref object poVersion)
        {
            int versionNo = poVersion is int ? (int)poVersion : 0;
            List<string> names = new List<string> { "@" };
            names.AddRange(Data(f => f.GetVersion(versionNo)?.Configurations ?? new List<string>()).Where(c => c != "@"));
            return new StrLstObject(names);
        }

        // The configuration active when the version was saved; the version's first one when the
        // store names none ("" for a file without configurations).
        public string IntGetActiveConfiguration(int lVersion)
        {
            VersionData version = Data(f => f.GetVersion(lVersion));
            if (version == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
            }
            return version.ActiveConfigurationName ?? "";
        }

        // The top node of the file's reference tree, as found in a folder (its own folder for 0).
        public object GetReferenceTree(int lProjectID, int lVersion)
        {
            int folderId = Data(f => lProjectID != 0 && f.IsIn(lProjectID) ? lProjectID : f.FolderId);
            return new ReferenceObject(vault, id, folderId, lVersion);
        }
    }
}
