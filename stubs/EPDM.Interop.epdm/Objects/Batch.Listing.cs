// Stand-in for the vault client API: the batch listing utility (column values of files and folders).
using System;
using EPDM.Interop.EdmInternal;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BatchList / EdmUtil_BatchListing. Both listing interfaces' forms of AddFile and
    // CreateListEx are implemented.
    internal class BatchListingObject : IEdmBatchListing2, IEdmBatchListing4, IEdmBatchListingInternal
    {
        private readonly EdmVault5Class vault;

        public BatchListingObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public bool LocalizeDefaultColumns
        {
            get { throw Todo.NotDone(); }
        }

        public void AddFile(string bsFilePath, DateTime oFileDate, int lParam, int lEdmListFileFlags)
        {
            throw Todo.NotDone();
        }

        public void AddFile(object oFilePathOrID, DateTime oFileDate)
        {
            throw Todo.NotDone();
        }

        public void AddFileCfg(int lFileID, DateTime oFileDate, int lParam, string bsConfiguration, int lEdmListFileFlags)
        {
            throw Todo.NotDone();
        }

        public void AddFolder(int lFolderID, int lParam, int lFlags)
        {
            throw Todo.NotDone();
        }

        public void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, ref EdmListCol[] ppoColumns, object poAux)
        {
            throw Todo.NotDone();
        }

        public void CreateListEx(string bsColumnSetName, int lEdmCreateListExFlags, out EdmListCol[] ppoColumns)
        {
            throw Todo.NotDone();
        }

        public void GetFiles(ref EdmListFile[] ppoFiles)
        {
            throw Todo.NotDone();
        }

        public void GetFiles2(out EdmListFile2[] ppoFiles)
        {
            throw Todo.NotDone();
        }

        public void GetFolders(out EdmListFolder[] ppoFolders)
        {
            throw Todo.NotDone();
        }
    }
}
