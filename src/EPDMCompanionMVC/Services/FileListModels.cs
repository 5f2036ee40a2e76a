/*
 * Holds the data shapes for listing vault files and folders. FileListFilter describes what to
 * list. FileListRequest, FileListModelPage and FileListResponse carry results and state that are
 * turned into JSON, and members marked ScriptIgnore, such as interop handles, stay out of it.
 * FileExtendedInfo holds per-item details and has a string key made from the item's kind and id.
 * TimingEntry reports a stopwatch reading until a fixed duration is assigned. The Pages and Timing
 * lists are created on first read, so reading them never returns null.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Services
{
    public class TimingEntry
    {
        public string name;

        /// <summary>
        /// While null, duration reports the live stopwatch; once assigned, this value takes its
        /// place.
        /// </summary>
        private long? _duration;

        /// <summary>
        /// Left out of JSON, so only name and duration are serialized.
        /// </summary>
        [ScriptIgnore]
        public Stopwatch stopwatch = new Stopwatch();

        public TimingEntry()
        {

        }

        public TimingEntry(string name)
        {
            this.name = name;
        }

        public long duration
        {
            // With no assigned value and 250 ms elapsed this returns 250; after duration = 400 it
            // returns 400 whatever the stopwatch shows. Assigning does not stop the stopwatch.
            get
            {
                if (_duration.HasValue)
                {
                    return _duration.Value;
                }
                else
                {
                    return stopwatch.ElapsedMilliseconds;
                }
            }
            set
            {
                _duration = value;
            }
        }
    }

    public class FileExtendedInfo
    {
        public static string GenerateKey(IEdmSearchResult5 result)
        {
            // Only the folder object type counts as a folder; every other type gets the file
            // prefix.
            return GenerateKey(result.ID, result.ObjectType == EdmObjectType.EdmObject_Folder);
        }

        public static string GenerateKey(FileListModel model)
        {
            return GenerateKey(model.Id, model.Type == FileModelType.Folder);
        }

        /// <summary>
        /// Folder 42 gives "fol-42" and file 42 gives "fil-42", so a file and a folder with the
        /// same id get different keys.
        /// </summary>
        public static string GenerateKey(int id, bool isFolder)
        {
            return string.Format("{0}-{1}", isFolder ? "fol" : "fil", id);
        }

        public int Id { get; set; }

        private int _daysInState;

        /// <summary>
        /// Reads from the attached Model when there is one, otherwise from the local field.
        /// </summary>
        public int DaysInState
        {
            get
            {
                if (Model != null)
                {
                    return Model.DaysInState;
                }
                else
                {
                    return _daysInState;
                }
            }
            set
            {
                // The local field is written in both cases, so the value is still there if Model
                // is later set back to null.
                if (Model != null)
                {
                    Model.DaysInState = value;
                }
                _daysInState = value;
            }
        }

        public string LastHistoryUTC
        {
            get
            {
                // ToUniversalTime treats a DateTime of Unspecified kind as local time. The text
                // layout comes from Settings.DateFormat.
                return LastHistory.ToUniversalTime().ToString(Settings.DateFormat);
            }
        }

        public object[] ColumnData { get; set; }

        [ScriptIgnore]
        public FileListModel Model;

        [ScriptIgnore]
        public IEdmSearchResult5 Item { get; set; }

        [ScriptIgnore]
        public DateTime LastHistory { get; set; }
    }

    public class FileListModelPage
    {
        public int Status;

        public int Index;

        public int Count;

        public int Groups;

        public string Error;

        public string Key { get; set; }

        public ICollection<FileListModel> Models;

        public List<TimingEntry> Timing = new List<TimingEntry>();

        /// <summary>
        /// Raw search results and extended info are kept for server-side work but are not sent in
        /// JSON.
        /// </summary>
        [ScriptIgnore]
        public IEnumerable<IEdmSearchResult5> Results;

        [ScriptIgnore]
        public IEnumerable<FileExtendedInfo> Info;
    }

    public class FileListResponse
    {
        [ScriptIgnore]
        public IVaultPrincipal principal;

        [ScriptIgnore]
        public FileListFilter filter;

        public int Status;

        public string Error;

        public EdmListCol[] Columns { get; set; }

        public FileListModelPage Page { get; set; }

        private List<FileListModelPage> _pages;

        /// <summary>
        /// There is no setter, so callers add pages to the list this returns.
        /// </summary>
        public List<FileListModelPage> Pages
        {
            get
            {
                if (_pages == null)
                {
                    _pages = new List<FileListModelPage>();
                }
                return _pages;
            }
        }

        public Dictionary<string, bool> FolderRights { get; set; }

        private List<TimingEntry> _timing;

        public List<TimingEntry> Timing
        {
            get
            {
                if (_timing == null)
                {
                    _timing = new List<TimingEntry>();
                }
                return _timing;
            }
            // Null is accepted, but the next read replaces it with a new empty list.
            set
            {
                _timing = value;
            }
        }
    }

    public class FileListRequest
    {
        public int Status;

        public int Index;

        public string Error;

        public string Key { get; set; }

        private List<TimingEntry> _timing;

        public List<TimingEntry> Timing
        {
            get
            {
                if (_timing == null)
                {
                    _timing = new List<TimingEntry>();
                }
                return _timing;
            }
            set
            {
                _timing = value;
            }
        }

        /// <summary>
        /// Updates goes into JSON, while Models, ExtendedInfo and the batch interop objects below
        /// do not.
        /// </summary>
        public IEnumerable<FileExtendedInfo> Updates = new List<FileExtendedInfo>();

        [ScriptIgnore]
        public ICollection<FileListModel> Models = new List<FileListModel>();

        /// <summary>
        /// Keyed by the int id alone, not by the "fol-"/"fil-" string from GenerateKey.
        /// </summary>
        [ScriptIgnore]
        public Dictionary<int, FileExtendedInfo> ExtendedInfo = new Dictionary<int, FileExtendedInfo>();

        [ScriptIgnore]
        public IEdmBatchListing4 BatchCustomColumns;

        [ScriptIgnore]
        public IEdmHistory BatchHistory;
    }

    public class FileListFilter
    {
        public enum SearchType
        {
            CurrentFolder,
            CurrentFolderAndSubfolders,
            AllFolders
        }

        /// <summary>
        /// Locked and Unlocked both start true.
        /// </summary>
        public bool Locked { get; set; } = true;

        public bool Unlocked { get; set; } = true;

        public bool ASC { get; set; }

        public bool Recursive { get; set; }

        public string Path { get; set; }

        public string GroupBy { get; set; }

        public string Relationship { get; set; }

        public string Search { get; set; }

        public string Config { get; set; }

        public int State { get; set; }

        public string Sort { get; set; }

        public int Index { get; set; }

        public int Size { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// Maps Type by exact, case-sensitive match: "global" gives AllFolders and "subfolders"
        /// gives CurrentFolderAndSubfolders. "folder", null and any other text, such as "Global",
        /// give CurrentFolder. Recursive is not consulted here.
        /// </summary>
        public SearchType GetSearchType()
        {
            SearchType result = SearchType.CurrentFolder;
            switch (Type)
            {
                case "folder":
                    result = SearchType.CurrentFolder;
                    break;
                case "global":
                    result = SearchType.AllFolders;
                    break;
                case "subfolders":
                    result = SearchType.CurrentFolderAndSubfolders;
                    break;  
            }
            return result;
        }
    }
}
