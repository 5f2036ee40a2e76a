using System;
using System.Collections.Generic;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;

namespace EPDMCompanionMVC.Utilities
{
    /// <summary>
    /// Builds FileListModel objects for files, folder contents and references.
    /// </summary>
    public static class PDMFileLister
    {
        /// <summary>
        /// One page of a folder listing: 0-based page, page size, sort column (localized
        /// caption) and direction.
        /// </summary>
        public class PagerInfo
        {
            public PagerInfo(int page, int itemsPerPage, string sort, bool ascending)
            {
                Page = page;
                ItemsPerPage = itemsPerPage;
                Sort = sort;
                Ascending = ascending;
            }

            public int Page { get; private set; }

            public int ItemsPerPage { get; private set; }

            public string Sort { get; private set; }

            public bool Ascending { get; private set; }
        }

        /// <summary>
        /// Fills data.Models with the one model for a vault-relative path and sets data.Model.
        /// withColumns also loads the custom column data. Errors are thrown as PDMException whose
        /// inner exception is FileNotFoundException or UnauthorizedAccessException.
        /// </summary>
        public static void GetFileObjectForFile(PDM pdm, FileListData data, string path, bool withColumns = false, string config = null)
        {
            throw new NotImplementedException();
        }

        public static FileListModel GetFileModelForFile(PDM pdm, string path)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Appends the models of the pager's page of a folder's contents to models.
        /// </summary>
        public static void GetFileObjectsForPath(PDM pdm, FileListData data, string folderPath, List<FileListModel> models, PagerInfo pager, bool recursive)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Children ("contains") or parents ("where used") of a file in a configuration.
        /// </summary>
        public static FileListData GetReferences(PDM pdm, FileListData result, string path, ReferenceType type, string config)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Active configuration and the configuration tabs of a file.
        /// </summary>
        public static void GetOptions(IEdmVault8 vault, string path, ref string config, ref List<string> tabs)
        {
            throw new NotImplementedException();
        }
    }
}
