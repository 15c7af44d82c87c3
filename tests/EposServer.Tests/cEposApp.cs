using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using EposServer;

namespace EposServer.Tests
{
    /// <summary>
    /// Runs the program in the test process as modMain.Main does, on a UI thread of its own, and
    /// speaks to it as a user, a till and this till's EPOS would.
    /// </summary>
    public class cEposApp : IDisposable
    {
        public static readonly string AppPath = EposDatabase.cUtilities.CurrentDirectory();
        private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public readonly Thread MainThread;
        public readonly frmMain Form;

        public cEposApp()
        {
            MainThread = RunMain();
            Form = WaitFor(() => FindForm("Epos Server") as frmMain);
            WaitFor(() => Array.IndexOf(ServerLog(), "Out LoadThread") >= 0);
        }

        public static Thread RunMain()
        {
            var objThread = new Thread(() => typeof(frmMain).Assembly.EntryPoint.Invoke(null, null));
            objThread.SetApartmentState(ApartmentState.STA);
            objThread.Start();
            return objThread;
        }

        /// <summary>
        /// Quit Server, unless the program has ended already.
        /// </summary>
        public void Dispose()
        {
            if (MainThread.IsAlive)
                Click("BtnQuitServer");
            MainThread.Join(10000);
        }

        public static T WaitFor<T>(Func<T> objCheck, int iSeconds = 10)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(iSeconds);
            while (true)
            {
                T objValue = objCheck();
                if (!Equals(objValue, default(T)) || DateTime.Now > dtEnd)
                    return objValue;
                Thread.Sleep(50);
            }
        }

        public T Ui<T>(Func<T> objWork)
        {
            return (T)Form.Invoke(objWork);
        }

        public T Get<T>(string szMember)
        {
            return (T)(typeof(frmMain).GetField(szMember, ANY)?.GetValue(Form) ?? typeof(frmMain).GetProperty(szMember, ANY).GetValue(Form));
        }

        /// <summary>
        /// Clicks a button of the form; the click is queued, so a dialog it opens does not block.
        /// </summary>
        public void Click(string szButton)
        {
            Control objButton = Get<Control>(szButton);
            Form.BeginInvoke(new Action(() => typeof(Control).GetMethod("OnClick", ANY).Invoke(objButton, new object[] { EventArgs.Empty })));
        }

        /// <summary>
        /// Answers the InputBox that a button opened.
        /// </summary>
        public static void AnswerInputBox(string szText)
        {
            Form objBox = WaitFor(() => FindForm("Input"));
            objBox.Invoke(new Action(() =>
            {
                foreach (Control objControl in objBox.Controls)
                {
                    if (objControl is TextBox)
                        objControl.Text = szText;
                }

                objBox.AcceptButton.PerformClick();
            }));
        }

        private static Form FindForm(string szText)
        {
            foreach (Form objForm in Application.OpenForms)
            {
                if (objForm.Text == szText && !objForm.IsDisposed)
                    return objForm;
            }

            return null;
        }

        public string[] ServerLog()
        {
            return Ui(() =>
            {
                ListView objList = Get<ListView>("lstServerLog");
                var szLines = new string[objList.Items.Count];
                for (int i = 0; i < szLines.Length; i++)
                    szLines[i] = objList.Items[i].SubItems[6].Text;
                return szLines;
            });
        }

        public static string LogText(string szAppPath = null, string szType = "LOGTOFILE")
        {
            string szFile = Path.Combine(szAppPath ?? AppPath, "LogFiles", DateTime.Now.ToString("yyyyMMdd") + "_" + szType + ".log");
            if (!File.Exists(szFile))
                return string.Empty;
            using (var objReader = new StreamReader(new FileStream(szFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return objReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until the log file has grown by a line holding szText, after iFrom characters.
        /// </summary>
        public static bool LogHas(string szText, int iFrom, string szType = "LOGTOFILE", string szAppPath = null)
        {
            return WaitFor(() => LogText(szAppPath, szType).IndexOf(szText, iFrom, StringComparison.Ordinal) >= 0);
        }

        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Sends the form a WM_COPYDATA message, as EPOS does, and returns its answer.
        /// </summary>
        public int CopyData(string szText)
        {
            byte[] objBuf = Encoding.ASCII.GetBytes(szText);
            var objData = new COPYDATASTRUCT { cbData = objBuf.Length, lpData = Marshal.AllocHGlobal(objBuf.Length + 1) };
            Marshal.Copy(objBuf, 0, objData.lpData, objBuf.Length);
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf(objData));
            Marshal.StructureToPtr(objData, pData, false);
            int iResult = WndProc(0x4A, pData);
            Marshal.FreeHGlobal(objData.lpData);
            Marshal.FreeHGlobal(pData);
            return iResult;
        }

        /// <summary>
        /// Hands the form a window message and returns its answer.
        /// </summary>
        public int WndProc(int iMsg, IntPtr pParam)
        {
            object[] objArgs = { null };
            Ui(() =>
            {
                objArgs[0] = Message.Create(Form.Handle, iMsg, IntPtr.Zero, pParam);
                return typeof(frmMain).GetMethod("WndProc", ANY).Invoke(Form, objArgs);
            });
            return (int)((Message)objArgs[0]).Result;
        }

        /// <summary>
        /// One till request over TCP: the line goes out and the reply line comes back.
        /// </summary>
        public static string Request(string szLine)
        {
            using (var objClient = new TcpClient("localhost", 16000))
            {
                NetworkStream objStream = objClient.GetStream();
                byte[] objBuf = Encoding.ASCII.GetBytes(szLine + "\r\n");
                objStream.Write(objBuf, 0, objBuf.Length);
                return new StreamReader(objStream, Encoding.ASCII).ReadLine();
            }
        }
    }
}
