using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EposDatabase
{
    /// <summary>
    /// Gives memory back: collects garbage and, where Windows allows it, trims the working set.
    /// </summary>
    public static class MemoryManagement
    {
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr hProcess, IntPtr iMinSize, IntPtr iMaxSize);

        public static void FlushAllMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            try
            {
                // Minus one for both sizes asks Windows to page out what it can; elsewhere there
                // is no kernel32 and nothing more is done.
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
            catch (Exception)
            {
            }
        }
    }
}
