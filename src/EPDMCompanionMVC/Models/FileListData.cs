/*
 * Extends FileListResponse with a list of file models, the query text and a total count. The
 * constructor creates Models, so it is non-null right after construction. Model is a shortcut to
 * the first entry.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using EPDMCompanionMVC.Extensions; //EncodeValue
using EPDMCompanionMVC.Localization; //LocalizationManager
using EPDMCompanionMVC.Services.Cutlist;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Runtime.Caching;
using EPDMCompanionMVC.Services.BOM;
using EPDMCompanionMVC.Services.Search;

namespace EPDMCompanionMVC.Models
{
    public class FileListData: FileListResponse
    {
        public FileListData() 
        {
            Models = new List<FileListModel>();
        }
        public List<FileListModel> Models { get; set; }
        /// <summary>
        /// Returns null for an empty list. Reading it throws if Models has been set to null.
        /// </summary>
        public FileListModel Model
        {
            get
            {
                if (Models.Count > 0)
                {
                    return Models[0];
                }
                return null;
            }
        }
        public string Query { get; set; }
        public int TotalModelCount { get; set; }


    }
}
