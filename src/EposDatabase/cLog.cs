using System;
using System.IO;

namespace EposDatabase
{
    /// <summary>
    /// Appends dated lines to one file a day and a type under the LogFiles folder.
    /// </summary>
    public static class cLog
    {
        public enum eLogType
        {
            TRACE,
            LOGTOFILE
        }

        // Several threads log at once, so each append is done under this lock.
        private static readonly object m_objLock = new object();

        /// <summary>
        /// Never throws: a line that can't be written is dropped.
        /// </summary>
        public static void Log(string szAppPath, eLogType eType, string szMessage)
        {
            try
            {
                string szFolder = Path.Combine(szAppPath, "LogFiles");
                string szFile = Path.Combine(szFolder, DateTime.Now.ToString("yyyyMMdd") + "_" + eType.ToString() + ".log");
                lock (m_objLock)
                {
                    Directory.CreateDirectory(szFolder);
                    File.AppendAllText(szFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + szMessage + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
