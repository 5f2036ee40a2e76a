/*
 * Formats a LogMessage into a single line and emits it through Trace.TraceError, so every
 * configured trace listener receives it. Before each write, CheckForStaleListener swaps the named
 * EpdmTextWriterTraceListener for a fresh one if the day has changed, so the entry lands in that
 * day's file.
 */
namespace EPDMCompanionMVC.Utilities
{
    using System;
	using System.Diagnostics;
	using System.Text;

	public static class Logger
	{
		public enum MessageSeverity
		{
			Warning,

			Error,

			Information
		}

		public class LogMessage
		{
			public LogMessage(MessageSeverity messageSeverity, string messageSource, string messageText)
			{
				// Stored as the enum name, for example "Error".
				MessageType = messageSeverity.ToString();
				MessageText = messageText;
				MessageSource = messageSource;
			}

			public string MessageType { get; set; }

			public string MessageText { get; set; }

			public string MessageSource { get; set; }

			public Exception Exception { get; set; }

			public string VaultName { get; set; }

			public string UserName { get; set; }

			public string SessionId { get; set; }
		}

		private const string LOG_FORMAT = "[{0}] [{1}] [{2}] [{3}]";

		private const string CONTEXT_FORMAT = " [SessionId: {0}] [UserName: {1}] [VaultName: {2}]";

		private const string EXCEPTION_FORMAT = " [ExceptionType: {0}] [StackTrace: {1}]";

		private static readonly object _listenerLock = new object();

		public static void WriteLog(LogMessage logMessage)
		{
			CheckForStaleListener();

			StringBuilder sb = new StringBuilder();
			sb.AppendFormat(LOG_FORMAT,
				DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss.fff"),
				logMessage.MessageType,
				logMessage.MessageSource,
				logMessage.MessageText);

			// Missing context values are written as placeholders rather than left blank.
			sb.AppendFormat(CONTEXT_FORMAT,
				logMessage.SessionId ?? "not specified",
				logMessage.UserName ?? "anonymous",
				logMessage.VaultName ?? "not specified");

			if (logMessage.Exception != null)
			{
				// Newlines in the stack trace become spaces so the entry stays on one line; a null
				// trace prints "n/a".
				sb.AppendFormat(EXCEPTION_FORMAT,
					logMessage.Exception.GetType().Name,
					logMessage.Exception.StackTrace?.Replace(Environment.NewLine, " ") ?? "n/a");
			}

			System.Diagnostics.Trace.TraceError(sb.ToString());
		}

		private static void CheckForStaleListener()
		{
			// The lock keeps two concurrent writers from both removing and replacing the listener;
			// if no listener of that name exists, nothing happens.
			lock (_listenerLock)
			{
				var epdmListener = System.Diagnostics.Trace.Listeners[EpdmTextWriterTraceListener.EPDMWRITERLISTENER] as EpdmTextWriterTraceListener;
				if (epdmListener != null && epdmListener.NeedsRefresh)
				{
					string originalTemplate = epdmListener.FileNameTemplate;

					Trace.Listeners.Remove(epdmListener);
					epdmListener.Dispose();

					// The replacement reuses the template and the same name, so the next lookup by
					// name finds it.
					Trace.Listeners.Add(new EpdmTextWriterTraceListener(originalTemplate, EpdmTextWriterTraceListener.EPDMWRITERLISTENER));
				}
			}
		}
	}
}
