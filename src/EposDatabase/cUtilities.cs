using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace EposDatabase
{
    /// <summary>
    /// Small file and text helpers shared by the server.
    /// </summary>
    public static class cUtilities
    {
        /// <summary>
        /// The program's folder, ending in a separator, so file names can be appended to it.
        /// </summary>
        public static string CurrentDirectory()
        {
            string szPath = AppDomain.CurrentDomain.BaseDirectory;
            if (!szPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                szPath += Path.DirectorySeparatorChar;
            return szPath;
        }

        public static bool FileExists(string szFileName)
        {
            return File.Exists(szFileName);
        }

        public static void CreateFolder(string szFolder)
        {
            try
            {
                Directory.CreateDirectory(szFolder);
            }
            catch (Exception)
            {
            }
        }

        public static string FileVersionString(Assembly objAssembly)
        {
            return FileVersionInfo.GetVersionInfo(objAssembly.Location).FileVersion;
        }

        /// <summary>
        /// Returns 0 for text that is not a whole number.
        /// </summary>
        public static int StringToInt(string szText)
        {
            int.TryParse(szText, out int iValue);
            return iValue;
        }
    }
}
