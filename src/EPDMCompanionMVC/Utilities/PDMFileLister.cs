using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Services;
using FileExtendedInfo = EPDMCompanionMVC.Models.FileExtendedInfo;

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
            FileListModel model = GetFileModelForFile(pdm, path);
            if (!String.IsNullOrEmpty(config))
            {
                model.Config = config;
            }
            data.Models.Add(model);
            if (withColumns)
            {
                // The custom columns come from one batch listing, as for the transitions list.
                IEdmBatchListing4 batchListing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                batchListing.AddFile(model.Path.Replace("/", "\\"), model.Modified, 0, 0);
                var info = new Dictionary<string, FileExtendedInfo> { { FileExtendedInfo.GenerateKey(model), new FileExtendedInfo { Id = model.Id, Model = model } } };
                ExtendedInfoService.GetCustomColumnData(pdm, data, info, batchListing, null);
            }
        }

        /// <summary>
        /// The model of the file at a vault-relative path, as seen in the folder it was found in.
        /// </summary>
        public static FileListModel GetFileModelForFile(PDM pdm, string path)
        {
            IEdmFolder5 folder;
            IEdmFile5 file = pdm.Vault.GetFileFromPath(pdm.Vault.GetLocalVaultPath(path), out folder);
            if (file == null)
            {
                throw new PDMException(LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound"), new FileNotFoundException(path));
            }
            if (!folder.HasRightsEx((int)EdmRightFlags.EdmRight_See, 0))
            {
                throw new PDMException(LocalizationManager.GetLocalizedString("Errors.ActionNotAllowed"), new UnauthorizedAccessException(path));
            }
            return new FileListModel(pdm, file, folder);
        }

        /// <summary>
        /// Appends the models of the pager's page of a folder's contents to models.
        /// </summary>
        public static void GetFileObjectsForPath(PDM pdm, FileListData data, string folderPath, List<FileListModel> models, PagerInfo pager, bool recursive)
        {
            IEdmFolder5 folder = pdm.Vault.GetFolderFromPath(pdm.Vault.GetLocalVaultPath(folderPath));
            if (folder == null)
            {
                throw new PDMException(LocalizationManager.GetLocalizedString("Errors.VaultFolderNotFound"), new DirectoryNotFoundException(folderPath));
            }
            var found = new List<FileListModel>();
            AddFiles(pdm, folder, found, recursive);
            // Sorted on the column whose title the pager names (the name by default).
            Func<FileListModel, object> key = m => m.Name;
            if (pager.Sort == LocalizationManager.GetLocalizedString("Columns.Modified")) key = m => m.Modified;
            else if (pager.Sort == LocalizationManager.GetLocalizedString("Columns.Size")) key = m => m.Size;
            else if (pager.Sort == LocalizationManager.GetLocalizedString("Columns.Version")) key = m => m.Version;
            else if (pager.Sort == LocalizationManager.GetLocalizedString("Columns.State")) key = m => m.State.Name;
            IEnumerable<FileListModel> sorted = pager.Ascending ? found.OrderBy(key) : found.OrderByDescending(key);
            if (pager.ItemsPerPage > 0)
            {
                sorted = sorted.Skip(Math.Max(0, pager.Page) * pager.ItemsPerPage).Take(pager.ItemsPerPage);
            }
            data.TotalModelCount = found.Count;
            models.AddRange(sorted);
        }

        // The models of the files the user may see in a folder (and below it when recursive).
        private static void AddFiles(PDM pdm, IEdmFolder5 folder, List<FileListModel> models, bool recursive)
        {
            object[] items;
            ((IEdmVaultInternal2)pdm.Vault).BrowseFolder(folder.ID, out items);
            bool canSee = folder.HasRightsEx((int)EdmRightFlags.EdmRight_See, 0);
            foreach (object item in items ?? new object[0])
            {
                if (item is IEdmFile5 && canSee)
                {
                    models.Add(new FileListModel(pdm, (IEdmFile5)item, folder));
                }
                else if (item is IEdmFolder5 && recursive)
                {
                    AddFiles(pdm, (IEdmFolder5)item, models, true);
                }
            }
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
