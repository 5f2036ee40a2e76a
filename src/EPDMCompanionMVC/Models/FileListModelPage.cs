using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using EPDMCompanionMVC.Extensions; //EncodeValue
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Services.BOM;
using EPDMCompanionMVC.Services.Cutlist;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Runtime.Caching;

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// One page of listing results. Status 100 is treated as success, and Error may still be set
    /// then because errors surface while iterating the search results.
    /// </summary>
    public class FileListModelPage
    {
        public string Key { get; set; }
        public int Status;
        public int Index;
        public int Count;
        public int Groups;
        public string Error; // sometimes error might be returned along with status == 100 - because EdmSearch results are not array but IEnumerable for which errors are thrown during iteration 
        public List<TimingEntry> Timing = new List<TimingEntry>();
        public ICollection<FileListModel> Models;
        [ScriptIgnore]
        public IEnumerable<IEdmSearchResult5> Results;
        [ScriptIgnore]
        public IEnumerable<IEdmObject5> ResultsObj5;
        [ScriptIgnore]
        public IEnumerable<FileExtendedInfo> Info;
    }
}
