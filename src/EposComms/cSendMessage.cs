using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using EposServer;

namespace EposComms
{
    /// <summary>
    /// Sends a text command to the main window of a program on this PC by WM_COPYDATA. Where
    /// there is no such window, or no user32 (as under Mono), nothing is sent.
    /// </summary>
    public class cSendMessage
    {
        public enum eApplication
        {
            EPOS
        }

        public struct SENDMESSAGE_RESULT
        {
            public bool bCommOK;
            public int iResult;
        }

        [DllImport("user32.dll", EntryPoint = "SendMessageA")]
        private static extern IntPtr Win32SendMessage(IntPtr hWnd, int iMsg, IntPtr wParam, ref modMain.COPYDATASTRUCT lParam);

        /// <summary>
        /// bCommOK tells whether the message was sent, iResult is the window's answer.
        /// </summary>
        public SENDMESSAGE_RESULT SendMessage(eApplication eApp, string szText)
        {
            var objResult = new SENDMESSAGE_RESULT();
            IntPtr hWnd = MainWindow(eApp);
            if (hWnd == IntPtr.Zero)
                return objResult;
            // ASCII text, as HandleCopyDataMsg reads it.
            byte[] objBuf = Encoding.ASCII.GetBytes(szText);
            var objData = new modMain.COPYDATASTRUCT { cbData = objBuf.Length, lpData = Marshal.AllocHGlobal(objBuf.Length) };
            try
            {
                Marshal.Copy(objBuf, 0, objData.lpData, objBuf.Length);
                objResult.iResult = (int)Win32SendMessage(hWnd, modMain.WM_COPYDATA, IntPtr.Zero, ref objData);
                objResult.bCommOK = true;
            }
            catch (Exception)
            {
            }
            finally
            {
                Marshal.FreeHGlobal(objData.lpData);
            }

            return objResult;
        }

        public bool ProcessRunning(eApplication eApp)
        {
            return Process.GetProcessesByName(eApp.ToString()).Length > 0;
        }

        public bool WindowOpen(eApplication eApp)
        {
            return MainWindow(eApp) != IntPtr.Zero;
        }

        /// <summary>
        /// The main window of the first process with the program's name, or zero.
        /// </summary>
        internal static IntPtr MainWindow(eApplication eApp)
        {
            foreach (Process objProcess in Process.GetProcessesByName(eApp.ToString()))
            {
                try
                {
                    if (objProcess.MainWindowHandle != IntPtr.Zero)
                        return objProcess.MainWindowHandle;
                }
                catch (Exception)
                {
                }
            }

            return IntPtr.Zero;
        }
    }
}
