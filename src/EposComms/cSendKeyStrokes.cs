using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace EposComms
{
    /// <summary>
    /// Types into the EPOS window as a barcode scanner or a Dallas key reader does. When EPOS has
    /// no window, or there is no user32 (as under Mono), nothing is typed.
    /// </summary>
    public class cSendKeyStrokes
    {
        // The keys a Dallas key reader types before a key's number when the key is presented, and
        // when it is taken away.
        private const string DALLAS_LOGON = "{F11}";
        private const string DALLAS_LOGOFF = "{F12}";

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Types a barcode and Enter.
        /// </summary>
        public bool SendMessage(string szText)
        {
            return TypeToEpos(Literal(szText) + "{ENTER}");
        }

        public bool SendKeyLogon(string szKey)
        {
            return TypeToEpos(DALLAS_LOGON + Literal(szKey) + "{ENTER}");
        }

        public bool SendKeyLogoff()
        {
            return TypeToEpos(DALLAS_LOGOFF + "{ENTER}");
        }

        // Braces make SendKeys type its special characters as they are.
        private static string Literal(string szText)
        {
            return Regex.Replace(szText, @"[+^%~(){}\[\]]", "{$0}");
        }

        private static bool TypeToEpos(string szKeys)
        {
            IntPtr hWnd = cSendMessage.MainWindow(cSendMessage.eApplication.EPOS);
            if (hWnd == IntPtr.Zero)
                return false;
            try
            {
                if (!SetForegroundWindow(hWnd))
                    return false;
                SendKeys.SendWait(szKeys);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
