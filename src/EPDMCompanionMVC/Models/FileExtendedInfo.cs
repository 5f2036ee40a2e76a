/*
 * Carries per-item data beyond the base list model: days in state, last history time and custom
 * column values. The GenerateKey overloads reduce search results, vault objects and list models to
 * one "fol-"/"fil-" plus id form, so the same item gets the same key from any of these sources.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Services.BOM;
using EPDMCompanionMVC.Services.Cutlist;
using EPDMCompanionMVC.Services.Search;
using EPDMCompanionMVC.Services.Tooltip;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using System;
using System.ComponentModel.DataAnnotations;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Models
{
    public class FileExtendedInfo
    {
        public static string GenerateKey(IEdmSearchResult5 result)
        {
            return GenerateKey(result.ID, result.ObjectType == EdmObjectType.EdmObject_Folder);
        }
        public static string GenerateKey(IEdmObject5 result)
        {
            return GenerateKey(result.ID, result.ObjectType == EdmObjectType.EdmObject_Folder);
        }
        public static string GenerateKey(FileListModel model)
        {
            return GenerateKey(model.Id, model.Type == FileModelType.Folder);
        }
        /// <summary>
        /// Example: id 42 gives "fol-42" for a folder and "fil-42" for a file. The prefix keeps a
        /// folder and a file with the same id apart.
        /// </summary>
        public static string GenerateKey(int id, bool isFolder)
        {
            if (isFolder)
            {
                return "fol-" + id.ToString();
            }
            return "fil-" + id.ToString();
        }
        public int Id { get; set; }
        [ScriptIgnore]
        public FileListModel Model;
        private int _daysInState;
        /// <summary>
        /// When Model is attached, reads come from Model.DaysInState and writes go to both, so the
        /// value is shared with the list model. Without Model, only the local field is used.
        /// </summary>
        public int DaysInState
        {
            get
            {
                if (Model != null)
                {
                    return Model.DaysInState;
                }
                return _daysInState;
            }
            set
            {
                if (Model != null)
                {
                    Model.DaysInState = value;
                }
                _daysInState = value;
            }
        }
        /// <summary>
        /// LastHistory is converted to UTC and formatted with Settings.DateFormat. An unset
        /// LastHistory formats DateTime.MinValue.
        /// </summary>
        public string LastHistoryUTC { get { return LastHistory.ToUniversalTime().ToString(Settings.DateFormat); } }
        public object[] ColumnData { get; set; }

        [ScriptIgnore]
        public IEdmSearchResult5 Item { get; set; }

        [ScriptIgnore]
        public IEdmObject5 ItemObj5 { get; set; }
        [ScriptIgnore]
        public DateTime LastHistory { get; set; }
    }
}
