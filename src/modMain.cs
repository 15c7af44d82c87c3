/*
 * Starts the program only if no other process holds the named mutex "EposServer": the first
 * process sets up visual styles and an exception handler, then runs frmMain; any later launch
 * exits at once.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EposServer
{
    internal static class modMain
    {
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        public const int WM_COPYDATA = 0x4A;
        public static string[]? CommandLineArgs = null;

        [STAThread()]
        static void Main()
        {
            using (Mutex serverMutex = new Mutex(false, "EposServer"))
            {
                // A zero timeout tests ownership without blocking; the mutex stays owned while
                // Application.Run blocks.
                if (serverMutex.WaitOne(0, false))
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    EposDatabase.UnhandledExceptionManager.KillAppOnException = false;
                    EposDatabase.UnhandledExceptionManager.AddHandler(false);

                    Application.Run(new frmMain());
                }
                else
                {
                    return;
                }
            }
        }
    }
}
