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
            if (!string.IsNullOrEmpty(config))
            {
                model.Config = config;
            }
            data.Models.Add(model);
            data.TotalModelCount = data.Models.Count;
            if (withColumns)
            {
                LoadColumns(pdm, data, model, config);
            }
        }

        public static FileListModel GetFileModelForFile(PDM pdm, string path)
        {
            IEdmFolder5 folder;
            IEdmFile5 file = FindFile(pdm.Vault, path, out folder);
            return new FileListModel(pdm, file, folder);
        }

        /// <summary>
        /// Appends the models of the pager's page of a folder's contents to models.
        /// </summary>
        public static void GetFileObjectsForPath(PDM pdm, FileListData data, string folderPath, List<FileListModel> models, PagerInfo pager, bool recursive)
        {
            IEdmFolder5 folder = pdm.Vault.GetFolder(folderPath);
            List<FileListModel> all = new List<FileListModel>();
            AddFolderContents(pdm, folder, (folderPath ?? "").Replace('\\', '/').Trim('/'), all, recursive);

            // Folders first, then by the pager's column (the name when it names none).
            Func<FileListModel, object> key = GetSortKey(pager == null ? null : pager.Sort);
            IOrderedEnumerable<FileListModel> sorted = all.OrderBy(m => m.Type == FileModelType.Folder ? 0 : 1);
            sorted = pager == null || pager.Ascending ? sorted.ThenBy(key) : sorted.ThenByDescending(key);

            data.TotalModelCount = all.Count;
            if (pager != null && pager.ItemsPerPage > 0)
            {
                models.AddRange(sorted.Skip(Math.Max(0, pager.Page) * pager.ItemsPerPage).Take(pager.ItemsPerPage));
            }
            else
            {
                models.AddRange(sorted);
            }
        }

        /// <summary>
        /// Children ("contains") or parents ("where used") of a file in a configuration.
        /// </summary>
        public static FileListData GetReferences(PDM pdm, FileListData result, string path, ReferenceType type, string config)
        {
            IEdmFolder5 folder;
            IEdmFile5 file = FindFile(pdm.Vault, path, out folder);
            IEdmReference10 top = (IEdmReference10)file.GetReferenceTree(folder.ID, 0);
            string project = "";
            IEdmPos5 pos = type == ReferenceType.Children
                ? top.GetFirstChildPosition(ref project, true, true, 0, config ?? "")
                : top.GetFirstParentPosition(ref project, true, 0);
            HashSet<int> parents = new HashSet<int>();
            while (!pos.IsNull)
            {
                IEdmReference10 node = (IEdmReference10)(type == ReferenceType.Children ? top.GetNextChild(pos) : top.GetNextParent(pos));
                // Where used in a configuration: only the parents that use that configuration;
                // without one, each parent once, whichever of its configurations uses the file.
                if (type == ReferenceType.Parents && (!string.IsNullOrEmpty(config) && config != "@"
                    && !string.IsNullOrEmpty(node.ReferencedConfiguration) && !string.Equals(node.ReferencedConfiguration, config, StringComparison.OrdinalIgnoreCase)
                    || !parents.Add(node.File.ID)))
                {
                    continue;
                }
                IEdmFolder5 nodeFolder = pdm.Vault.GetFolderFromPath(Path.GetDirectoryName(node.FoundPath));
                FileListModel model = new FileListModel(pdm, node, nodeFolder);
                if (type == ReferenceType.Children)
                {
                    model.Config = node.ReferencedConfiguration;
                }
                result.Models.Add(model);
            }
            result.TotalModelCount = result.Models.Count;
            return result;
        }

        /// <summary>
        /// Active configuration and the configuration tabs of a file.
        /// </summary>
        public static void GetOptions(IEdmVault8 vault, string path, ref string config, ref List<string> tabs)
        {
            IEdmFolder5 folder;
            IEdmFile5 file = FindFile(vault, path, out folder);
            IEdmFileInternal fileInternal = file as IEdmFileInternal;
            if (fileInternal != null)
            {
                config = fileInternal.IntGetActiveConfiguration(file.CurrentVersion);
            }
            object version = file.CurrentVersion;
            IEdmStrLst5 names = file.GetConfigurations(ref version);
            IEdmPos5 pos = names.GetHeadPosition();
            while (!pos.IsNull)
            {
                string name = names.GetNext(pos);
                // "@" is the file itself, not a configuration.
                if (name != "@")
                {
                    tabs.Add(name);
                }
            }
        }

        /// <summary>
        /// The file at a vault-relative path and the folder it is in; PDMException with an inner
        /// FileNotFoundException when there is none, or UnauthorizedAccessException when the user
        /// may not see its folder.
        /// </summary>
        private static IEdmFile5 FindFile(IEdmVault8 vault, string path, out IEdmFolder5 folder)
        {
            folder = null;
            IEdmFile5 file = string.IsNullOrEmpty(path) ? null : vault.GetFileFromPath(vault.GetLocalVaultPath(path), out folder);
            if (file == null)
            {
                string message = LocalizationManager.GetLocalizedString("Errors.VaultFileNotFound");
                throw new PDMException(message, new FileNotFoundException(message, path));
            }
            if (!folder.HasRightsEx((int)EdmRightFlags.EdmRight_See, 0))
            {
                string message = LocalizationManager.GetLocalizedString("Errors.ActionNotAllowed");
                throw new PDMException(message, new UnauthorizedAccessException(message));
            }
            return file;
        }

        /// <summary>
        /// The vault's list columns (data.Columns) and the model's values for them (CustomFields).
        /// </summary>
        private static void LoadColumns(PDM pdm, FileListData data, FileListModel model, string config)
        {
            IEdmBatchListing4 listing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
            if (listing == null)
            {
                return;
            }
            listing.AddFileCfg(model.Id, model.Modified, 0, config ?? "", 0);
            CustomColumnSet columns = ExtendedInfoService.GetColumnSet(listing);
            data.Columns = columns.FilteredColumns;
            data.CustomColumnSet = columns;
            IEdmBatchListingInternal listingInternal = listing as IEdmBatchListingInternal;
            if (listingInternal != null)
            {
                data.LocalizeDefaultColumns = listingInternal.LocalizeDefaultColumns;
            }
            EdmListFile2[] files;
            listing.GetFiles2(out files);
            foreach (EdmListFile2 file in files)
            {
                object[] values = file.moColumnData as object[];
                if (values != null)
                {
                    ExtendedInfoService.LoadCustomColumnValues(pdm, new Models.FileExtendedInfo() { Model = model }, ref values, columns);
                }
            }
        }

        /// <summary>
        /// Models of a folder's sub-folders and files (and, when recursive, of everything below).
        /// </summary>
        private static void AddFolderContents(PDM pdm, IEdmFolder5 folder, string folderPath, List<FileListModel> models, bool recursive)
        {
            IEdmVaultInternal2 vaultInternal = pdm.Vault as IEdmVaultInternal2;
            if (vaultInternal == null)
            {
                return;
            }
            object[] items;
            vaultInternal.BrowseFolder(folder.ID, out items);
            foreach (object item in items ?? new object[0])
            {
                IEdmFile5 file = item as IEdmFile5;
                if (file != null)
                {
                    models.Add(new FileListModel(pdm, file, folder));
                }
                else if (item is IEdmFolder5)
                {
                    IEdmFolder5 subFolder = (IEdmFolder5)item;
                    models.Add(new FileListModel(pdm, subFolder, folderPath, null));
                    if (recursive)
                    {
                        AddFolderContents(pdm, subFolder, (folderPath + "/" + subFolder.Name).Trim('/'), models, true);
                    }
                }
            }
        }

        /// <summary>
        /// The model field for a sort column given by its localized caption or its key.
        /// </summary>
        private static Func<FileListModel, object> GetSortKey(string sort)
        {
            if (!string.IsNullOrEmpty(sort))
            {
                if (IsColumn(sort, "Size")) return m => m.Size;
                if (IsColumn(sort, "Modified")) return m => m.Modified;
                if (IsColumn(sort, "Version")) return m => m.Version;
                if (IsColumn(sort, "State") || IsColumn(sort, "CurrentState")) return m => m.State == null ? "" : m.State.Name;
                if (IsColumn(sort, "CheckedOutBy") || IsColumn(sort, "CheckedOut")) return m => m.CheckedOutBy ?? "";
                if (IsColumn(sort, "DaysInState")) return m => m.DaysInState;
                if (IsColumn(sort, "Location")) return m => m.Path;
            }
            return m => m.Name;
        }

        private static bool IsColumn(string sort, string key)
        {
            return string.Equals(sort, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(sort, LocalizationManager.GetLocalizedString("Columns." + key), StringComparison.OrdinalIgnoreCase);
        }
    }
}
