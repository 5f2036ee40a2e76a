/*
 * Plain data holder for one file history event. Date is kept as preformatted text and HistoryType
 * as a raw integer.
 */
namespace EPDMCompanionMVC.Models
{
    using EPDM.Interop.epdm;
    using System;

    public class FileHistory
    {
        public string Event { get; set; }

        public string User { get; set; }

        public string Comment { get; set; }

        public int Version { get; set; }

        public string Date { get; set; }

        public int HistoryType { get; set; }

        public string Details { get; set; }
    }
}
