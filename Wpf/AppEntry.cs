/*
 * Starts the WPF application with MainWindow as its main window and sends unhandled exceptions to
 * a shared text log. Log lines go to data/ui.log under a root folder found by walking up from the
 * executable's folder. AppendLog and ResolveProjectRoot are internal, so callers that pass the
 * same root write to the same file.
 */
using System;
using System.IO;
using System.Windows.Threading;

namespace MediaCenter.Wpf
{
    public static class AppEntry
    {
        [STAThread]
        public static void Main()
        {
            System.Windows.Application app = new System.Windows.Application();
            app.ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;
            // Exceptions on the UI thread are logged and marked handled, so the dispatcher keeps
            // running instead of ending the application.
            app.DispatcherUnhandledException += (s, e) =>
            {
                WriteCrashLog("DispatcherUnhandledException", e.Exception);
                e.Handled = true;
            };
            // Covers exceptions raised on other threads. This handler only records them, because
            // the runtime still terminates the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                WriteCrashLog("UnhandledException", e.ExceptionObject as Exception);
            };
            // Run blocks until shutdown. With OnMainWindowClose, closing MainWindow ends it even
            // if other windows are still open.
            app.Run(new MainWindow());
        }

        private static readonly object LogLock = new object();

        private static void WriteCrashLog(string label, Exception exception)
        {
            AppendLog(ResolveProjectRoot(), label + ": " + (exception == null ? "Unknown exception." : exception.ToString()));
        }

        /// <summary>
        /// Appends one timestamped line to data/ui.log, the log the window writes too. Worker
        /// threads log as well, so the writes are serialised.
        /// </summary>
        internal static void AppendLog(string projectRoot, string message)
        {
            // Logging must never throw, even from inside a crash handler, so every failure here
            // is swallowed.
            try
            {
                string logPath = Path.Combine(projectRoot, "data", "ui.log");
                lock (LogLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                    File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        internal static string ResolveProjectRoot()
        {
            // Climbs from the executable's folder towards the drive root and takes the first
            // ancestor that holds index.html plus images and Host folders, for example moving up
            // from a bin/Debug output folder to the project folder. If no ancestor matches, the
            // executable's own folder is used.
            DirectoryInfo current = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (current != null)
            {
                if (File.Exists(Path.Combine(current.FullName, "index.html")) && Directory.Exists(Path.Combine(current.FullName, "images")) && Directory.Exists(Path.Combine(current.FullName, "Host")))
                {
                    return current.FullName;
                }
                current = current.Parent;
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }
    }
}
