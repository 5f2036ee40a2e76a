// Stand-in for the document converter library: the library entry point, the output formats, the export
// status and the exception its exporter throws.
using System;
using System.IO;

namespace OutsideIn
{
    /// <summary>
    /// Library entry point: where the library is installed, and a factory for exporters.
    /// </summary>
    public static class OutsideIn
    {
        /// <summary>
        /// Recorded only; this stand-in needs no installed files.
        /// </summary>
        public static DirectoryInfo InstallLocation { get; set; }

        public static Exporter NewLocalExporter()
        {
            return new Exporter();
        }
    }

    public enum FileFormat
    {
        FI_HTML5,
        FI_PDF
    }

    /// <summary>
    /// Warnings of the last export. This stand-in reports none.
    /// </summary>
    [Flags]
    public enum fi_dsExportStatusFlags
    {
        FI_DSEXPORTSTATUS_NONE = 0
    }

    public class ExportStatus
    {
        public fi_dsExportStatusFlags StatusFlags { get; internal set; }
    }

    public class OutsideInException : Exception
    {
        public OutsideInException(string message)
            : base(message)
        {
        }

        public OutsideInException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
