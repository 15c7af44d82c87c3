/*
 * Drives one running copy of the server, shared through the cEposApp class fixture by every test
 * in this class, so anything a test leaves behind (a lock, the working folder, a connection still
 * closing, an event handler) can reach the next test. Each test acts as a till over TCP port
 * 16000, as a user through queued button clicks, or as EPOS through window messages. It then
 * checks the replies, the jobs cTestTill catches on UDP port 16001, the form's lists read on its
 * UI thread, and the day's log file past a length taken before the act.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EposComms;
using EposDatabase;
using Xunit;

namespace EposServer.Tests
{
    /// <summary>
    /// The jobs of one running copy: till requests, the tabs, the buttons, the tray menu and the
    /// window messages from EPOS.
    /// </summary>
    public class cServerTests : IClassFixture<cEposApp>
    {
        private readonly cEposApp m_objApp;

        public cServerTests(cEposApp objApp)
        {
            m_objApp = objApp;
        }

        /// <summary>
        /// LogHas searches only past this length, so lines from earlier tests cannot satisfy it;
        /// with no log file yet this is 0.
        /// </summary>
        private static int LogEnd()
        {
            return cEposApp.LogText().Length;
        }

        // The rows of a list, each with its columns joined by "|".
        private string[] Rows(string szList)
        {
            // Runs on the form's UI thread, which owns the ListView; a clerk lock row, for
            // example, reads "7|2|12".
            return m_objApp.Ui(() => m_objApp.Get<ListView>(szList).Items.Cast<ListViewItem>().Select(objItem => string.Join("|", objItem.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(objSub => objSub.Text))).ToArray());
        }

        // Opens a tab as a click does, so its list is read afresh.
        private string[] ShowTab(string szPage, string szList)
        {
            m_objApp.Ui(() =>
            {
                TabControl objTabs = m_objApp.Get<TabControl>("TabControl1");
                // Moving to the first page first means the next line changes the selection, as a
                // click would, whenever szPage is not the first page.
                objTabs.SelectedIndex = 0;
                objTabs.SelectedTab = m_objApp.Get<TabPage>(szPage);
                return 0;
            });
            return Rows(szList);
        }

        // The last request of a test before may still be leaving the Connections list.
        private bool ConnectionsEmpty()
        {
            return Rows("lstConnections").Length == 0;
        }

        [Fact]
        public void Request_IsListedOnConnectionsWhileItRuns()
        {
            // WaitFor polls until the list is empty or ten seconds pass; the result is not checked
            // here.
            cEposApp.WaitFor(ConnectionsEmpty);
            var objServer = m_objApp.Get<cTCPServer2>("TCPServer");
            var objGate = new ManualResetEventSlim();
            // Every connect event blocks on the gate, up to ten seconds, so the request stays open
            // and its row stays listed.
            EventHandler<cTCPServer2.TCPServerEventArgs> objHold = (sender, e) => objGate.Wait(10000);
            objServer.OnConnect += objHold;
            try
            {
                // Run on another thread because the reply cannot come until the gate opens below.
                Task<string> objReply = Task.Run(() => cEposApp.Request("4,2,99"));
                // WaitFor gives null after its timeout, and the ?. keeps it null so the NotNull
                // check fails instead of throwing.
                string[] szRow = cEposApp.WaitFor(() => Rows("lstConnections").FirstOrDefault())?.Split('|');
                Assert.NotNull(szRow);
                Assert.Equal("127.0.0.1", szRow[0]);
                // Column 2 shows 4, the first field of the request line "4,2,99".
                Assert.Equal("4", szRow[2]);
                // While a connection is open the tray shows the comms-on icon, compared by
                // reference.
                Assert.Equal(m_objApp.Get<System.Drawing.Icon>("m_objCommsOnIcon"), m_objApp.Ui(() => m_objApp.Get<NotifyIcon>("NotifyIcon1").Icon));
                objGate.Set();
                Assert.Equal("OK", objReply.Result);
                Assert.True(cEposApp.WaitFor(ConnectionsEmpty));
                // The icon goes back after the row leaves, so this polls rather than checking
                // once.
                Assert.True(cEposApp.WaitFor(() => m_objApp.Get<System.Drawing.Icon>("m_objCommsOffIcon") == m_objApp.Ui(() => m_objApp.Get<NotifyIcon>("NotifyIcon1").Icon)));
            }
            finally
            {
                // Opened again and unhooked even when an assert fails, so no later test finds the
                // connect event blocked.
                objGate.Set();
                objServer.OnConnect -= objHold;
            }
        }

        [Fact]
        public void TrackAndKioskUpdates_ArePassedOnToThisTill()
        {
            using (var objTill = new cTestTill())
            {
                // A request from till 4 reaches this till, number 1, as job 3 with the same data,
                // commas included.
                Assert.Equal("OK", cEposApp.Request("1,4,TRACK 12,A"));
                Assert.Equal("3,1,TRACK 12,A", objTill.Jobs(1)[0]);
                Assert.Equal("OK", cEposApp.Request("2,4,ORDER 9"));
                // Jobs keeps every job in order, so the second one is index 1.
                Assert.Equal("4,1,ORDER 9", objTill.Jobs(2)[1]);
            }
        }

        [Fact]
        public void ClerkLock_HeldByAnotherTill_CanNeitherBeTakenNorFreed()
        {
            // Till 2 locks clerk 7; the trailing 12 shows up in the lock row.
            Assert.Equal("OK", cEposApp.Request("3,2,7,12"));
            // Another till is refused, and the answer names the holder, till 2.
            Assert.Equal("LOCKED,2", cEposApp.Request("3,3,7,4"));
            Assert.Equal("LOCKED,2", cEposApp.Request("4,3,7"));
            Assert.Contains("7|2|12", ShowTab("TabPage4", "lstClerkLocks"));
            Assert.Equal("OK", cEposApp.Request("4,2,7"));
            Assert.DoesNotContain("7|2|12", ShowTab("TabPage4", "lstClerkLocks"));
            // Free, the clerk goes to the next till; an unlock with no lock has nothing to do.
            Assert.Equal("OK", cEposApp.Request("3,3,7,4"));
            Assert.Equal("OK", cEposApp.Request("4,3,7"));
            // Nothing stays locked in the shared copy after this.
            Assert.Equal("OK", cEposApp.Request("4,3,7"));
        }

        [Fact]
        public void UnreadableLineAndUnknownJob_GetError()
        {
            int iFrom = LogEnd();
            // HELLO has no readable fields, 9 is not a known job, and X is not a clerk number;
            // each one gets ERROR.
            Assert.Equal("ERROR", cEposApp.Request("HELLO"));
            Assert.Equal("ERROR", cEposApp.Request("9,2,X"));
            Assert.Equal("ERROR", cEposApp.Request("3,2,X"));
            Assert.True(cEposApp.LogHas("Request Not Readable: HELLO", iFrom));
            Assert.True(cEposApp.LogHas("Unknown Job: 9", iFrom));
            Assert.True(cEposApp.LogHas("Clerk Not Readable: X", iFrom));
        }

        [Fact]
        public void WorkingFolder_MovesTheLogFiles()
        {
            // A fresh folder ending in a separator, like AppPath.
            string szFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
            try
            {
                Assert.Equal("OK", cEposApp.Request("5,1," + szFolder));
                m_objApp.Click("BtnClearMessages");
                // Searched from 0, since the log in the new folder starts empty.
                Assert.True(cEposApp.LogHas("USER PRESSED CLEAR MESSAGES", 0, szAppPath: szFolder));
            }
            finally
            {
                // Sets the folder back even when an assert fails, so later tests find the log
                // where LogText looks by default.
                cEposApp.Request("5,1," + cEposApp.AppPath);
            }
        }

        [Fact]
        public void TracksTab_ListsTheTracksButNotTheBackups()
        {
            foreach (object[] objTrack in new[] { new object[] { "TESTLIVE", 2, 0 }, new object[] { "TESTBACKUP", 0, 1 } })
            {
                var objRs = new cRecordset();
                objRs.AddParameter("@FileName", objTrack[0]);
                objRs.AddParameter("@OnEcr", objTrack[1]);
                objRs.AddParameter("@IsBackup", objTrack[2]);
                // Replace Into replaces a row that clashes on a unique key instead of adding a
                // second one.
                Assert.True(objRs.Open("Replace Into TrackingMaster (FileName, OnEcr, SubTotal, PLUCount, IsBackup) Values (@FileName, @OnEcr, 12.5, 3, @IsBackup)", true));
                objRs.Close();
            }

            string[] szRows = ShowTab("TabPage3", "lstTracks");
            // The 2, 12.50 and 3 come from OnEcr, SubTotal and PLUCount; the other columns show
            // fields the insert does not set.
            Assert.Contains("TESTLIVE|0|0|2|12.50|0|False|False|0|3|0|False|0|0|False|0", szRows);
            Assert.DoesNotContain(szRows, szRow => szRow.StartsWith("TESTBACKUP|"));
        }

        [Fact]
        public void RecacheAndQuitPosLink_TellThisTill()
        {
            int iFrom = LogEnd();
            using (var objTill = new cTestTill())
            {
                m_objApp.Click("BtnRecache");
                // Job 2 from this till, number 1, with empty data.
                Assert.Equal("2,1,", objTill.Jobs(1)[0]);
                Assert.True(cEposApp.LogHas("UDP RECACHE Message OK", iFrom));
                m_objApp.Click("BtnQuitPosLink");
                Assert.Equal("1,1,QUIT_APP", objTill.Jobs(2)[1]);
                Assert.True(cEposApp.LogHas("UDP QUIT_APP Message OK", iFrom));
            }
        }

        [Fact]
        public void Recache_WithNoAnswerFromThisTill_Fails()
        {
            int iFrom = LogEnd();
            // No cTestTill is open here, so nothing answers on port 16001.
            m_objApp.Click("BtnRecache");
            Assert.True(cEposApp.LogHas("UDP RECACHE Message FAIL", iFrom));
            Assert.True(cEposApp.LogHas("RECACHE Message Did Not Send", iFrom));
        }

        [Fact]
        public void Info_ListsTheServerFigures()
        {
            int iFrom = LogEnd();
            m_objApp.Click("BtnInfo");
            Assert.True(cEposApp.LogHas("Port: 16000", iFrom));
            Assert.True(cEposApp.LogHas("Requests Served: ", iFrom));
            Assert.True(cEposApp.LogHas("This Ecr: 1", iFrom));
        }

        [Fact]
        public void PauseAndClear_LeaveTheLogFileWhole()
        {
            // A pause also holds the Connections list as it is, so it starts once that is empty.
            cEposApp.WaitFor(ConnectionsEmpty);
            m_objApp.Click("BtnPause");
            int iFrom = LogEnd();
            Assert.Equal("ERROR", cEposApp.Request("PAUSED"));
            // While paused the line still reaches the file.
            Assert.True(cEposApp.LogHas("Request Not Readable: PAUSED", iFrom));
            m_objApp.Click("BtnPause");
            Assert.True(cEposApp.LogHas("USER PRESSED PAUSE", iFrom));
            // The screen list was not fed during the pause.
            Assert.DoesNotContain("Request Not Readable: PAUSED", m_objApp.ServerLog());
            m_objApp.Click("BtnClearMessages");
            Assert.True(cEposApp.LogHas("USER PRESSED CLEAR MESSAGES", iFrom));
            // Clear empties the screen list only; the file kept the line found above.
            Assert.Empty(m_objApp.ServerLog());
        }

        [Fact]
        public void SimBcAndSimDallas_WithNoEposWindow_TypeNothing()
        {
            int iFrom = cEposApp.LogText(szType: "TRACE").Length;
            m_objApp.Click("BtnSimBC");
            cEposApp.AnswerInputBox("12345");
            m_objApp.Click("BtnSimDallas");
            // Sends an empty answer.
            cEposApp.AnswerInputBox("");
            Assert.True(cEposApp.LogHas("USER PRESSED SIM DALLAS", 0));
            // A full round trip shows the server still answers after both simulations.
            Assert.Equal("OK", cEposApp.Request("4,2,98"));
            Assert.DoesNotContain("Unhandled Exception", cEposApp.LogText(szType: "TRACE").Substring(iFrom));
        }

        [Fact]
        public void TrayMenu_ShowsAndHides_ExitNeedsShift()
        {
            // Item 0 shows the form, 1 hides it and 2 is Exit.
            ToolStripItemCollection objItems = m_objApp.Ui(() => m_objApp.Get<NotifyIcon>("NotifyIcon1").ContextMenuStrip.Items);
            m_objApp.Ui(() => { objItems[1].PerformClick(); return 0; });
            Assert.False(m_objApp.Ui(() => m_objApp.Form.Visible));
            m_objApp.Ui(() => { objItems[0].PerformClick(); return 0; });
            Assert.True(m_objApp.Ui(() => m_objApp.Form.Visible));
            m_objApp.Ui(() => { objItems[2].PerformClick(); return 0; });
            // With no Shift key held, Exit leaves the program running.
            Assert.True(m_objApp.MainThread.IsAlive);
        }

        [Fact]
        public void CopyData_RunsTheTillsCommands()
        {
            int iFrom = LogEnd();
            // Cleared so that refreshconfig has to load this till's row again.
            cGlobal.gblThisEcr = null;
            Assert.Equal(1, m_objApp.CopyData("refreshconfig"));
            Assert.Equal(1, cGlobal.gblThisEcr.EcrNo);
            Assert.True(cEposApp.LogHas("This Ecr 1 Loaded", iFrom));
            m_objApp.Ui(() => { m_objApp.Form.Hide(); return 0; });
            Assert.Equal(1, m_objApp.CopyData("MAX_APP,1"));
            Assert.True(m_objApp.Ui(() => m_objApp.Form.Visible));
            Assert.Equal(1, m_objApp.CopyData("UNKNOWN"));
            // An unknown command still answers 1; only empty text answers 0.
            Assert.Equal(0, m_objApp.CopyData(""));
            Assert.True(m_objApp.MainThread.IsAlive);
        }

        [Fact]
        public void SessionEnding_TellsThisTillToQuitFirst()
        {
            using (var objTill = new cTestTill())
            {
                // 0x11 is WM_QUERYENDSESSION.
                m_objApp.WndProc(0x11, IntPtr.Zero);
                Assert.Equal("1,1,QUIT_APP", objTill.Jobs(1)[0]);
                Assert.True(m_objApp.MainThread.IsAlive);
            }
        }

        [Fact]
        public void UnhandledException_OnTheUiThread_IsLogged()
        {
            int iFrom = cEposApp.LogText(szType: "TRACE").Length;
            Control objButton = m_objApp.Get<Control>("BtnClearMessages");
            PaintEventHandler objFault = null;
            objFault = (sender, e) =>
            {
                // The handler removes itself first, so the fault is thrown once and later paints
                // go through.
                objButton.Paint -= objFault;
                throw new InvalidOperationException("Fault On The UI Thread");
            };
            m_objApp.Ui(() =>
            {
                // Shown first, because a hidden control gets no Paint.
                m_objApp.Form.Show();
                objButton.Paint += objFault;
                objButton.Invalidate();
                return 0;
            });
            Assert.True(cEposApp.LogHas("Fault On The UI Thread", iFrom, "TRACE"));
            Assert.True(m_objApp.MainThread.IsAlive);
        }
    }
}
