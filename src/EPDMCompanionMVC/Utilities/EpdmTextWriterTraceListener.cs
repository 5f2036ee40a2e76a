/*
 * Trace listener that appends to a log file named for the current day of the year and can tell
 * when that day has passed. Before base construction, GetOrCreateLogFile formats the name
 * template, places it via ResolveLogPath, creates the folder and probes write access. It falls
 * back to App_Data\Logs and then to the temp folder. Once the date changes, NeedsRefresh turns
 * true, and Logger then disposes this listener and adds a fresh one built from FileNameTemplate.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace EPDMCompanionMVC.Utilities
{
	public class EpdmTextWriterTraceListener : TextWriterTraceListener
	{
		public const string EPDMWRITERLISTENER = "epdmWriterListener";

		public string FileNameTemplate { get; private set; }

		public bool NeedsRefresh
		{
			get
			{
				// Compares day of year only: a listener created on day 45 reports true from day 46
				// onward.
				return DateTime.Today.DayOfYear != FileVersion;
			}
		}

		private int FileVersion = DateTime.Today.DayOfYear;

		public EpdmTextWriterTraceListener(string fileName)
			: base(CreateStreamWriter(GetOrCreateLogFile(fileName)))
		{
			FileNameTemplate = fileName;
			FileVersion = DateTime.Today.DayOfYear;
		}

		public EpdmTextWriterTraceListener(string fileName, string name)
			: base(CreateStreamWriter(GetOrCreateLogFile(fileName)), name)
		{
			FileNameTemplate = fileName;
			FileVersion = DateTime.Today.DayOfYear;
		}

		private static StreamWriter CreateStreamWriter(string path)
		{
			// Append keeps earlier entries from the same day, FileShare.Read lets the file be read
			// while it is open, and AutoFlush pushes each write to disk at once.
			FileStream stream = new FileStream(
				path,
				FileMode.Append,
				FileAccess.Write,
				FileShare.Read);
			
			return new StreamWriter(stream) { AutoFlush = true };
		}

		public override void Write(string tracePrefix)
		{
			try
			{
				if (Writer != null)
				{
					// The argument is ignored: TraceListener.TraceEvent passes its header through
					// Write and the message through WriteLine, so each entry is written as a
					// newline followed by the message alone.
					Writer.Write("\n");
				}
			}
			catch (IOException ex)
			{
				try
				{
					System.Diagnostics.EventLog.WriteEntry("EPDMCompanion", "Logger IO error: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
				}
				catch { }
			}
			catch (Exception)
			{ }
		}

		public override void WriteLine(string message)
		{
			try
			{
				if (Writer != null)
				{
					// Writes no line terminator; the newline comes from the next Write call.
					Writer.Write(message);
				}
			}
			catch (IOException ex)
			{
				try
				{
					System.Diagnostics.EventLog.WriteEntry("EPDMCompanion", "Logger IO error: " + ex.Message, System.Diagnostics.EventLogEntryType.Warning);
				}
				catch { }
			}
			catch (Exception)
			{ }
		}

		private static readonly object _createFileLock = new object();

		private static string GetOrCreateLogFile(string fileNameFromWebConfig)
		{
			try
			{
				// Example: a template "epdm.{0}.txt" on day 45 gives "epdm.45.txt"; a template
				// with stray braces throws FormatException, which lands in the general catch and
				// the temp-folder path.
				string fileName = string.IsNullOrEmpty(fileNameFromWebConfig) 
					? $"log.{DateTime.Today.DayOfYear}.txt"
					: string.Format(fileNameFromWebConfig, DateTime.Today.DayOfYear);

				string fullPath = ResolveLogPath(fileName);

				string directory = Path.GetDirectoryName(fullPath);
				if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
				{
					lock (_createFileLock)
					{
						if (!Directory.Exists(directory))
						{
							Directory.CreateDirectory(directory);
						}
					}
				}

				// Opening the file here surfaces a permission error now, so the fallback path can
				// be chosen before the base listener opens the file.
				TestWriteAccess(fullPath);

				return fullPath;
			}
			catch (UnauthorizedAccessException)
			{
				return GetFallbackLogPath(fileNameFromWebConfig);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine($"Failed to create log file: {ex.Message}");
				return Path.Combine(Path.GetTempPath(), $"epdm.{DateTime.Today.DayOfYear}.log");
			}
		}

		private static void TestWriteAccess(string path)
		{
			using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read))
			{
			}
		}

		private static string ResolveLogPath(string fileName)
		{
			// Tested before IsPathRooted, which also treats a single leading backslash as rooted;
			// "\logs\a.txt" becomes "logs\a.txt" under the drive root of the application folder,
			// while a "\\" share path falls through and is used as given.
			if (fileName.StartsWith(@"\") && !fileName.StartsWith(@"\\"))
			{
				return Path.Combine(
					Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory),
					fileName.TrimStart('\\'));
			}

			if (Path.IsPathRooted(fileName))
			{
				return fileName;
			}

			if (fileName.Contains(@"\") || fileName.Contains("/"))
			{
				return Path.Combine(
					AppDomain.CurrentDomain.BaseDirectory,
					fileName);
			}

			// A bare name such as "a.txt" goes to App_Data\Logs under the application folder;
			// names with a directory part were handled above.
			return Path.Combine(
				Path.Combine(
					AppDomain.CurrentDomain.BaseDirectory,
					"App_Data",
					"Logs"),
				Path.GetFileName(fileName));
		}

		private static string GetFallbackLogPath(string fileNameFromWebConfig)
		{
			try
			{
				string fileName = string.IsNullOrEmpty(fileNameFromWebConfig)
					? $"log.{DateTime.Today.DayOfYear}.txt"
					: string.Format(fileNameFromWebConfig, DateTime.Today.DayOfYear);

				string appDataPath = Path.Combine(
					AppDomain.CurrentDomain.BaseDirectory,
					"App_Data",
					"Logs");

				lock (_createFileLock)
				{
					if (!Directory.Exists(appDataPath))
					{
						Directory.CreateDirectory(appDataPath);
					}
				}

				string fullPath = Path.Combine(
					appDataPath,
					Path.GetFileName(fileName));

				TestWriteAccess(fullPath);
				return fullPath;
			}
			catch
			{
				// Last resort when even App_Data\Logs cannot be used.
				return Path.Combine(Path.GetTempPath(), $"epdm.{DateTime.Today.DayOfYear}.log");
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && Writer != null)
			{
				try
				{
					Writer.Flush();
					Writer.Close();
				}
				catch
				{
				}
			}

			base.Dispose(disposing);
		}
	}
}
