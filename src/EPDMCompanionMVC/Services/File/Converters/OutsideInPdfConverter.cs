/*
 * Reuses the Outside In converter unchanged except for exporting PDF with a pdf extension. That
 * extension also makes CachedName keep the source's display name.
 */
using System.IO;
using System.Web;
using System.Web.Mvc;
using System.Web.Hosting;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Services.File.OIT;
using EPDMCompanionMVC.Utilities;
using OutsideIn;
using OutsideIn.Options;

namespace EPDMCompanionMVC.Services.File.Converters
{
    public class OutsideInPDFConverter : OutsideInConverter
    {
        public OutsideInPDFConverter() { }
        public OutsideInPDFConverter(string contentPath) : base(contentPath) { }

        protected override string TargetExtension
        {
            get { return "pdf"; }
        }

        protected override FileFormat Format
        {
            get { return FileFormat.FI_PDF; }
        }
    }
}
