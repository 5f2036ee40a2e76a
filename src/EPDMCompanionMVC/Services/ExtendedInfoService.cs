/*
 * Builds file-list pages from vault items in batches and attaches two kinds of extra data to each
 * item: custom column values read through batch listings, and days in state derived from
 * state-change history. ExtendedInfoRequest gathers raw column data and history into
 * FileExtendedInfo entries via GetCustomColumnData and AggregateHistory, and FillExtendedPage then
 * turns those entries into FileListModel objects. FillPage and FillPageSearch do both steps for a
 * page in one pass. Every path shares the column set stored on the response: the first batch
 * builds it, and later batches only re-create the named list on their own listing. Pages are held
 * in a static cache with a sliding expiry, and a page is dropped once it has been read with Status
 * 1.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;

namespace EPDMCompanionMVC.Services
{
    public partial class ExtendedInfoService
    {
        /// <summary>
        /// Process-wide cache shared by every request, so pages added by one call can be read by
        /// another through their key.
        /// </summary>
        private static MemoryCache Cache = new MemoryCache("ExtendedInfo",null);

        /// <summary>
        /// Stores a page under its own Key. MemoryCache.Add does not replace an entry that already
        /// has that key, so adding a second page with the same Key leaves the first one in place.
        /// </summary>
        public static void AddCachedPage(Models.FileListModelPage page)
        {
            CacheItemPolicy pol = new CacheItemPolicy();
            // Thirty-second sliding window: each read of the entry, including the Cache.Get calls
            // in FillPage and FillPageSearch, restarts the window, so a page stays cached while it
            // is being filled or polled.
            pol.SlidingExpiration = new TimeSpan(0, 0, 30);
            CacheItem cItem = new CacheItem(page.Key, page);
            Cache.Add(cItem, pol);
        }

        /// <summary>
        /// Returns the cached page for a key, or null if it has expired or was never added.
        /// </summary>
        public static Models.FileListModelPage GetCachedPage(string key)
        {
            Models.FileListModelPage page = null;
            try
            {
                CacheItem cItem = Cache.GetCacheItem(key);
                if (cItem != null)
                {
                    page = cItem.Value as Models.FileListModelPage;
                    // Status 1 is what the fill methods set when they finish or record an error,
                    // so a completed page is handed out once and then evicted. Callers that poll
                    // get the finished page on one call and null on the next.
                    if (page.Status == 1)
                        Cache.Remove(key);
                }
            }
            catch (Exception ex)
            {
                // An exception is recorded on the page only if the page was already read from the
                // cache; with no page, the method still returns null.
                if (page != null)
                {
                    page.Status = -1;
                    page.Error = ex.Message;
                }
            }
            return page;
        }


        /// <summary>
        /// Builds the column set from the listing and merges each listed folder's column values
        /// into the shared info dictionary. Entries are keyed by GenerateKey with true for folders
        /// and are created on demand.
        /// </summary>
        public static CustomColumnSet GetFolderCustomColumns(PDM pdm, Dictionary<string, Models.FileExtendedInfo> info, IEdmBatchListing4 batchListing)
        {
            EdmListFolder[] folders = null;
            Models.FileExtendedInfo qinfo;
            int Id;
            string key;

            // GetColumnSet runs CreateListEx on the listing first, and only after that are the
            // folders read, so the folder rows are read after the named column list has been
            // created on this listing.
            CustomColumnSet columns = GetColumnSet(batchListing);
            batchListing.GetFolders(out folders);

            try
            {
                foreach (EdmListFolder folder in folders)
                {
                    Id = folder.mlFolderID;
                    key = Models.FileExtendedInfo.GenerateKey(folder.mlFolderID, true);
                    if (info.ContainsKey(key))
                        qinfo = info[key];
                    else
                    {
                        qinfo = new Models.FileExtendedInfo()
                        {
                            Id = Id
                        };
                        info.Add(key, qinfo);
                    }
                    if (folder.moColumnData != null)
                    {
                        object[] objs = folder.moColumnData as object[];
                        // Model is null for a new entry, so this pass only fills standard-column
                        // slots in objs from the entry's Item. Nothing is added to CustomFields
                        // here.
                        LoadCustomColumnValues(pdm, qinfo, ref objs, columns);
                        qinfo.ColumnData = objs;
                    }
                }
            }
            catch (Exception) { }
            // Any exception inside the loop is swallowed. Folders handled before the failure keep
            // their data, and the column set is still returned.
            return columns;
        }


        /// <summary>
        /// Reads file rows from batchListing and, when a second listing is passed, folder rows from
        /// it. Each row's column data is merged into the info dictionary, keyed by GenerateKey with
        /// false for files and true for folders.
        /// </summary>
        public static void GetCustomColumnData(PDM pdm, Models.FileListResponse response, Dictionary<string, Models.FileExtendedInfo> info, IEdmBatchListing4 batchListing,IEdmBatchListing4 batchListingForFolder = null)
        {
            EdmListFile2[] files = null;
            EdmListFolder[] folders = null;
            Models.FileExtendedInfo qinfo;
            int Id;
            string key;
            // The first batch builds the column set and stores it on the response. Later batches
            // reuse it, so every batch reports the same column layout.
            if (response.Columns == null)
            {
                CustomColumnSet columns = GetColumnSet(batchListing);
                if (columns != null)
                {
                    response.Columns = columns.FilteredColumns;
                    response.CustomColumnSet = columns;
                }
            }
            else
            {
                EdmListCol[] cols = null;
                // When columns already exist on the response, this listing still gets the same
                // named list created before its files are read. The result is discarded because
                // the response already holds the column layout.
                batchListing.CreateListEx(Settings.ColumnSetName, (int)(EdmCreateListFlags.EdmCLF_Columns), out cols);
            }
            batchListing.GetFiles2(out files);
            //Needed when getting folders
            if (batchListingForFolder != null)
            {
                // The folder listing gets the same column treatment as the file listing. Its
                // column set is built only if the file listing did not already set
                // response.Columns.
                if (response.Columns == null)
                {
                    CustomColumnSet columns = GetColumnSet(batchListingForFolder);
                    if (columns != null)
                    {
                        response.Columns = columns.FilteredColumns;
                        response.CustomColumnSet = columns;
                    }
                }
                else
                {
                    EdmListCol[] cols = null;
                    batchListingForFolder.CreateListEx(Settings.ColumnSetName, (int)(EdmCreateListFlags.EdmCLF_Columns), out cols);
                }
                batchListingForFolder.GetFolders(out folders);
            }

            // LocalizeDefaultColumns is taken from the first listing that exposes the internal
            // interface and is not overwritten afterwards.
            if (!response.LocalizeDefaultColumns.HasValue)
            {
                if (batchListing is IEdmBatchListingInternal internalListing)
                {
                    response.LocalizeDefaultColumns = internalListing.LocalizeDefaultColumns;
                }
            }
            try
            {
                // Each file row gets a dictionary entry, reused if present and created otherwise.
                // The dictionary is the caller's, so entries created here outlive this call.
                foreach (EdmListFile2 file in files)
                {
                    Id = file.mlFileID;
                    key = Models.FileExtendedInfo.GenerateKey(file.mlFileID, false);
                    if (info.ContainsKey(key))
                        qinfo = info[key];
                    else
                    {
                        qinfo = new Models.FileExtendedInfo()
                        {
                            Id = Id
                        };
                        info.Add(key, qinfo);
                    }
                    if (file.moColumnData != null)
                    {
                        object[] objs = file.moColumnData as object[];
                        // Uses the column set stored on the response, which may have been built by
                        // an earlier batch's listing.
                        LoadCustomColumnValues(pdm, qinfo, ref objs, response.CustomColumnSet);
                        qinfo.ColumnData = objs;
                    }
                }
            }
            catch (Exception) { }
            // Folder rows are handled in a separate try, so a failure while merging files does not
            // stop the folders from being merged.
            try
            {
                if (folders != null)
                {
                    foreach (EdmListFolder folder in folders)
                    {
                        Id = folder.mlFolderID;
                        key = Models.FileExtendedInfo.GenerateKey(folder.mlFolderID, true);
                        if (info.ContainsKey(key))
                            qinfo = info[key];
                        else
                        {
                            qinfo = new Models.FileExtendedInfo()
                            {
                                Id = Id
                            };
                            info.Add(key, qinfo);
                        }
                        if (folder.moColumnData != null)
                        {
                            object[] objs = folder.moColumnData as object[];
                            LoadCustomColumnValues(pdm, qinfo, ref objs, response.CustomColumnSet);
                            qinfo.ColumnData = objs;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads state-change history for every file added to the history utility and keeps, for
        /// each file ID, the newest date seen. DaysInState is derived from that date.
        /// </summary>
        public static void AggregateHistory(Dictionary<string, Models.FileExtendedInfo> info, IEdmHistory history)
        {
            int Id;
            string key;
            Models.FileExtendedInfo qinfo = null;

            EdmHistoryItem[] items = null;
            history.GetHistory(out items, (int)EdmHistoryFlags.EdmHistFlags_State);
            foreach (EdmHistoryItem item in items)
            {
                Id = item.mlFileID;
                // Items with file ID 0 are skipped.
                if (Id == 0)
                    continue;
                key = Models.FileExtendedInfo.GenerateKey(Id, false);
                // The last entry is reused while consecutive items share an ID, so the dictionary
                // is only looked up when the ID changes.
                if (qinfo == null || qinfo.Id != Id)
                {
                    if (info.ContainsKey(key))
                        qinfo = info[key];
                    else
                    {
                        // A new entry starts with this item's date as its latest date. DaysInState
                        // is only set when a later item for the same ID has a newer date.
                        qinfo = new Models.FileExtendedInfo()
                        {
                            Id = Id,
                            LastHistory = item.moDate
                        };
                        info.Add(key, qinfo);
                    }
                }
                if (qinfo.LastHistory < item.moDate)
                {
                    qinfo.LastHistory = item.moDate;
                    // Counts whole days only. Example: a last change 3 days 20 hours ago gives 3.
                    qinfo.DaysInState = (DateTime.Now - qinfo.LastHistory).Days;
                    // If FillExtendedPage has already built a model for this entry, the model is
                    // kept in step with the entry.
                    if (qinfo.Model != null)
                        qinfo.Model.DaysInState = qinfo.DaysInState;
                }
            }
        }

        public delegate void FillDelegate();

        public delegate void ResultDelegate(PDM pdm, IEdmSearchResult5 res, Models.FileExtendedInfo info);

        /// <summary>
        /// Splits search results into batches of batch_size. For each batch it gathers column data
        /// and history into FileExtendedInfo entries and returns them in input order. Example: 250
        /// results with batch_size 100 give batches of 100, 100 and 50, after which Count() is 0
        /// and the loop ends.
        /// </summary>
        public static List<Models.FileExtendedInfo> ExtendedInfoRequest(PDM pdm, IEnumerable<IEdmSearchResult5> results, Models.FileListResponse response,int batch_size)
        {
            // Spans all batches. Dictionary.Add throws if two results give the same key.
            Dictionary<string, Models.FileExtendedInfo> data = new Dictionary<string, Models.FileExtendedInfo>();
            List<Models.FileExtendedInfo> infos = new List<Models.FileExtendedInfo>();
            while (results.Count() > 0)
            {
                IEnumerable<IEdmSearchResult5> workingItems = results.Take(batch_size);
                // A new history utility and two new batch listings are created for each batch, so
                // each batch's calls only see that batch's items.
                var history = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_History) as IEdmHistory;
                var listing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                var listingFolders = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                foreach (IEdmSearchResult5 itm in workingItems)
                {
                    Models.FileExtendedInfo info = new Models.FileExtendedInfo();
                    info.Item = itm;
                    infos.Add(info);
                    data.Add(Models.FileExtendedInfo.GenerateKey(itm), info);
                    // Files go to both the history and the file listing; folders go only to the
                    // folder listing.
                    if (itm.ObjectType != EdmObjectType.EdmObject_Folder)
                    {
                        history.AddFile(itm.ID);
                        // The file date is turned into a DateTime by parsing its string form.
                        listing.AddFile(itm.Path, DateTime.Parse(itm.FileDate.ToString()));
                    }
                    else
                        listingFolders.AddFolder(itm.ID, 0, 1);
                }
                GetCustomColumnData(pdm, response, data, listing, listingFolders);
                AggregateHistory(data, history);
                // results becomes a chained Skip over the original sequence, and each Count() and
                // Take call enumerates it again from the start.
                results = results.Skip(batch_size);
            }
            return infos;
        }

        /// <summary>
        /// Same batching as the search-result overload, but for vault objects. Files are added to
        /// the listing by ID, and their date comes from the internal size-and-date call.
        /// </summary>
        public static List<Models.FileExtendedInfo> ExtendedInfoRequest(PDM pdm, IEnumerable<IEdmObject5> results, Models.FileListResponse response, int batch_size)
        {
            Dictionary<string, Models.FileExtendedInfo> data = new Dictionary<string, Models.FileExtendedInfo>();
            List<Models.FileExtendedInfo> infos = new List<Models.FileExtendedInfo>();
            while (results.Count() > 0)
            {
                IEnumerable<IEdmObject5> workingItems = results.Take(batch_size);
                var history = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_History) as IEdmHistory;
                var listing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                var listingFolders = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                foreach (IEdmObject5 itm in workingItems)
                {
                    Models.FileExtendedInfo info = new Models.FileExtendedInfo();
                    info.ItemObj5 = itm;
                    infos.Add(info);
                    data.Add(Models.FileExtendedInfo.GenerateKey(itm), info);
                    if (itm.ObjectType != EdmObjectType.EdmObject_Folder)
                    {
                        IEdmFile5 file = itm as IEdmFile5;
                        // fileDate is filled only when the file exposes IEdmFileInternal; otherwise
                        // the file is listed with the minimum date.
                        long size; object fileDate = null;
                        (file as IEdmFileInternal)?.InternalGetFileSizeAndDate(out size, out fileDate);

                        history.AddFile(itm.ID);

                        listing.AddFile(itm.ID, fileDate == null ? DateTime.MinValue : DateTime.Parse(fileDate.ToString()));
                    }
                    else
                        listingFolders.AddFolder(itm.ID, 0, 1);
                }
                GetCustomColumnData(pdm, response, data, listing, listingFolders);
                AggregateHistory(data, history);
                results = results.Skip(batch_size);
            }
            return infos;
        }

        /// <summary>
        /// Turns the page's extended-info entries into FileListModel objects in the same order as
        /// page.Info, and stores them on the page.
        /// </summary>
        public static Models.FileListModelPage FillExtendedPage(PDM pdm, Models.FileListModelPage page, Models.FileListResponse response, int batch_size, Models.FileListFilter filter)
        {
            FileListModel model = null;
            List<FileListModel> models = new List<FileListModel>();
            foreach (Models.FileExtendedInfo data in page.Info)
            {

                // A non-null search on the response selects the search-result constructor using
                // data.Item. Otherwise the object constructor is used with the filter's path,
                // which needs data.ItemObj5.
                model = response.filter.Search != null ? new FileListModel(pdm, data.Item, null) : new FileListModel(pdm, data.ItemObj5, filter.Path, null);

                model.DaysInState = data.DaysInState;
                model.LastHistory = data.LastHistory;
                object[] objs = data.ColumnData;
                // The model is attached before the column values are loaded, so this second pass
                // appends values to model.CustomFields. The earlier pass in GetCustomColumnData
                // had no model and only rewrote standard-column slots.
                data.Model = model;
                if (objs != null)
                {
                    LoadCustomColumnValues(pdm, data, ref objs, response.CustomColumnSet);
                    data.ColumnData = objs;
                }
                models.Add(model);
            }
            page.Models = models;
            return page;
        }
        #region Image and custom column loading .................................................
        private enum Web2SupportedStandardColumns
        {
            Name = 1,
            Date = 3,
            Size = 2,
            CheckedOutIn = 8,
            State = 6,
            LockedByUser = 7,
            Category = 12,
            FileType = 10,
        }

        /// <summary>
        /// Returns a standard column's text from an already built model. Version, locked-in, type
        /// and category go to the file overload, and any other column type gives an empty string.
        /// </summary>
        private static string GetStandardColumnValue(PDM pdm, FileListModel model, EdmListCol col)
        {

            var val = "";
            var path = pdm.Vault.RootFolderPath;
            switch (col.meColType)
            {
                case EdmColType.EdmColType_Version:
                case EdmColType.EdmColType_LockedIn:
                case EdmColType.EdmColType_Type:
                case EdmColType.EdmColType_Category:
                    // These four columns need the vault file. A model without a file, such as a
                    // folder, yields an empty string. The file overload has no Version case, so
                    // Version also comes back empty.
                    if (model.File != null)
                        return GetStandardColumnValue(pdm, model.File as IEdmFile11, col);
                    return val;
                case EdmColType.EdmColType_Size:
                    return model.Size.ToString();
                case EdmColType.EdmColType_Name:
                    return model.Name;
                case EdmColType.EdmColType_FoundIn:
                    return model.Path;
                case EdmColType.EdmColType_LockedBy:
                    return model.CheckedOutBy;
                case EdmColType.EdmColType_State:
                    return model.State.Name;
            }
            return "";
        }


        /// <summary>
        /// Works out locked-in, type and category text straight from the vault file. Any other
        /// column type returns an empty string.
        /// </summary>
        private static string GetStandardColumnValue(PDM pdm, IEdmFile11 file, EdmListCol col)
        {
            var val = "";
            var path = pdm.Vault.RootFolderPath;
            switch (col.meColType)
            {
                case EdmColType.EdmColType_Category:
                    if (file != null && file.Category != null)
                        val = file.Category.Name;
                    break;
                case EdmColType.EdmColType_LockedIn:
                    if (file.IsLocked)
                    {
                        // Shows the lock folder relative to the vault root, with forward slashes,
                        // after the computer name in parentheses. Example: root C:\V, lock path
                        // C:\V\Parts\a.txt, computer PC1 gives "(PC1) \Parts" and then "(PC1)
                        // /Parts".
                        var lpath = Path.GetDirectoryName(file.LockPath);
                        lpath = lpath.Replace(path, "");
                        lpath = lpath.Replace("\\", "/");
                        val = "(" + file.LockedOnComputer + ") ";
                        val += lpath;
                    }
                    break;
                case EdmColType.EdmColType_Type:
                    IEdmFileInternal itf = file as IEdmFileInternal;
                    if (itf != null && itf.ToolboxPart)
                        return "Toolbox Part Document";
                    if (file.ObjectType == EdmObjectType.EdmObject_File)
                        return Path.GetExtension(file.Name).ToUpper().Replace('.', ' ') + " File";
                    break;
            }
            return val;
        }
        #endregion

        /// <summary>
        /// Builds the models for a browse page in batches. Each batch creates models, lists their
        /// files and folders once to get column data, and appends that data to each model's
        /// CustomFields. A non-empty search is sent to FillPageSearch instead.
        /// </summary>
        public static Models.FileListModelPage FillPage(PDM pdm, Models.FileListModelPage page, Models.FileListResponse response, Models.FileListFilter filter, int batch_size)
        {
            if (!string.IsNullOrEmpty(filter.Search))
                return FillPageSearch(pdm, page, response,filter, batch_size);
            // The two stopwatches are started and stopped around each batch's work, so their
            // totals cover the whole page.
            Models.TimingEntry modelTiming = new Models.TimingEntry("Model Instantiation");
            Models.TimingEntry columnTiming = new Models.TimingEntry("Custom Columns");
            page.Timing.Add(modelTiming);
            page.Timing.Add(columnTiming);
            List<FileListModel> models = new List<FileListModel>();

            IEdmBatchListing4 listing;
            IEnumerable<IEdmObject5> workingRows = page.ResultsObj5;
            IEnumerable<IEdmObject5> workingItems;
            FileListModel model = null;
            // local_count counts down the rows still to process, and local_size shrinks for the
            // last batch. Example: Count 250 and batch 100 give batches of 100, 100 and 50. With
            // Count 30, one Take(100) returns the 30 rows and the count goes negative, which ends
            // the loop.
            int local_count = page.Count;
            int objectId;
            int local_size = batch_size;
            while (local_count > 0)
            {
                // Reading the entry restarts its 30-second sliding expiry, so the page stays
                // cached while a long fill runs.
                Cache.Get(page.Key);
                Dictionary<int, FileListModel> modelReferenceId = new Dictionary<int, FileListModel>();
                Dictionary<int, FileListModel> modelReferenceFolderId = new Dictionary<int, FileListModel>();
                List<int> foldersIdsInBatch = new List<int>();
                // Each batch gets a fresh listing, so rows from earlier batches are not listed
                // again.
                listing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                workingItems = workingRows.Take(local_size);
                workingRows = workingRows.Skip(local_size);

                try
                {
                    foreach (IEdmObject5 itm in workingItems)
                    {
                        FileModelType type = EdmSearchResultModel.GetType(itm);
                        IEdmFile5 file = itm as IEdmFile5;
                        // Rows that are neither folders nor files are skipped and get no model.
                        if (type == FileModelType.Folder || file != null)
                        {
                            modelTiming.stopwatch.Start();
                            model = new FileListModel(pdm, itm, filter.Path, response);
                            DateTime modelDate = model.Modified;
                            modelTiming.stopwatch.Stop();
                            models.Add(model);
                            if (!modelReferenceId.ContainsKey(model.Id))
                            {
                                if (type != FileModelType.Folder)
                                {
                                    modelReferenceId.Add(model.Id, model);
                                    // The listing is given the file's full local path, built from
                                    // the vault root and the model's path with slashes turned to
                                    // backslashes, plus the model's modified date.
                                    listing.AddFile(pdm.Vault.RootFolderPath + "\\" + model.Path.Replace('/', '\\'), modelDate);
                                }
                            }
                            if (!modelReferenceFolderId.ContainsKey(model.Id))
                            {
                                if (type == FileModelType.Folder)
                                {

                                    modelReferenceFolderId.Add(model.Id, model);
                                    foldersIdsInBatch.Add(model.Id);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure here marks the page as complete with an error and the loop carries
                    // on. Later errors in the same page overwrite Error.
                    page.Status = 1;
                    page.Error = "Fill Batch Error: " + ex.Message;
                }
                EdmListFile2[] lfiles = null;
                EdmListFolder[] lfolders = null;
                columnTiming.stopwatch.Start();
                try
                {

                    if (response.Columns == null)
                    {
                        // Built only once, from the first batch's listing, then reused by every
                        // later batch and by LoadCustomColumnValues.
                        CustomColumnSet columns = GetColumnSet(listing);
                        response.Columns = columns.FilteredColumns;
                        response.CustomColumnSet = columns;
                    }
                    else
                    {
                        EdmListCol[] cols = null;
                        listing.CreateListEx(Settings.ColumnSetName, (int)(EdmCreateListFlags.EdmCLF_Columns), out cols);
                    }
                    if (listing is IEdmBatchListingInternal internalListing)
                    {
                        response.LocalizeDefaultColumns = internalListing.LocalizeDefaultColumns;
                    }
                    // Files are read before the folders are added, and folders are added with
                    // AddFolder after GetFiles2, so GetFolders returns this batch's folder rows.
                    listing.GetFiles2(out lfiles);
                    foreach (int folderId in foldersIdsInBatch)
                        listing.AddFolder(folderId, -1, 0);
                    listing.GetFolders(out lfolders);
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Custom Columns Batch Error: " + ex.Message;
                }
                try
                {
                    if (lfiles != null)
                    {
                        for (int index = 0; index < lfiles.Count(); index++)
                        {
                            EdmListFile2 file = lfiles[index];
                            objectId = file.mlFileID;
                            if (modelReferenceId.ContainsKey(objectId))
                                modelReferenceId.TryGetValue(objectId, out model);
                            // The FileExtendedInfo is a throwaway wrapper: only the model's
                            // CustomFields keep the values, and the rewritten data array is
                            // dropped.
                            object[] data = file.moColumnData as object[];
                            LoadCustomColumnValues(pdm, new Models.FileExtendedInfo() { Model = model }, ref data, response.CustomColumnSet);
                        }
                    }
                    else
                        page.Error = "No Custom Columns records found for page " + page.Index.ToString();
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Load Custom Columns Data Error: " + ex.Message;
                }

                try
                {
                    if (lfolders != null)
                    {
                        for (int index = 0; index < lfolders.Count(); index++)
                        {
                            EdmListFolder folder = lfolders[index];
                            objectId = folder.mlFolderID;
                            if (modelReferenceFolderId.ContainsKey(objectId))
                                modelReferenceFolderId.TryGetValue(objectId, out model);
                            object[] data = folder.moColumnData as object[];
                            LoadCustomColumnValues(pdm, new Models.FileExtendedInfo() { Model = model }, ref data, response.CustomColumnSet);
                        }
                    }
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Load Custom Columns Data Error: " + ex.Message;
                }
                columnTiming.stopwatch.Stop();
                // Cleared so the next batch does not start from the last model of this one.
                model = null;
                local_count -= local_size;
                if (local_count < local_size)
                    local_size = local_count;
            }
            page.Models = models;
            // Status 1 marks the page as finished, and GetCachedPage evicts the page after it
            // reads it with this status.
            page.Status = 1;
            return page;
        }

        /// <summary>
        /// Search version of FillPage. It also sets each model's private-state rights, uses the
        /// date of the model's own version for versioned files, and reads state history per batch
        /// to set LastHistory and DaysInState.
        /// </summary>
        public static Models.FileListModelPage FillPageSearch(PDM pdm, Models.FileListModelPage page, Models.FileListResponse response, Models.FileListFilter filter, int batch_size)
        {
            Models.TimingEntry modelTiming = new Models.TimingEntry("Model Instantiation");
            Models.TimingEntry columnTiming = new Models.TimingEntry("Custom Columns");
            page.Timing.Add(modelTiming);
            page.Timing.Add(columnTiming);
            List<FileListModel> models = new List<FileListModel>();

            IEdmBatchListing4 listing;
            IEdmHistory history;
            IEnumerable<IEdmSearchResult5> workingRows = page.Results;
            IEnumerable<IEdmSearchResult5> workingItems;
            FileListModel model = null;
            int local_count = page.Count;
            int objectId;
            int local_size = batch_size;
            while (local_count > 0)
            {
                Cache.Get(page.Key);
                Dictionary<int, FileListModel> modelFileReferenceId = new Dictionary<int, FileListModel>();
                Dictionary<int, FileListModel> modelFolderReferenceId = new Dictionary<int, FileListModel>();
                List<int> foldersIdsInBatch = new List<int>();
                listing = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_BatchListing) as IEdmBatchListing4;
                history = pdm.Vault.CreateUtility(EdmUtility.EdmUtil_History) as IEdmHistory;
                workingItems = workingRows.Take(local_size);
                workingRows = workingRows.Skip(local_size);

                try
                {
                    foreach (IEdmSearchResult5 itm in workingItems)
                    {
                        FileModelType type = EdmSearchResultModel.GetType(itm);
                        IEdmFile5 file = itm as IEdmFile5;
                        if (type == FileModelType.Folder || file != null)
                        {
                            modelTiming.stopwatch.Start();
                            model = new FileListModel(pdm, itm, response);
                            // Rights are looked up by exact ordinal key. A missing key gives the
                            // default pair, so the model gets the default value of the rights
                            // type.
                            model.PrivateStateRight = response.FolderRights.FirstOrDefault(x => string.CompareOrdinal(x.Key, "privateState") == 0).Value;
                            model.SeePrivateStateFileContent = response.FolderRights.FirstOrDefault(x => string.CompareOrdinal(x.Key, "privateStateContents") == 0).Value;

                            DateTime modelDate = model.Modified;
                            var enumfile = (model.File as IEdmEnumeratorVersion5);
                            if (enumfile != null)
                            {
                                // For versioned files the date of the model's version replaces
                                // Modified. The parsed value has an unspecified kind, so
                                // ToFileTimeUtc treats it as UTC and FromFileTime returns local
                                // time. Example: a parsed 10:00 on a machine at UTC+2 becomes
                                // 12:00.
                                var createDate = DateTime.Parse(enumfile.GetVersion(model.Version).FileDate.ToString());
                                modelDate = DateTime.FromFileTime(createDate.ToFileTimeUtc());
                            }

                            modelTiming.stopwatch.Stop();
                            models.Add(model);
                            if (!modelFileReferenceId.ContainsKey(model.Id))
                            {
                                if (type != FileModelType.Folder)
                                {
                                    modelFileReferenceId.Add(model.Id, model);
                                    listing.AddFile(itm.Path, modelDate);
                                    // Only files are added to history, so history items are
                                    // matched against the file map alone.
                                    history.AddFile(model.Id);
                                }
                            }
                            if (!modelFolderReferenceId.ContainsKey(model.Id))
                            {
                                if (type == FileModelType.Folder)
                                {
                                    modelFolderReferenceId.Add(model.Id, model);
                                    foldersIdsInBatch.Add(model.Id);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Fill Batch Error: " + ex.Message;
                }
                EdmListFile2[] lfiles = null;
                EdmListFolder[] lfolders = null;
                columnTiming.stopwatch.Start();
                try
                {
                    if (response.Columns == null)
                    {
                        CustomColumnSet columns = GetColumnSet(listing);
                        response.Columns = columns.FilteredColumns;
                        response.CustomColumnSet = columns;
                    }
                    else
                    {
                        EdmListCol[] cols = null;
                        listing.CreateListEx(Settings.ColumnSetName, (int)(EdmCreateListFlags.EdmCLF_Columns), out cols);
                    }
                    if (listing is IEdmBatchListingInternal internalListing)
                    {
                        response.LocalizeDefaultColumns = internalListing.LocalizeDefaultColumns;
                    }
                    listing.GetFiles2(out lfiles);
                    foreach (int folderId in foldersIdsInBatch)
                        listing.AddFolder(folderId, -1, 0);
                    listing.GetFolders(out lfolders);
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Custom Columns Batch Error: " + ex.Message;
                }
                try
                {
                    if (lfiles != null)
                    {
                        for (int index = 0; index < lfiles.Count(); index++)
                        {
                            EdmListFile2 file = lfiles[index];
                            objectId = file.mlFileID;
                            if (modelFileReferenceId.ContainsKey(objectId))
                                modelFileReferenceId.TryGetValue(objectId, out model);
                            object[] data = file.moColumnData as object[];
                            LoadCustomColumnValues(pdm, new Models.FileExtendedInfo() { Model = model }, ref data, response.CustomColumnSet);
                        }
                    }
                    else
                        page.Error = "No Custom Columns records found for page " + page.Index.ToString();
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Load Custom Columns Data Error: " + ex.Message;
                }

                try
                {
                    if (lfolders != null)
                    {
                        for (int index = 0; index < lfolders.Count(); index++)
                        {
                            EdmListFolder folder = lfolders[index];
                            objectId = folder.mlFolderID;
                            if (modelFolderReferenceId.ContainsKey(objectId))
                                modelFolderReferenceId.TryGetValue(objectId, out model);
                            object[] data = folder.moColumnData as object[];
                            LoadCustomColumnValues(pdm, new Models.FileExtendedInfo() { Model = model }, ref data, response.CustomColumnSet);
                        }
                    }
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Load Custom Columns Data Error: " + ex.Message;
                }
                columnTiming.stopwatch.Stop();
                model = null;
                EdmHistoryItem[] items = null;
                try
                {
                    // History is read after the column data for the same batch. If this call
                    // fails, items stays null and the loop below records its own error, replacing
                    // this message.
                    history.GetHistory(out items, (int)EdmHistoryFlags.EdmHistFlags_State);
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Get History Batch Error: " + ex.Message;
                }

                try
                {
                    foreach (EdmHistoryItem item in items)
                    {
                        objectId = item.mlFileID;
                        // The lookup only runs when the file ID changes between consecutive
                        // history items. model was set to null above, so the first item always
                        // triggers a lookup.
                        if (model == null || model.Id != objectId)
                        {
                            if (modelFileReferenceId.ContainsKey(objectId))
                                modelFileReferenceId.TryGetValue(objectId, out model);
                        }
                        // Keeps the newest history date per model and counts whole days since it,
                        // the same rule AggregateHistory applies to FileExtendedInfo entries.
                        if (model.LastHistory < item.moDate)
                        {
                            model.LastHistory = item.moDate;
                            model.DaysInState = (DateTime.Now - model.LastHistory).Days;
                        }
                    }
                }
                catch (Exception ex)
                {
                    page.Status = 1;
                    page.Error = "Aggregate History Batch Error: " + ex.Message;
                }

                local_count -= local_size;
                if (local_count < local_size)
                    local_size = local_count;
            }
            page.Models = models;
            page.Status = 1;
            return page;
        }
        #region Custom Column Handling - Image and File Type Checks .........................................................

        /// <summary>
        /// Replaces each column's caption with the localized name unless the internal listing says
        /// default columns should not be localized. A listing without the internal interface is
        /// always localized.
        /// </summary>
        public static void LocalizeColumns(EdmListCol[] columnSet, IEdmBatchListingInternal batchListingInternal)
        {
            if (batchListingInternal != null && !batchListingInternal.LocalizeDefaultColumns)
                return;

            for (int i = 0; i < columnSet.Length; i++)
            {
                EdmListCol col = columnSet[i];

                col.mbsCaption = Column.LocalizeColumnName(col);
                // The updated column is written back into the array, so the caller's column set
                // holds the new caption.
                columnSet[i] = col;
            }
        }

        /// <summary>
        /// Creates the configured named column list on the listing and wraps the localized columns.
        /// Because this calls CreateListEx, it also prepares the listing for the later GetFiles2
        /// and GetFolders calls.
        /// </summary>
        public static CustomColumnSet GetColumnSet(IEdmBatchListing4 batchListing)
        {
            EdmListCol[] columnSet = null;
            batchListing.CreateListEx(Settings.ColumnSetName, (int)(EdmCreateListFlags.EdmCLF_Columns), out columnSet);
            LocalizeColumns(columnSet, batchListing as IEdmBatchListingInternal);
            return new CustomColumnSet(columnSet);
        }

        /// <summary>
        /// Turns a row's raw column data into display values. With no visible standard columns,
        /// every raw value is appended to the model as text. Otherwise it walks the column set and
        /// columnData together by index: visible standard columns are worked out and written back
        /// into columnData, and visible custom columns are appended as they are.
        /// </summary>
        public static void LoadCustomColumnValues(PDM pdm, Models.FileExtendedInfo info, 
            ref object[] columnData, CustomColumnSet customColumnSet)
        {
            FileListModel model = info.Model;
            // In this mode every entry of columnData is appended, hidden or not, and columnData is
            // left unchanged. Without a model nothing happens at all.
            if (!customColumnSet.HasVisibleStandardColumns)
            {
                if (model != null)
                {
                    foreach (var val in columnData)
                    {
                        model.CustomFields.Add(val == null ? "" : val.ToString());
                    }
                }
                return;
            }
            int index = 0;
            // columnData must be at least as long as the column set, because each column reads the
            // slot at its own position. Hidden columns still advance the index, so later columns
            // stay aligned with their data.
            foreach (var visibleCol in customColumnSet.ColumnSet)
            {
                object colData = columnData[index];

                if (IsStandardColumn(visibleCol.Column))
                {
                    string newData = null;
                    if (visibleCol.Visible)
                    {
                        if (model != null)
                        {
                            // The model's value is appended to CustomFields and also written into
                            // columnData. Example: columns Name (standard, visible), Desc (custom,
                            // visible) and X (custom, hidden) with data a, b, c give CustomFields
                            // [model.Name, "b"] and data [model.Name, "b", "c"].
                            newData = GetStandardColumnValue(pdm, model, visibleCol.Column);
                            model.CustomFields.Add(newData);
                        }
                        else if (info.Item != null && EdmSearchResultModel.GetType(info.Item) != FileModelType.Folder)
                        {
                            IEdmFile11 file = info.Item as IEdmFile11;
                            if (file != null)
                            {
                                newData = GetStandardColumnValue(pdm, file, visibleCol.Column);
                            }
                        }
                        // A visible standard column that could not be worked out is overwritten
                        // with null, so the raw listing value is not kept.
                        columnData[index] = newData;
                    }
                }
                else 
                {
                    if (visibleCol.Visible && model != null)
                        model.CustomFields.Add(colData == null ? "" : colData.ToString());
                }
                index++;
            }
        }
        #endregion
    }
}
