/*
 * Records a named timing measurement. The duration property reads the stopwatch's elapsed
 * milliseconds live until a value is assigned, and from then on it returns that fixed value.
 */
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EdmObject;
using EPDMCompanionMVC.Utilities; //PDM, Settings
using EPDMCompanionMVC.Extensions; //EncodeValue
using EPDMCompanionMVC.Localization; //LocalizationManager
using EPDMCompanionMVC.Services.Cutlist;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Script.Serialization;
using System.Runtime.Caching;
using EPDMCompanionMVC.Services.BOM;
using EPDMCompanionMVC.Services.Search;

namespace EPDMCompanionMVC.Models
{
    public class TimingEntry
    {
        [ScriptIgnore]
        public Stopwatch stopwatch = new Stopwatch();

        public long duration
        {
            get
            {
                if (_duration.HasValue)
                {
                    return _duration.Value;
                }
                return stopwatch.ElapsedMilliseconds;
            }
            set { _duration = value; }
        }
        private long? _duration = null;
        public string name;
        public TimingEntry() 
        {
        }

        public TimingEntry(string name)
        {
            this.name = name;
        }
    }
}
