/*
 * Exports a cached file to HTML5, or to a subclass's format, with the Outside In local exporter
 * and records the outcome on the entry instead of throwing. For drawings, two callbacks are built
 * to bracket a conversion. The before callback copies referenced drawings from the vault into the
 * target folder so the exporter can resolve them, collecting their paths in FileReferences. The
 * after callback deletes and forgets those copies. Both work on the same per-instance list, which
 * the before callback creates. After a successful export the source is deleted unless its
 * extension is listed in FileCache._avoidDeletionFormats.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Extensions;
using EPDMCompanionMVC.Localization;
using EPDMCompanionMVC.Services.File.OIT;
using EPDMCompanionMVC.Utilities;
using OutsideIn;
using OutsideIn.Options;

namespace EPDMCompanionMVC.Services.File.Converters
{
    public class OutsideInConverter : BaseConverter
    {
        /// <summary>
        /// URL prefix for exporter resources and the navbar stylesheet. It stays null when the
        /// parameterless constructor is used.
        /// </summary>
        public string ContentPath;
        /// <summary>
        /// Application-relative URL of the scripts folder, used to link the navbar scripts into
        /// exported pages.
        /// </summary>
        public string ScriptPath;

        /// <summary>
        /// Starts null and is created by the before-conversion callback. The after callback
        /// iterates it, so the after callback needs the before one to have run on this instance.
        /// </summary>
        List<String> FileReferences;
        public OutsideInConverter() { }
        /// <summary>
        /// The completion callback does nothing. Source cleanup happens inside Converter, and
        /// reference cleanup in the drawing after-callback.
        /// </summary>
        protected override AsyncCallback AsyncCompletedOp(string targetPath)
        {
            return delegate (IAsyncResult res)
            {
                return;
            };
        }
        public OutsideInConverter(string contentPath)
        {
            ContentPath = contentPath;
            // Resolving the URL needs HttpContext.Current, so this constructor depends on being
            // called during a request.
            ScriptPath = UrlHelper.GenerateContentUrl("~/scripts", new HttpContextWrapper(HttpContext.Current));
        }



        protected override string TargetExtension
        {
            get { return "html"; }
        }

        /// <summary>
        /// Destination format for the exporter. The PDF subclass overrides it together with
        /// TargetExtension.
        /// </summary>
        protected virtual FileFormat Format
        {
            get { return FileFormat.FI_HTML5; }
        }

        public System.AsyncCallback BuildDrawingAfterConversionCallback()
        {
            return new AsyncCallback(
                (a) =>
                {
                    // Deletes every reference downloaded for the drawing, clearing read-only
                    // first, then forgets them. A missing file throws.
                    foreach (String path in FileReferences)
                    {
                        FileAttributes attributes = System.IO.File.GetAttributes(path);
                        if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            System.IO.File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);

                        }
                        System.IO.File.Delete(path);
                    }
                    // Cleared so the same converter instance can collect a fresh set for the next
                    // drawing.
                    FileReferences.Clear();
                }
            );
        }

        /// <summary>
        /// Recursively copies referenced drawings into target.LocationPath so the exporter can
        /// resolve them, and records each path for cleanup. A drawing already recorded is skipped,
        /// so a reference cycle ends.
        /// </summary>
        public void DownloadReferences(IEdmFile5 file, FileCache.CachedFile target, ref List<string> outDownloadedReferences)
        {
            //null file causes a Fatal Error: "OutsideIn.OutsideInException" exception of type 'System.Runtime.InteropServices.SEHException' occurred in mscorlib.dll
            //this condition prevents that, without an exception, user see reference loading error
            if (file != null)
            {
                // References are resolved through the file's first folder only. With no folder,
                // nothing is downloaded.
                IEdmPos5 pos = file.GetFirstFolderPosition();
                IEdmFolder5 folder = null;
                if (pos != null)
                {
                    folder = file.GetNextFolder(pos);
                    if (folder != null)
                    {
                        IEdmReference10 drawingReferences = (IEdmReference10)file.GetReferenceTree(folder.ID, 0);
                        if (drawingReferences != null)
                        {
                            String thruRefName = "";
                            // Walks the children returned for this file. Deeper levels are reached
                            // by recursing on each drawing that is downloaded.
                            IEdmPos5 posRef = drawingReferences.GetFirstChildPosition(ref thruRefName, true, false, 0);
                            while (!posRef.IsNull)
                            {
                                IEdmReference10 drawingRef = drawingReferences.GetNextChild(posRef) as IEdmReference10;
                                if (drawingRef != null)
                                {
                                    IEdmFile10 depFile = drawingRef.File as IEdmFile10;
                                    // Only referenced drawings are copied; any other referenced
                                    // file type is skipped.
                                    if (depFile != null && depFile.FileType == EdmFileType.EdmFileType_SolidWorks_Drawing)
                                    {
                                        string folderPath = target.LocationPath;
                                        // A trailing separator is added so the recorded key is
                                        // always folderPath plus name. For example, C:\cache\ab12
                                        // becomes C:\cache\ab12\.
                                        if (!folderPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                        {
                                            folderPath = folderPath + System.IO.Path.DirectorySeparatorChar;
                                        }
                                        // The key is the destination path. A drawing already
                                        // recorded skips both the copy and the recursion.
                                        if (outDownloadedReferences.Contains(folderPath + depFile.Name))
                                        {
                                            continue;
                                        }
                                        object version = null;
                                        object ppoutFolderPath = folderPath;
                                        // GetFileCopy writes the referenced drawing into
                                        // folderPath, where the exporter looks for it.
                                        depFile.GetFileCopy(0, ref version, ref ppoutFolderPath, 1, "");
                                        // Recorded before recursing, so a reference back to this
                                        // drawing hits the Contains check above.
                                        outDownloadedReferences.Add(folderPath + depFile.Name);

                                        DownloadReferences(depFile, target, ref outDownloadedReferences);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a BeforeConversion handler that resolves target.Path to a local vault path and
        /// downloads that file's drawing references. Any failure sets Retry, which makes
        /// ConvertAsync return without starting the export.
        /// </summary>
        public BaseConverter.ConversionDelegate BuildDrawingBeforeConversionCallback(FileCache cache, IEdmVault8 vault, FileCache.CachedFile target)
        {
            return new ConversionDelegate((convert, sourcePath) =>
            {
                try
                {
                    // Created on first use here and shared with the after callback through the
                    // instance.
                    if (FileReferences == null) FileReferences = new List<string>();
                    IEdmFolder5 folder;
                    string path = vault.GetLocalVaultPath(target.Path);
                    IEdmFile5 file = vault.GetFileFromPath(path, out folder);
                    DownloadReferences(file, target, ref FileReferences);
                }
                catch
                {
                    convert.Status = FileCache.CachedFile.ConversionStatus.Retry;
                }
            }
            );
        }

        /// <summary>
        /// Runs one synchronous export to convert.Location. Exporter errors and all other
        /// exceptions end as a status and reason, not as a thrown exception.
        /// </summary>
        protected override void Converter(FileCache.CachedFile convert, string sourcePath)
        {
            int ooiTimeout = Settings.PreviewGenerationTimeOut;
            convert.Status = FileCache.CachedFile.ConversionStatus.Converting;
            try
            {
                using (Exporter exporter = OutsideIn.OutsideIn.NewLocalExporter())
                {
                    exporter.URLPathResources = this.ContentPath;
                    exporter.SetSourceFile(sourcePath);
                    exporter.SetPerformExtendedFI(false);
                    exporter.SetFontReferenceMethod(OutsideIn.Options.Options.FontReferenceMethodValue.FI_FONTREFERENCE_FONTFACE);
                    exporter.SetVectorObjectLimit(100000);
                    List<DirectoryInfo> fontDirectoryList = new List<DirectoryInfo>();
                    // The system fonts folder is passed so fonts named by the source can be
                    // resolved.
                    DirectoryInfo fontDirectory = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.Fonts));
                    fontDirectoryList.Add(fontDirectory);
                    exporter.SetFontDirectories(fontDirectoryList);
                    exporter.SetDestinationFormat(this.Format);
                    // Output goes straight to the entry's Location, which BuildConvertedCachedFile
                    // set to cache path, hash and CachedName.
                    exporter.SetDestinationFile(convert.Location);

                    //The WebView Structure refers to the HTML file structure.
                    //The Multi-file option generates separate HTML, CSS and img files.
                    //The Single-file option (default if unset) embeds the CSS and img data into the HTML file as Base64.
                    if (Settings.StreamFilePreview)
                        exporter.SetWebViewStructure(OutsideIn.Options.Options.WebViewStructureValue.FI_WVS_MULTIFILE);

                    // The navbar links are URLs built from ScriptPath and ContentPath, so they
                    // come out right only with the contentPath constructor.
                    if (Settings.ShowPreviewNavbar)
                    {
                        exporter.SetPostLibraryScripts(new List<string>
                        {
                            ScriptPath + "/jquery-3.7.1.min.js",
                            ScriptPath + "/solidworks.pdm.oit.js"
                        });
                        exporter.SetExternalStylesheets(new List<string>
                        {
                            ContentPath + "/oit.navbar.css"
                        });
                    }
                    // Uses the same PreviewGenerationTimeOut setting as the HWF converter. A
                    // timeout surfaces as an OutsideInException handled below.
                    exporter.SetExportTimeout(ooiTimeout);
                    try
                    {
                        exporter.Export();
                        // Complete is set straight after Export, and a later failure to delete the
                        // source does not change it.
                        convert.Status = FileCache.CachedFile.ConversionStatus.Complete;
                        //Check for any information on warnings
                        fi_dsExportStatusFlags StatusFlag = exporter.GetExportStatus().StatusFlags;

                        // Takes the last three characters lowercased. For example, ...\ab12\x.PDF
                        // gives pdf.
                        string extension = sourcePath.Substring(sourcePath.Length - 3).ToLower();
                        if (System.IO.File.Exists(sourcePath))
                        {
                            // Sources whose extension is listed, compared case-insensitively, are
                            // kept. All others are deleted once exported.
                            if (!Array.Exists(FileCache._avoidDeletionFormats, x => String.Compare(x, extension, true) == 0))
                            {
                                try
                                {
                                    System.IO.File.SetAttributes(sourcePath, FileAttributes.Normal);
                                    System.IO.File.Delete(sourcePath);
                                }
                                catch (Exception)
                                {
                                    // The export is complete; a source that cannot be deleted
                                    // stays in the cache folder.
                                }
                            }
                        }

                    }
                    catch (OutsideInException ooie)
                    {
                        // The exporter's message becomes the reason. A message containing
                        // BADCREDENTIALS is replaced with a localized prompt.
                        convert.ConversionStatusReason = ooie.Message;
                        if (convert.ConversionStatusReason.Contains("BADCREDENTIALS"))
                        {
                            convert.ConversionStatusReason = LocalizationManager.GetLocalizedString("Errors.File.CredentialsRequired");
                        }
                        // Only an exact match on the timeout text becomes Retry. Every other
                        // exporter error becomes Error.
                        if (convert.ConversionStatusReason == "The export process timed out.")
                        {
                            convert.Status = FileCache.CachedFile.ConversionStatus.Retry;
                        }
                        else
                            convert.Status = FileCache.CachedFile.ConversionStatus.Error;
                    }
                }
            }
            catch (Exception e)
            {
                // Failures outside the export call, such as creating or configuring the exporter,
                // become Error with the raw message.
                convert.Status = FileCache.CachedFile.ConversionStatus.Error;
                convert.ConversionStatusReason = e.Message;
            }
        }
    }
}
