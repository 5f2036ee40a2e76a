/*
 * Holds the state of one list-update request: key, status, index, error and timing, plus batch
 * listing and history handles, the models to process, and extended info by id. Members marked
 * ScriptIgnore stay out of JavaScriptSerializer output, so only Key, Status, Index, Error, Timing
 * and Updates are serialized.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Services.BOM;
using EPDMCompanionMVC.Services.Cutlist;
using EPDMCompanionMVC.Services.Pdf;
using EPDMCompanionMVC.Services.Search;
using EPDMCompanionMVC.Services.Tooltip;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Models
{
    public class FileListRequest
    {
        public string Key { get; set; }
        public int Status;
        public int Index;
        public string Error;
        private List<TimingEntry> _timing;
        /// <summary>
        /// Created on first read, so callers can add entries without a null check. Assigning null
        /// resets it, and the next read creates a new empty list.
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
        [ScriptIgnore]
        public IEdmBatchListing4 BatchCustomColumns;
        [ScriptIgnore]
        public IEdmHistory BatchHistory;

        public IEnumerable<FileExtendedInfo> Updates = new List<FileExtendedInfo>();
        [ScriptIgnore]
        public ICollection<FileListModel> Models = new List<FileListModel>();
        [ScriptIgnore]
        public Dictionary<int, FileExtendedInfo> ExtendedInfo = new Dictionary<int, FileExtendedInfo>();
    }
}
