using System;
using System.Threading;
using System.Windows.Forms;

namespace EposDatabase
{
    /// <summary>
    /// Writes every unhandled exception to the trace log; the program ends on one only when
    /// KillAppOnException is set.
    /// </summary>
    public static class UnhandledExceptionManager
    {
        public static bool KillAppOnException = false;

        /// <summary>
        /// A console program has no UI thread, so only the app domain's exceptions are caught.
        /// </summary>
        public static void AddHandler(bool bConsoleApp)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => HandleException(e.ExceptionObject as Exception);
            if (!bConsoleApp)
                Application.ThreadException += (sender, e) => HandleException(e.Exception);
        }

        private static void HandleException(Exception Ex)
        {
            cLog.Log(cUtilities.CurrentDirectory(), cLog.eLogType.TRACE, "Unhandled Exception On Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + ": " + Ex?.ToString());
            if (KillAppOnException)
                Environment.Exit(1);
        }
    }
}
