/*
 * Turns a model into scs by running the external HWFConverter.exe on a temporary copy of the
 * cached source. It waits up to the preview timeout and maps a timeout, the exit code or an
 * exception onto the entry's status and reason. The temporary copy is removed whatever the
 * outcome. After an async run, the completion callback also removes the cached source the copy was
 * taken from.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using EPDMCompanionMVC.Utilities;
using System.Security.Cryptography;

namespace EPDMCompanionMVC.Services.File.Converters
{
    public sealed class HwfConverter : BaseConverter
    {

        /// <summary>
        /// Clears read-only before deleting. Every failure is swallowed, so cleanup never replaces
        /// the conversion result with an exception.
        /// </summary>
        private void DeleteFile(string filePathAndName)
        {
            try
            {
                System.IO.File.SetAttributes(filePathAndName, System.IO.FileAttributes.Normal);
                System.IO.File.Delete(filePathAndName);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The existing destination is removed first when asked, because File.Move throws if the
        /// destination exists.
        /// </summary>
        private void MoveFile(string srcName, string destName, bool deleteExisiting = false)
        {
            if (deleteExisiting && System.IO.File.Exists(destName))
            {
                DeleteFile(destName);
            }
            System.IO.File.Move(srcName, destName);
        }
       
        protected override string TargetExtension
        {
            get { return "scs"; }
        }
        /// <summary>
        /// Completion callback for ConvertAsync. It deletes the cached source at targetPath once
        /// the run has completed, and errors are ignored.
        /// </summary>
        protected override AsyncCallback AsyncCompletedOp(string targetPath)
        {
            return delegate (IAsyncResult res)
            {
                if (res.IsCompleted)
                {
                    try
                    {
                        System.IO.File.SetAttributes(targetPath, FileAttributes.Normal);
                        DeleteFile(targetPath);
                    }
                    catch (Exception)
                    {

                    }
                }
                return;
            };
        }

        protected override void Converter(FileCache.CachedFile convert, string sourcePath)
        {
            int eDrawingsTimeout = Settings.PreviewGenerationTimeOut;
            bool completed = false;
            convert.Status = FileCache.CachedFile.ConversionStatus.Converting;

            string modelpathAndFileName = getModelPathAndFileName(convert);
            // The source is copied, overwriting, to a hash-prefixed name so the external tool
            // reads its own private file.
            System.IO.File.Copy(sourcePath, modelpathAndFileName, true);

            StringBuilder command = new StringBuilder();
            // The arguments are the quoted input copy and then the quoted output Location, each
            // wrapped in double quotes.
            command.Append(" \"").Append(modelpathAndFileName).Append("\" \"");
            command.Append(convert.Location).Append("\"");

            ProcessStartInfo pi = new ProcessStartInfo(converterPath);
            pi.Arguments = command.ToString();
            pi.ErrorDialog = true;
            pi.UseShellExecute = false;
            pi.CreateNoWindow = true;

            Process process = null;

            try
            {
                process = Process.Start(pi);
                // PreviewGenerationTimeOut is read as milliseconds here. On timeout the process is
                // killed and the status changes.
                completed = process.WaitForExit(eDrawingsTimeout);

                if (!completed)
                {
                    process.Kill();
                    convert.Status = FileCache.CachedFile.ConversionStatus.TimedOut;
                }
                else if (process.ExitCode != 0)
                {
                    // A nonzero exit becomes Error, with the code kept both in the reason text and
                    // in ExitCode. A zero exit becomes Complete.
                    convert.Status = FileCache.CachedFile.ConversionStatus.Error;
                    convert.ConversionStatusReason = "Preview failed \n Error in conversion. Exit Code: " + process.ExitCode;
                    convert.ExitCode = process.ExitCode;
                }
                else
                {
                    convert.Status = FileCache.CachedFile.ConversionStatus.Complete;
                    convert.ExitCode = process.ExitCode;
                }
            }
            catch (Exception e)
            {
                convert.Status = FileCache.CachedFile.ConversionStatus.Error;
                convert.ConversionStatusReason = "Preview failed \n" + e.Message;
                // ExitCode is read only when the process has exited, since reading it on a running
                // process throws.
                if (process != null && process.HasExited)
                {
                    convert.ExitCode = process.ExitCode;
                }
            }
            finally
            {
                if (process != null)
                {
                    process.Close();
                }
                // Runs after success, timeout or a failed start alike, removing the temporary
                // input copy.
                DeleteFile(modelpathAndFileName);
            }
        }

        /// <summary>
        /// Resolved against the AppDomain base directory once, when the type is first used.
        /// </summary>
        public static string converterPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "eDrawingsWebViewer\\converter\\bin\\HWFConverter.exe");

        /// <summary>
        /// Joins LocationPath, a separator, Hash, a dot and Name. For example, C:\cache, ab12 and
        /// part.sldprt give C:\cache\ab12.part.sldprt.
        /// </summary>
        private string getModelPathAndFileName(FileCache.CachedFile convert)
        {
            StringBuilder modelPathAndName = new StringBuilder();
            return modelPathAndName.Append(convert.LocationPath).Append(System.IO.Path.DirectorySeparatorChar)
                .Append(convert.Hash).Append(".").Append(convert.Name).ToString();
        }
    }
}
