// Stand-in for the document converter library's exporter: Export writes one HTML page for the source file
// (a text file's contents HTML-encoded in a <pre>, any other file a page naming it) to the destination file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OutsideIn
{
    public class Exporter : IDisposable
    {
        /// <summary>
        /// The message callers compare with to tell a timeout from other failures.
        /// </summary>
        private const string TimedOutMessage = "The export process timed out.";

        /// <summary>
        /// How much of the file is looked at to decide whether it is text.
        /// </summary>
        private const int TextProbeLength = 8192;

        private string sourceFile;
        private string destinationFile;
        private FileFormat destinationFormat = FileFormat.FI_HTML5;
        private int exportTimeout;
        private List<string> postLibraryScripts = new List<string>();
        private List<string> externalStylesheets = new List<string>();
        private ExportStatus exportStatus = new ExportStatus();
        private bool disposed;

        internal Exporter()
        {
        }

        /// <summary>
        /// URL of the library's own page resources; the page written here uses none.
        /// </summary>
        public string URLPathResources { get; set; }

        public void SetSourceFile(string path)
        {
            sourceFile = path;
        }

        public void SetDestinationFile(string path)
        {
            destinationFile = path;
        }

        public void SetDestinationFormat(FileFormat format)
        {
            destinationFormat = format;
        }

        /// <summary>
        /// In milliseconds; 0 or less waits without limit.
        /// </summary>
        public void SetExportTimeout(int timeout)
        {
            exportTimeout = timeout;
        }

        public void SetPostLibraryScripts(List<string> scripts)
        {
            postLibraryScripts = new List<string>(scripts ?? new List<string>());
        }

        public void SetExternalStylesheets(List<string> stylesheets)
        {
            externalStylesheets = new List<string>(stylesheets ?? new List<string>());
        }

        // The options below shape rendered fonts, vectors and page layout; the plain page written here
        // has none of these, so they are accepted and have no effect.

        public void SetPerformExtendedFI(bool performExtendedFI)
        {
        }

        public void SetFontReferenceMethod(Options.Options.FontReferenceMethodValue method)
        {
        }

        public void SetVectorObjectLimit(int limit)
        {
        }

        public void SetFontDirectories(List<DirectoryInfo> directories)
        {
        }

        public void SetWebViewStructure(Options.Options.WebViewStructureValue structure)
        {
        }

        /// <summary>
        /// Writes the page; failures and timeouts are thrown as OutsideInException.
        /// </summary>
        public void Export()
        {
            if (disposed)
                throw new ObjectDisposedException(nameof(Exporter));
            if (string.IsNullOrEmpty(sourceFile) || !File.Exists(sourceFile))
                throw new OutsideInException("The source file could not be opened: " + sourceFile);
            if (string.IsNullOrEmpty(destinationFile))
                throw new OutsideInException("No destination file is set.");
            if (destinationFormat != FileFormat.FI_HTML5)
                throw new OutsideInException("The destination format " + destinationFormat + " is not supported.");

            string source = sourceFile;
            string destination = destinationFile;
            Task export = Task.Run(() => WritePage(source, destination));
            bool finished;
            try
            {
                finished = export.Wait(exportTimeout > 0 ? exportTimeout : Timeout.Infinite);
            }
            catch (AggregateException e)
            {
                Exception inner = e.GetBaseException();
                throw new OutsideInException(inner.Message, inner);
            }
            if (!finished)
                throw new OutsideInException(TimedOutMessage);
            exportStatus = new ExportStatus { StatusFlags = fi_dsExportStatusFlags.FI_DSEXPORTSTATUS_NONE };
        }

        public ExportStatus GetExportStatus()
        {
            return exportStatus;
        }

        public void Dispose()
        {
            disposed = true;
        }

        private void WritePage(string source, string destination)
        {
            string name = Path.GetFileName(source);
            StringBuilder page = new StringBuilder();
            page.AppendLine("<!DOCTYPE html>");
            page.AppendLine("<html>");
            page.AppendLine("<head>");
            page.AppendLine("<meta charset=\"utf-8\">");
            page.Append("<title>").Append(WebUtility.HtmlEncode(name)).AppendLine("</title>");
            foreach (string stylesheet in externalStylesheets)
                page.Append("<link rel=\"stylesheet\" href=\"").Append(WebUtility.HtmlEncode(stylesheet)).AppendLine("\">");
            page.AppendLine("</head>");
            page.AppendLine("<body>");

            string text = ReadText(source);
            if (text != null)
            {
                page.Append("<pre>").Append(WebUtility.HtmlEncode(text)).AppendLine("</pre>");
            }
            else
            {
                long length = new FileInfo(source).Length;
                page.Append("<p>").Append(WebUtility.HtmlEncode(name)).Append(" (").Append(length).AppendLine(" bytes)</p>");
            }

            foreach (string script in postLibraryScripts)
                page.Append("<script src=\"").Append(WebUtility.HtmlEncode(script)).AppendLine("\"></script>");
            page.AppendLine("</body>");
            page.AppendLine("</html>");

            string folder = Path.GetDirectoryName(Path.GetFullPath(destination));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            File.WriteAllText(destination, page.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// The file's text when it is a text file (a UTF-16 byte order mark, or no NUL byte and valid UTF-8
        /// in its first bytes), else null.
        /// </summary>
        private static string ReadText(string path)
        {
            byte[] head = new byte[TextProbeLength];
            int count;
            using (FileStream stream = File.OpenRead(path))
            {
                count = stream.Read(head, 0, head.Length);
            }

            bool utf16 = count >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF));
            if (!utf16)
            {
                if (Array.IndexOf(head, (byte)0, 0, count) >= 0)
                    return null;
                // Not flushed: a multi-byte character cut at the end of the probe is not an error.
                try
                {
                    new UTF8Encoding(false, true).GetDecoder().GetCharCount(head, 0, count, count < TextProbeLength);
                }
                catch (DecoderFallbackException)
                {
                    return null;
                }
            }

            using (StreamReader reader = new StreamReader(path, new UTF8Encoding(false), true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
