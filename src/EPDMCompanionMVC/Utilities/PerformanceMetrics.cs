using System;
using System.Diagnostics;

namespace EPDMCompanionMVC.Utilities
{
    /// <summary>
    /// Timing of named operations, written to the log.
    /// </summary>
    public static class PerformanceMetrics
    {
        /// <summary>
        /// Measures from construction to Dispose and logs the elapsed time at Information
        /// severity.
        /// </summary>
        public class PerformanceTimer : IDisposable
        {
            private readonly string operation;
            private readonly string userName;
            private readonly string details;
            private readonly Stopwatch stopwatch;
            private bool disposed;

            public PerformanceTimer(string operation, string userName, string details)
            {
                this.operation = operation;
                this.userName = userName;
                this.details = details;
                stopwatch = Stopwatch.StartNew();
            }

            public TimeSpan Elapsed => stopwatch.Elapsed;

            public void Dispose()
            {
                if (disposed)
                {
                    return;
                }
                disposed = true;
                stopwatch.Stop();
                try
                {
                    Logger.WriteLog(new Logger.LogMessage(Logger.MessageSeverity.Information, operation,
                        string.Format("{0} took {1} ms. {2}", operation, stopwatch.ElapsedMilliseconds, details))
                    {
                        UserName = userName
                    });
                }
                catch (Exception)
                {
                    // Timing must never break the measured operation.
                }
            }
        }
    }
}
