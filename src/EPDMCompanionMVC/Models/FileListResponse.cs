/*
 * Base response for file lists, carrying columns, pages, folder rights, status, error and timing.
 * When serialized with JavaScriptSerializer, the members principal, CustomColumnSet and filter are
 * left out. FileListData derives from it.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Services.Search;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Models
{
    public class FileListResponse
    {
        [ScriptIgnore]
        public IVaultPrincipal principal;

        [ScriptIgnore]
        public CustomColumnSet CustomColumnSet { get; set; }

        public EdmListCol[] Columns { get; set; }

        public FileListModelPage Page { get; set; }
        private List<FileListModelPage> _pages;
        /// <summary>
        /// Has no setter. The first read creates an empty list, and callers fill that same
        /// instance.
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

        [ScriptIgnore]
        public FileListFilter filter;

        public Dictionary<string, bool> FolderRights { get; set; }

        public int Status;
        public string Error; // should be no error other than status==100 which is treated as SUCCESS... as EdmSearchResult details are not populated now

        private List<TimingEntry> _timing;
        /// <summary>
        /// Uses the same lazy creation as Pages, but is settable. After it is set to null, the next
        /// read creates a fresh empty list.
        /// </summary>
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
            set { _timing = value; }
        }

        /// <summary>
        /// Nullable, so it has three states: unset, true or false.
        /// </summary>
        public bool? LocalizeDefaultColumns { get; set; }
    }
}
