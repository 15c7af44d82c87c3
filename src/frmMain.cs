/*
 * Runs the server's window and tray icon and connects them to a cTCPServer2 instance and to the
 * EPOS application. On load the form sets up its list columns and the tray menu. It then starts a
 * thread that checks the SQL service and connection, creates the server and starts it on port
 * 16000. Server events reach the form through handlers that the TCPServer property attaches. Each
 * handler feeds list views through methods that re-post themselves with BeginInvoke when called
 * off the UI thread, and m_bPause stops those methods from changing rows. Buttons, the tray menu
 * and window messages send quit, recache and test input to EPOS through window messages and UDP.
 * Shutdown ends in ExitApp, which releases the tray icon, the database and the server.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EposComms;
using EposDatabase;
using System.IO;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using System.Threading;
using System.Diagnostics;
using System.Text;

namespace EposServer
{

    /// <summary>
    /// Main form, built by InitializeComponent to start minimized and out of the taskbar. The tray
    /// icon and SetState are the only way it is shown or hidden.
    /// </summary>
    [Microsoft.VisualBasic.CompilerServices.DesignerGenerated()]
    public class frmMain : Form
    {
        /// <summary>
        /// Backing field for TCPServer. Assign only through the property, so the event handlers are
        /// always attached to the current instance and to no other.
        /// </summary>
        private cTCPServer2 _TCPServer;

        /// <summary>
        /// Both accessors are Synchronized, so they lock on the form instance. LoadThread's
        /// assignment therefore cannot interleave with UI-thread reads. The setter detaches every
        /// handler from the old instance before attaching them to the new one, so replacing or
        /// clearing the server leaves no old instance calling into the form.
        /// </summary>
        private cTCPServer2 TCPServer
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                return _TCPServer;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Detaching first means an old server that keeps running after replacement no
                // longer reaches these handlers.
                if (_TCPServer != null)
                {
                    _TCPServer.OnConnect -= TCPServer_OnConnect;
                    _TCPServer.OnDisconnect -= TCPServer_OnDisconnect;
                    _TCPServer.Status -= TCPServer_Status;
                    _TCPServer.OnTrackUpdated -= TCPServer_OnTrackUpdated;
                    _TCPServer.OnKioskOrderUpdated -= TCPServer_OnKioskOrderUpdated;
                    _TCPServer.OnWorkingFolderChanged -= TCPServer_OnWorkingFolderChanged;
                }

                _TCPServer = value;
                // A null value, as the constructor assigns, only clears the field and attaches
                // nothing.
                if (_TCPServer != null)
                {
                    _TCPServer.OnConnect += TCPServer_OnConnect;
                    _TCPServer.OnDisconnect += TCPServer_OnDisconnect;
                    _TCPServer.Status += TCPServer_Status;
                    _TCPServer.OnTrackUpdated += TCPServer_OnTrackUpdated;
                    _TCPServer.OnKioskOrderUpdated += TCPServer_OnKioskOrderUpdated;
                    _TCPServer.OnWorkingFolderChanged += TCPServer_OnWorkingFolderChanged;
                }
            }
        }
        /// <summary>
        /// Used only to read whether Shift is held, both for the tray menu's Exit item and when
        /// enabling menu items on a tray click.
        /// </summary>
        private Microsoft.VisualBasic.Devices.Computer m_objMyComputer = new Microsoft.VisualBasic.Devices.Computer();
        /// <summary>
        /// Built once in FrmMain_Load. Its item positions 0 to 3 are the numbers matched in
        /// M_objPopupMenu_MenuStripItemClicked and EnableMenuItems.
        /// </summary>
        private MenuStripEx m_objPopupMenu;
        /// <summary>
        /// The visibility SetState last applied. SetState returns early when asked for this same
        /// state, so the field must match what the window really shows.
        /// </summary>
        private bool _IsFormVisible = false;
        /// <summary>
        /// Set in FrmMain_Load when Beta.txt exists. It adds the Sim Trans menu item and makes the
        /// Info button run SimTrans_Click.
        /// </summary>
        private bool m_bBeta;
        /// <summary>
        /// Off and on tray icons, swapped by the disconnect and connect handlers and set to off at
        /// the end of LoadThread.
        /// </summary>
        private readonly System.Drawing.Icon m_objCommsOnIcon;
        private readonly System.Drawing.Icon m_objCommsOffIcon;
        /// <summary>
        /// Folder passed to logging, UDP senders and file checks. TCPServer_OnWorkingFolderChanged
        /// can replace it while the server runs.
        /// </summary>
        private string m_szAppPath = string.Empty;
        /// <summary>
        /// Held while a server log row is added, selected, scrolled to and the list trimmed, so
        /// these steps run as one group.
        /// </summary>
        private readonly object m_objAddItemLock = new object();
        /// <summary>
        /// These four delegates are made once in the constructor. Each marshalling method passes
        /// its own delegate to BeginInvoke, so it re-enters itself on the UI thread with the same
        /// arguments.
        /// </summary>
        private readonly SetTextCallback objCallBack_AddListBoxItemServer;
        private readonly SetRemoveConnectionItemCallback objRemoveConnectionItemCallBack;
        private readonly SetAddConnectionItemCallback objSetAddConnection;
        private readonly SetIcon objDelegateSetIcon;
        private delegate void DelegateSafeAddMessage(string szMessage);
        private delegate void SetAddConnectionItemCallback(string szIP, DateTime dtTime, cTCPServer2.IRCJobTypes eJob, string szGUID);
        private delegate void SetIcon(System.Drawing.Icon objIcon);
        private delegate void SetRemoveConnectionItemCallback(string szGUID);
        private delegate void SetTextCallback(long lThreadID, long lFromEcr, long lJobNo, string szPort, string szMessage);
        /// <summary>
        /// Windows session-end notifications, both handled in WndProc.
        /// </summary>
        private const int WM_QUERYENDSESSION = 0x11;
        private const int WM_ENDSESSION = 0x16;
        /// <summary>
        /// Parsed in FrmMain_Load. It decides whether the form starts shown and whether startup
        /// stops after help is shown.
        /// </summary>
        private cCommandLineArgs m_objArgs;
        /// <summary>
        /// Toggled by the Pause button. While true, AddListBoxItemServer, AddConnectionItem and
        /// RemoveConnectionItem change no rows, but DoStatus still writes to the log file.
        /// </summary>
        private bool m_bPause;
        /// <summary>
        /// Set only in the constructor, when memwatch.txt exists. When true, SafeSetIcon does
        /// nothing, the connect and disconnect handlers skip all UI work, and LoadThread sets the
        /// server's MemoryWatch.
        /// </summary>
        private readonly bool m_bMemoryWatch = false;

        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.ContextMenuStrip ContextMenuStrip1;
        internal System.Windows.Forms.ToolStripMenuItem ShowToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem;
        internal System.Windows.Forms.Button BtnQuitServer;
        internal System.Windows.Forms.Button BtnClearMessages;
        internal System.Windows.Forms.ToolStripMenuItem ConfigurationToolStripMenuItem;
        internal System.Windows.Forms.NotifyIcon NotifyIcon1;
        internal System.Windows.Forms.Button BtnQuitPosLink;
        internal System.Windows.Forms.Button BtnRecache;
        internal System.Windows.Forms.Button BtnPause;
        internal System.Windows.Forms.Button BtnInfo;
        internal System.Windows.Forms.TabControl TabControl1;
        internal System.Windows.Forms.TabPage TabPage1;
        internal System.Windows.Forms.ListView lstServerLog;
        internal System.Windows.Forms.TabPage TabPage2;
        internal System.Windows.Forms.ListView lstConnections;
        internal System.Windows.Forms.Button BtnSimBC;
        internal System.Windows.Forms.TabPage TabPage3;
        internal System.Windows.Forms.ListView lstTracks;
        internal System.Windows.Forms.TabPage TabPage4;
        internal System.Windows.Forms.ListView lstClerkLocks;
        internal System.Windows.Forms.Button BtnSimDallas;

        /// <summary>
        /// The delegates are created before InitializeComponent. The icons and the application path
        /// are read after it, and the memwatch check needs that path.
        /// </summary>
        public frmMain()
        {
            // Goes through the property setter with null, which attaches no handlers.
            TCPServer = null;
            objCallBack_AddListBoxItemServer = new SetTextCallback(AddListBoxItemServer);
            objRemoveConnectionItemCallBack = new SetRemoveConnectionItemCallback(RemoveConnectionItem);
            objSetAddConnection = new SetAddConnectionItemCallback(AddConnectionItem);
            objDelegateSetIcon = new SetIcon(SafeSetIcon);
            InitializeComponent();
            m_objCommsOffIcon = My.Resources.Resources.NETHOODNONE;
            m_objCommsOnIcon = My.Resources.Resources.NETHOOD;
            m_szAppPath = cUtilities.CurrentDirectory();
            // The file only has to exist; its contents are never read.
            if (File.Exists(m_szAppPath + "\\memwatch.txt")) m_bMemoryWatch = true;
        }

        /// <summary>
        /// Disposes the designer container, which owns ContextMenuStrip1 and NotifyIcon1, then lets
        /// the base form release its own resources.
        /// </summary>
        [DebuggerNonUserCode]
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires the button, tab, tray and form events. The form starts
        /// minimized with ShowInTaskbar off, and the tray icon is visible with ContextMenuStrip1
        /// attached. Of the strip's three items, only Exit has a click handler here.
        /// </summary>
        [DebuggerStepThrough]
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            ContextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(components);
            ShowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            BtnQuitServer = new System.Windows.Forms.Button();
            BtnClearMessages = new System.Windows.Forms.Button();
            NotifyIcon1 = new System.Windows.Forms.NotifyIcon(components);
            BtnQuitPosLink = new System.Windows.Forms.Button();
            BtnRecache = new System.Windows.Forms.Button();
            BtnPause = new System.Windows.Forms.Button();
            BtnInfo = new System.Windows.Forms.Button();
            TabControl1 = new System.Windows.Forms.TabControl();
            TabPage1 = new System.Windows.Forms.TabPage();
            lstServerLog = new System.Windows.Forms.ListView();
            TabPage2 = new System.Windows.Forms.TabPage();
            lstConnections = new System.Windows.Forms.ListView();
            TabPage3 = new System.Windows.Forms.TabPage();
            lstTracks = new System.Windows.Forms.ListView();
            TabPage4 = new System.Windows.Forms.TabPage();
            lstClerkLocks = new System.Windows.Forms.ListView();
            BtnSimBC = new System.Windows.Forms.Button();
            BtnSimDallas = new System.Windows.Forms.Button();
            ContextMenuStrip1.SuspendLayout();
            TabControl1.SuspendLayout();
            TabPage1.SuspendLayout();
            TabPage2.SuspendLayout();
            TabPage3.SuspendLayout();
            TabPage4.SuspendLayout();
            SuspendLayout();
            //
            // ContextMenuStrip1
            //
            ContextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { ShowToolStripMenuItem, ConfigurationToolStripMenuItem, ExitToolStripMenuItem });
            ContextMenuStrip1.Name = "ContextMenuStrip1";
            ContextMenuStrip1.Size = new System.Drawing.Size(149, 70);
            //
            // ShowToolStripMenuItem
            //
            ShowToolStripMenuItem.Name = "ShowToolStripMenuItem";
            ShowToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            ShowToolStripMenuItem.Text = "Show";
            //
            // ConfigurationToolStripMenuItem
            //
            ConfigurationToolStripMenuItem.Name = "ConfigurationToolStripMenuItem";
            ConfigurationToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            ConfigurationToolStripMenuItem.Text = "Configuration";
            //
            // ExitToolStripMenuItem
            //
            ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            ExitToolStripMenuItem.Size = new System.Drawing.Size(148, 22);
            ExitToolStripMenuItem.Text = "Exit";
            ExitToolStripMenuItem.Click += ExitToolStripMenuItem_Click;
            //
            // BtnQuitServer
            //
            BtnQuitServer.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnQuitServer.Location = new System.Drawing.Point(12, 482);
            BtnQuitServer.Name = "BtnQuitServer";
            BtnQuitServer.Size = new System.Drawing.Size(96, 29);
            BtnQuitServer.TabIndex = 3;
            BtnQuitServer.Text = "Quit Server";
            BtnQuitServer.UseVisualStyleBackColor = true;
            BtnQuitServer.Click += BtnQuitServer_Click;
            //
            // BtnClearMessages
            //
            BtnClearMessages.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnClearMessages.Location = new System.Drawing.Point(108, 482);
            BtnClearMessages.Name = "BtnClearMessages";
            BtnClearMessages.Size = new System.Drawing.Size(96, 29);
            BtnClearMessages.TabIndex = 4;
            BtnClearMessages.Text = "Clear Messages";
            BtnClearMessages.UseVisualStyleBackColor = true;
            BtnClearMessages.Click += BtnClearMessages_Click;
            //
            // NotifyIcon1
            //
            NotifyIcon1.ContextMenuStrip = ContextMenuStrip1;
            NotifyIcon1.Text = "Epos Server";
            NotifyIcon1.Visible = true;
            NotifyIcon1.MouseDown += NotifyIcon1_MouseDown;
            //
            // BtnQuitPosLink
            //
            BtnQuitPosLink.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnQuitPosLink.Location = new System.Drawing.Point(204, 482);
            BtnQuitPosLink.Name = "BtnQuitPosLink";
            BtnQuitPosLink.Size = new System.Drawing.Size(96, 29);
            BtnQuitPosLink.TabIndex = 5;
            BtnQuitPosLink.Text = "Quit PosLink";
            BtnQuitPosLink.UseVisualStyleBackColor = true;
            BtnQuitPosLink.Click += BtnQuitPosLink_Click;
            //
            // BtnRecache
            //
            BtnRecache.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnRecache.Location = new System.Drawing.Point(300, 482);
            BtnRecache.Name = "BtnRecache";
            BtnRecache.Size = new System.Drawing.Size(96, 29);
            BtnRecache.TabIndex = 6;
            BtnRecache.Text = "Recache";
            BtnRecache.UseVisualStyleBackColor = true;
            BtnRecache.Click += BtnRecache_Click;
            //
            // BtnPause
            //
            BtnPause.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnPause.Location = new System.Drawing.Point(397, 482);
            BtnPause.Name = "BtnPause";
            BtnPause.Size = new System.Drawing.Size(96, 29);
            BtnPause.TabIndex = 8;
            BtnPause.Text = "Pause";
            BtnPause.UseVisualStyleBackColor = true;
            BtnPause.Click += BtnPause_Click;
            //
            // BtnInfo
            //
            BtnInfo.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnInfo.Location = new System.Drawing.Point(493, 482);
            BtnInfo.Name = "BtnInfo";
            BtnInfo.Size = new System.Drawing.Size(96, 29);
            BtnInfo.TabIndex = 9;
            BtnInfo.Text = "Info";
            BtnInfo.UseVisualStyleBackColor = true;
            BtnInfo.Click += BtnInfo_Click;
            //
            // TabControl1
            //
            TabControl1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            TabControl1.Controls.Add(TabPage1);
            TabControl1.Controls.Add(TabPage2);
            TabControl1.Controls.Add(TabPage3);
            TabControl1.Controls.Add(TabPage4);
            TabControl1.Location = new System.Drawing.Point(4, 3);
            TabControl1.Name = "TabControl1";
            TabControl1.SelectedIndex = 0;
            TabControl1.Size = new System.Drawing.Size(787, 473);
            TabControl1.TabIndex = 10;
            TabControl1.SelectedIndexChanged += TabControl1_SelectedIndexChanged;
            //
            // TabPage1
            //
            TabPage1.Controls.Add(lstServerLog);
            TabPage1.Location = new System.Drawing.Point(4, 22);
            TabPage1.Name = "TabPage1";
            TabPage1.Padding = new System.Windows.Forms.Padding(3);
            TabPage1.Size = new System.Drawing.Size(779, 447);
            TabPage1.TabIndex = 0;
            TabPage1.Text = "Server Log";
            TabPage1.UseVisualStyleBackColor = true;
            //
            // lstServerLog
            //
            lstServerLog.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lstServerLog.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lstServerLog.FullRowSelect = true;
            lstServerLog.HideSelection = false;
            lstServerLog.Location = new System.Drawing.Point(4, 6);
            lstServerLog.Name = "lstServerLog";
            lstServerLog.Size = new System.Drawing.Size(769, 435);
            lstServerLog.TabIndex = 3;
            lstServerLog.UseCompatibleStateImageBehavior = false;
            lstServerLog.View = System.Windows.Forms.View.Details;
            //
            // TabPage2
            //
            TabPage2.Controls.Add(lstConnections);
            TabPage2.Location = new System.Drawing.Point(4, 22);
            TabPage2.Name = "TabPage2";
            TabPage2.Padding = new System.Windows.Forms.Padding(3);
            TabPage2.Size = new System.Drawing.Size(779, 447);
            TabPage2.TabIndex = 1;
            TabPage2.Text = "Connections";
            TabPage2.UseVisualStyleBackColor = true;
            //
            // lstConnections
            //
            lstConnections.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lstConnections.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lstConnections.FullRowSelect = true;
            lstConnections.HideSelection = false;
            lstConnections.Location = new System.Drawing.Point(5, 6);
            lstConnections.Name = "lstConnections";
            lstConnections.Size = new System.Drawing.Size(774, 426);
            lstConnections.TabIndex = 4;
            lstConnections.UseCompatibleStateImageBehavior = false;
            lstConnections.View = System.Windows.Forms.View.Details;
            //
            // TabPage3
            //
            TabPage3.Controls.Add(lstTracks);
            TabPage3.Location = new System.Drawing.Point(4, 22);
            TabPage3.Name = "TabPage3";
            TabPage3.Size = new System.Drawing.Size(779, 447);
            TabPage3.TabIndex = 2;
            TabPage3.Text = "Tracks";
            TabPage3.UseVisualStyleBackColor = true;
            //
            // lstTracks
            //
            lstTracks.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lstTracks.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lstTracks.FullRowSelect = true;
            lstTracks.HideSelection = false;
            lstTracks.Location = new System.Drawing.Point(5, 6);
            lstTracks.Name = "lstTracks";
            lstTracks.Size = new System.Drawing.Size(774, 426);
            lstTracks.TabIndex = 5;
            lstTracks.UseCompatibleStateImageBehavior = false;
            lstTracks.View = System.Windows.Forms.View.Details;
            //
            // TabPage4
            //
            TabPage4.Controls.Add(lstClerkLocks);
            TabPage4.Location = new System.Drawing.Point(4, 22);
            TabPage4.Name = "TabPage4";
            TabPage4.Size = new System.Drawing.Size(779, 447);
            TabPage4.TabIndex = 3;
            TabPage4.Text = "Clerk Locks";
            TabPage4.UseVisualStyleBackColor = true;
            //
            // lstClerkLocks
            //
            lstClerkLocks.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            lstClerkLocks.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            lstClerkLocks.FullRowSelect = true;
            lstClerkLocks.HideSelection = false;
            lstClerkLocks.Location = new System.Drawing.Point(5, 6);
            lstClerkLocks.Name = "lstClerkLocks";
            lstClerkLocks.Size = new System.Drawing.Size(774, 426);
            lstClerkLocks.TabIndex = 6;
            lstClerkLocks.UseCompatibleStateImageBehavior = false;
            lstClerkLocks.View = System.Windows.Forms.View.Details;
            //
            // BtnSimBC
            //
            BtnSimBC.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnSimBC.Location = new System.Drawing.Point(590, 482);
            BtnSimBC.Name = "BtnSimBC";
            BtnSimBC.Size = new System.Drawing.Size(96, 29);
            BtnSimBC.TabIndex = 11;
            BtnSimBC.Text = "Sim BC";
            BtnSimBC.UseVisualStyleBackColor = true;
            BtnSimBC.Click += BtnSimBC_Click;
            //
            // BtnSimDallas
            //
            BtnSimDallas.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            BtnSimDallas.Location = new System.Drawing.Point(687, 482);
            BtnSimDallas.Name = "BtnSimDallas";
            BtnSimDallas.Size = new System.Drawing.Size(96, 29);
            BtnSimDallas.TabIndex = 12;
            BtnSimDallas.Text = "Sim Dallas";
            BtnSimDallas.UseVisualStyleBackColor = true;
            BtnSimDallas.Click += BtnSimDallas_Click;
            //
            // frmMain
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(798, 523);
            Controls.Add(BtnSimDallas);
            Controls.Add(BtnSimBC);
            Controls.Add(TabControl1);
            Controls.Add(BtnInfo);
            Controls.Add(BtnClearMessages);
            Controls.Add(BtnPause);
            Controls.Add(BtnRecache);
            Controls.Add(BtnQuitPosLink);
            Controls.Add(BtnQuitServer);
            Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "frmMain";
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            Text = "Epos Server";
            WindowState = System.Windows.Forms.FormWindowState.Minimized;
            FormClosing += FrmMain_FormClosing;
            FormClosed += FrmMain_FormClosed;
            Load += FrmMain_Load;
            ContextMenuStrip1.ResumeLayout(false);
            TabControl1.ResumeLayout(false);
            TabPage1.ResumeLayout(false);
            TabPage2.ResumeLayout(false);
            TabPage3.ResumeLayout(false);
            TabPage4.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Sets the tray icon from any thread. Off the UI thread it posts itself with BeginInvoke
        /// and returns at once. Failures are swallowed, such as a post made when the form has no
        /// window handle or a set made on an icon that has been disposed. In memory-watch mode the
        /// icon is never changed.
        /// </summary>
        private void SafeSetIcon(System.Drawing.Icon objIcon)
        {
            if (m_bMemoryWatch)
                return;
            if (base.InvokeRequired)
            {
                try
                {
                    base.BeginInvoke(objDelegateSetIcon, new object[] { objIcon });
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    NotifyIcon1.Icon = objIcon;
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Removes the connection row whose GUID column matches. Off the UI thread it posts itself.
        /// While paused nothing is removed, and the row stays after pausing ends.
        /// </summary>
        private void RemoveConnectionItem(string szGUID)
        {
            if (lstConnections.InvokeRequired)
            {
                try
                {
                    lstConnections.BeginInvoke(objRemoveConnectionItemCallBack, new object[] { szGUID });
                }
                catch (Exception)
                {
                }
            }
            else if (!m_bPause)
            {
                // Matches are collected first and removed after the loop, because removing from
                // Items while enumerating it would break the enumeration.
                var objList = new System.Collections.ArrayList();
                try
                {
                    foreach (System.Windows.Forms.ListViewItem objListViewItem in lstConnections.Items)
                    {
                        // Column 3 is the GUID column that AddConnectionItem fills. Null on either
                        // side counts as an empty string, so a null GUID matches a row with an
                        // empty GUID. The break means that only the first matching row is removed.
                        if ((objListViewItem.SubItems[3].Text ?? "") != (szGUID ?? ""))
                            continue;
                        objList.Add(objListViewItem);
                        break;
                    }
                }
                catch (Exception)
                {
                }

                foreach (System.Windows.Forms.ListViewItem objItem in objList)
                    lstConnections.Items.Remove(objItem);
            }
        }

        /// <summary>
        /// Adds one row to the Tracks list, with columns in the same order FrmMain_Load gives them.
        /// It has no thread check and no pause check, so it must run on the UI thread, as
        /// PopulateTracks does. Every value is turned into text at once, so the record can be
        /// reused for the next row.
        /// </summary>
        private void AddTrackItem(cTrackMasterRec dbRec)
        {
            var objItemRow = new System.Windows.Forms.ListViewItem();
            objItemRow.Text = dbRec.m_szFileName;
            System.Windows.Forms.ListViewItem.ListViewSubItem objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_Offset.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_Type.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_iOnEcr.ToString() };
            // A track with m_iOnEcr above zero, such as 2, gets a light pink row.
            if (dbRec.m_iOnEcr > 0)
                objItemRow.BackColor = System.Drawing.Color.LightPink;
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_dSubTotal.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_lLocation.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_bSaleSuspend.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_bTraining.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_lClerkLastUsed.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.PLUCount.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_lClerkForNextPickup.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_bLocal.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_lLockedToClerk.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_iEFTLockedByECR.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.IsEngineerTrack.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = dbRec.m_lTotalJournalItems.ToString() };
            objItemRow.SubItems.Add(objSubItemColumn);
            // Each new row is selected and scrolled into view. With MultiSelect off, the last row
            // added is the one left selected.
            lstTracks.Items.Add(objItemRow);
            try
            {
                objItemRow.Selected = true;
            }
            catch (Exception)
            {
            }

            try
            {
                lstTracks.FocusedItem = objItemRow;
            }
            catch (Exception)
            {
            }

            try
            {
                objItemRow.EnsureVisible();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Adds a connection row with the IP, the time, the job as its integer value and the GUID.
        /// RemoveConnectionItem later matches that GUID in column 3. Off the UI thread it posts
        /// itself with the same arguments. While paused no row is added, so a later disconnect
        /// finds nothing to remove.
        /// </summary>
        private void AddConnectionItem(string szIP, DateTime dtTime, cTCPServer2.IRCJobTypes eJob, string szGUID)
        {
            if (lstConnections.InvokeRequired)
            {
                try
                {
                    lstConnections.BeginInvoke(objSetAddConnection, new object[] { szIP, dtTime, eJob, szGUID });
                }
                catch (Exception)
                {
                }
            }
            else if (!m_bPause)
            {
                var objItemRow = new System.Windows.Forms.ListViewItem();
                objItemRow.Text = szIP;
                // Milliseconds are padded to four digits, so 45 ms is appended as ".0045" after
                // the converted date and time.
                System.Windows.Forms.ListViewItem.ListViewSubItem objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = Conversions.ToString(dtTime) + "." + dtTime.Millisecond.ToString().PadLeft(4, '0') };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = ((int)eJob).ToString() };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = szGUID };
                objItemRow.SubItems.Add(objSubItemColumn);
                lstConnections.Items.Add(objItemRow);
                try
                {
                    objItemRow.Selected = true;
                }
                catch (Exception)
                {
                }

                try
                {
                    lstConnections.FocusedItem = objItemRow;
                }
                catch (Exception)
                {
                }

                try
                {
                    objItemRow.EnsureVisible();
                }
                catch (Exception)
                {
                }

                try
                {
                    // When the count passes 1000, the whole list is cleared, including the row
                    // just added. Rows for connections still open are gone too, so their
                    // disconnects remove nothing.
                    if (lstConnections.Items.Count > 1000)
                        lstConnections.Items.Clear();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Adds a line to the Server Log list with columns Date, Time, Thread, From, Job, Port and
        /// Message, in the order FrmMain_Load creates them. A call from another thread is posted,
        /// so the timestamp is read when the UI thread runs it, not when the call was made.
        /// </summary>
        private void AddListBoxItemServer(long lThreadID, long lFromEcr, long lJobNo, string szPort, string szMessage)
        {
            if (lstServerLog.InvokeRequired)
            {
                try
                {
                    lstServerLog.BeginInvoke(objCallBack_AddListBoxItemServer, new object[] { lThreadID, lFromEcr, lJobNo, szPort, szMessage });
                }
                catch (Exception)
                {
                }
            }
            else if (!m_bPause)
            {
                var objItemRow = new System.Windows.Forms.ListViewItem();
                objItemRow.Text = DateTime.Now.ToShortDateString();
                // DateTime.Now is read separately for the time and for the milliseconds.
                // Milliseconds are padded to four digits, so 7 ms shows as ".0007".
                System.Windows.Forms.ListViewItem.ListViewSubItem objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString().PadLeft(4, '0') };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = lThreadID.ToString() };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = lFromEcr.ToString() };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = lJobNo.ToString() };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = szPort };
                objItemRow.SubItems.Add(objSubItemColumn);
                objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = szMessage };
                objItemRow.SubItems.Add(objSubItemColumn);
                lock (m_objAddItemLock)
                {
                    lstServerLog.Items.Add(objItemRow);
                    try
                    {
                        objItemRow.Selected = true;
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        lstServerLog.FocusedItem = objItemRow;
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        objItemRow.EnsureVisible();
                    }
                    catch (Exception)
                    {
                    }

                    try
                    {
                        // The check runs after the add. With 300 rows, the 301st makes the count
                        // exceed 300 and the list is cleared to empty, new row included.
                        if (lstServerLog.Items.Count > 300)
                            lstServerLog.Items.Clear();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Full shutdown: releases resources, then closes the form and ends the UI message loop.
        /// </summary>
        private void Shutdown()
        {
            ExitApp(true);
        }

        /// <summary>
        /// Handles a WM_COPYDATA message. It reads the COPYDATASTRUCT at LParam, copies cbData
        /// bytes, decodes them as ASCII and splits them on commas. The first field, upper-cased,
        /// selects REFRESHCONFIG, QUIT_APP or MAX_APP, so "max_app,x" maximizes the window. The
        /// sender gets 1 whenever the bytes were read, even for an unknown command, and 0 when the
        /// struct could not be read, was empty or could not be copied.
        /// </summary>
        private void HandleCopyDataMsg(ref Message m)
        {
            modMain.COPYDATASTRUCT objData = default;
            try
            {
                objData = (modMain.COPYDATASTRUCT)Marshal.PtrToStructure(m.LParam, objData.GetType());
            }
            catch (Exception)
            {
                // A struct that cannot be read is treated as empty, which leads to a result of 0.
                objData.cbData = 0;
            }

            if (objData.cbData > 0)
            {
                byte[] objBuf = new byte[objData.cbData];
                IntPtr pBuf = objData.lpData;
                int iLen = objData.cbData;
                try
                {
                    Marshal.Copy(pBuf, objBuf, 0, iLen);
                }
                catch (Exception)
                {
                    // Null marks a failed copy, which sends 0 back.
                    objBuf = null;
                }

                if (objBuf is not null)
                {
                    // A split always returns at least one element, so the first field exists even
                    // when the text has no comma.
                    string[] szData = Strings.Split(new System.Text.ASCIIEncoding().GetString(objBuf), ",", -1, Microsoft.VisualBasic.CompareMethod.Binary);
                    string szJob = szData[0].ToUpper();
                    if (szJob == "REFRESHCONFIG")
                    {
                        try
                        {
                            // Before LoadThread has created the server, the command is ignored.
                            if (TCPServer is not null)
                                TCPServer.InitThisEcr();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (szJob == "QUIT_APP")
                    {
                        try
                        {
                            Shutdown();
                        }
                        catch (Exception)
                        {
                        }
                    }
                    else if (szJob == "MAX_APP")
                    {
                        try
                        {
                            // The window is shown first and then maximized, so MAX_APP also brings
                            // back a hidden window.
                            SetState(shown: true);
                            WindowState = FormWindowState.Maximized;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // The sender is told the text arrived even when the command failed, because
                    // each command's exceptions are swallowed.
                    m.Result = (IntPtr)1;
                }
                else
                {
                    m.Result = (IntPtr)0;
                }
            }
            else
            {
                m.Result = (IntPtr)0;
            }
        }

        /// <summary>
        /// Handles the session-end messages and WM_COPYDATA before the base window procedure.
        /// Exceptions are swallowed so that one failed message does not stop the message loop.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_ENDSESSION:
                    // Waits up to 4 seconds for the EPOS process to exit before stopping this
                    // server, then returns 1 and passes the message to the base procedure.
                    WaitForEposShutDown("WM_ENDSESSION", 4);
                    try
                    {
                        Shutdown();
                        m.Result = new IntPtr(1);
                        base.WndProc(ref m);
                    }
                    catch (Exception)
                    {
                    }

                    break;

                case WM_QUERYENDSESSION:
                    {
                        // The quit request runs on its own thread because SendQuitMessage sleeps
                        // and waits on other processes. Meanwhile the UI thread spends up to 2
                        // seconds in WaitForEposShutDown. That wait's DoEvents calls let the quit
                        // thread's posted log lines appear during the wait.
                        var pThread = new Thread(
                            new ParameterizedThreadStart(delegate { SendQuitMessage(m_szAppPath); }));
                        pThread.Start();
                        WaitForEposShutDown("WM_QUERYENDSESSION", 2);
                        try
                        {
                            // The base procedure gives the session-end query its default answer
                            // once the wait is over.
                            base.WndProc(ref m);
                        }
                        catch (Exception)
                        {
                        }

                        break;
                    }

                default:
                    // WM_COPYDATA is what another process uses to send a text command. A failure
                    // while handling it returns 0 to the sender, and the message is not passed to
                    // the base procedure.
                    if (m.Msg == modMain.WM_COPYDATA)
                    {
                        try
                        {
                            HandleCopyDataMsg(ref m);
                        }
                        catch (Exception)
                        {
                            m.Result = new IntPtr(0);
                        }
                    }
                    else
                    {
                        try
                        {
                            base.WndProc(ref m);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Polls every 100 ms until the EPOS process is no longer running or iSeconds have passed.
        /// It returns true when the process was found stopped and false when it was still running
        /// at the last check, so with 2 seconds it checks about 20 times. An exception ends the
        /// loop and returns the last value, which is true if the first check failed. DoEvents
        /// inside the loop means other window messages, including WndProc, can run while it waits.
        /// </summary>
        private bool WaitForEposShutDown(string szMSG, int iSeconds)
        {
            bool bRetVal = true;
            cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "In WaitForPosLinkShutDown: " + szMSG);
            var objSend = new cSendMessage();
            var dtMaxTime = DateTime.Now.AddSeconds(iSeconds);
            try
            {
                // The deadline is fixed before the loop, so time spent logging or in DoEvents
                // counts against it.
                while (DateTime.Now <= dtMaxTime)
                {
                    cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "WaitForPosLinkShutDown CheckProcessRun");
                    if (objSend.ProcessRunning(cSendMessage.eApplication.EPOS))
                    {
                        bRetVal = false;
                        cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "WaitForPosLinkShutDown " + szMSG + " Open");
                        Thread.Sleep(100);
                        Application.DoEvents();
                    }
                    else
                    {
                        bRetVal = true;
                        cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "WaitForPosLinkShutDown " + szMSG + " Not Open");
                        break;
                    }
                }
            }
            catch (Exception Ex)
            {
                cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "Out WaitForPosLinkShutDown EX: " + Ex.Message);
            }

            cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "Out WaitForPosLinkShutDown Ret: " + bRetVal.ToString() + " Msg: " + szMSG);
            return bRetVal;
        }

        /// <summary>
        /// Releases the tray icon, the database and the server. It passes false, so ExitApp does
        /// not close the form again or end the thread.
        /// </summary>
        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            ExitApp(false);
        }

        /// <summary>
        /// Every close request is cancelled and the window hidden instead, so closing the window
        /// leaves the server running. Ending the application goes through ExitApp.
        /// </summary>
        private void FrmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            e.Cancel = true;
            SetState(false);
        }

        /// <summary>
        /// Runs once when the form loads. It parses the command line, applies the starting
        /// visibility, sets up list columns and the tray menu, then starts the rest of startup on a
        /// separate thread.
        /// </summary>
        private void FrmMain_Load(object sender, EventArgs e)
        {
            m_objArgs = new cCommandLineArgs();
            if (m_objArgs.HelpShown)
            {
                // The shutdown is posted so that it runs after Load returns rather than from
                // inside it.
                BeginInvoke(new Action(Shutdown));
                return;
            }

            if (m_objArgs.get_Selected(cCommandLineArgs.eCommandArg.eRunFullScreen))
            {
                try
                {
                    // The flag is set to the opposite of the wanted state first, because SetState
                    // returns early when the flag already equals its argument.
                    _IsFormVisible = false;
                    SetState(true);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                try
                {
                    _IsFormVisible = true;
                    SetState(false);
                }
                catch (Exception)
                {
                }
            }

            // Column order must match the order in which AddListBoxItemServer adds subitems.
            lstServerLog.Columns.Clear();
            lstServerLog.Columns.Add("Date", 75, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("Time", 65, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("Thread", 60, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("From", 40, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("Job", 30, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("Port", 90, HorizontalAlignment.Left);
            lstServerLog.Columns.Add("Message", 600, HorizontalAlignment.Left);
            lstServerLog.FullRowSelect = true;
            lstServerLog.MultiSelect = false;
            // GUID is the fourth column, index 3, which RemoveConnectionItem compares against.
            lstConnections.Columns.Clear();
            lstConnections.Columns.Add("IP", 100, HorizontalAlignment.Left);
            lstConnections.Columns.Add("Time", 200, HorizontalAlignment.Left);
            lstConnections.Columns.Add("Job", 200, HorizontalAlignment.Left);
            lstConnections.Columns.Add("GUID", 200, HorizontalAlignment.Left);
            lstConnections.FullRowSelect = true;
            lstConnections.MultiSelect = false;
            // The server's threads fill this list while its tab may be hidden. Its handle is made
            // now, since Mono answers InvokeRequired from the control's own handle alone.
            _ = lstConnections.Handle;
            // These sixteen columns follow the order of the subitems in AddTrackItem, starting
            // with the file name as the row text.
            lstTracks.Columns.Clear();
            int iColWidth = 60;
            lstTracks.Columns.Add("TrackName", 200, HorizontalAlignment.Left);
            lstTracks.Columns.Add("Offset", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("TrackType", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("OnEcr", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("SubTotal", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("Location", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("SaleSuspend", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("Training", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("ClerkLastUsed", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("ItemCount", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("ClerkForNextPickup", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("LocalTrack", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("LockedToClerk", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("EFTLockedByECR", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("Engineer", iColWidth, HorizontalAlignment.Left);
            lstTracks.Columns.Add("TotalJournalItems", iColWidth, HorizontalAlignment.Left);
            lstTracks.FullRowSelect = true;
            lstTracks.MultiSelect = false;
            // Matches PopulateClerkLocks: clerk as row text, then ECR and location.
            lstClerkLocks.Columns.Clear();
            lstClerkLocks.Columns.Add("Clerk", 100, HorizontalAlignment.Left);
            lstClerkLocks.Columns.Add("ECR", 100, HorizontalAlignment.Left);
            lstClerkLocks.Columns.Add("Location", 100, HorizontalAlignment.Left);
            lstClerkLocks.FullRowSelect = true;
            lstClerkLocks.MultiSelect = false;
            m_bBeta = cUtilities.FileExists(m_szAppPath + "Beta.txt");
            // The menu is built only on the first load. Its positions 0 to 3 are the numbers that
            // the click handler and EnableMenuItems use.
            if (m_objPopupMenu == null)
            {
                m_objPopupMenu = new MenuStripEx();
                m_objPopupMenu.AddMenuItem(0, "Show");
                m_objPopupMenu.AddMenuItem(1, "Hide");
                m_objPopupMenu.AddMenuItem(2, "Exit");
                if (m_bBeta)
                    m_objPopupMenu.AddMenuItem(3, "Sim Trans");
                m_objPopupMenu.SetNotifyIcon(NotifyIcon1);
                m_objPopupMenu.MenuStripItemClicked += M_objPopupMenu_MenuStripItemClicked;
                // Exit, and Sim Trans if present, start disabled. NotifyIcon1_MouseDown enables
                // them only when a non-left click is made with Shift held.
                EnableMenuItems(false);
            }

            // Startup steps that can block, such as waiting for the SQL service and testing the
            // connection, run off the UI thread. Their log lines reach the list through
            // AddListBoxItemServer's BeginInvoke.
            var objThread = new Thread(LoadThread);
            objThread.Start();
        }

        /// <summary>
        /// Only Exit, and Sim Trans in beta mode, are switched. Show and Hide stay enabled at all
        /// times.
        /// </summary>
        private void EnableMenuItems(bool bEnabled)
        {
            m_objPopupMenu.EnableItem(2, bEnabled);
            if (m_bBeta)
                m_objPopupMenu.EnableItem(3, bEnabled);
        }

        /// <summary>
        /// Shows or hides the window and records the choice in _IsFormVisible. A modal form is only
        /// restored or minimized. Otherwise the form is shown, restored and brought to front, or
        /// hidden. With ShowInTaskbar off, a hidden form is reachable only through the tray icon.
        /// </summary>
        private void SetState(bool shown)
        {
            if (_IsFormVisible == shown)
                return;
            _IsFormVisible = shown;
            if (Modal)
            {
                if (_IsFormVisible)
                {
                    WindowState = FormWindowState.Normal;
                    BringToFront();
                }
                else
                {
                    WindowState = FormWindowState.Minimized;
                }
            }
            else if (_IsFormVisible)
            {
                Show();
                WindowState = FormWindowState.Normal;
                BringToFront();
            }
            else
            {
                Hide();
            }
        }

        /// <summary>
        /// Positions are those given when the menu was built in FrmMain_Load.
        /// </summary>
        private void M_objPopupMenu_MenuStripItemClicked(object sender, MenuStripEx.MenuStripExEventArgs e)
        {
            switch (e.MenuItemPos)
            {
                case 0:
                    {
                        SetState(true);
                        break;
                    }

                case 1:
                    {

                        SetState(false);
                        break;
                    }

                case 2:
                    {
                        // Exit needs Shift held at the moment of the click as well as the item
                        // being enabled. A click without Shift does nothing.
                        if (m_objMyComputer.Keyboard.ShiftKeyDown == true)
                        {
                            ExitApp(true);
                        }

                        break;
                    }

                case 3:
                    {
                        // Position 3 exists only when Beta.txt was present at load.
                        SimTrans_Click();
                        break;
                    }
            }
        }

        /// <summary>
        /// Startup, run on its own thread. It creates the log folder, logs a welcome line and, for
        /// SQL Express, waits for the service. It logs the path and the result of the database
        /// connection check, then creates and starts the server. Every failure is logged rather
        /// than thrown, and the server is started even when the database check fails.
        /// </summary>
        private void LoadThread()
        {
            cUtilities.CreateFolder(m_szAppPath + "LogFiles\\");
            var dbRec = new cRecordset();
            AddListBoxItemServer(0, 0, 0, "0", "Welcome To EposServer .Net Core Release" + cUtilities.FileVersionString(System.Reflection.Assembly.GetExecutingAssembly()));
            if (cRecordset.DatabaseType == cRecordset.eDatabase.SQLExress)
            {
                AddListBoxItemServer(0, 0, 0, "0", "Checking SQL Service");
                // Waits on the named SQL Express service. Either outcome only adds a log line, and
                // startup continues.
                var objService = new cWindowsService("MSSQL$SQLEXPRESS");
                if (objService.WaitForStart())
                {
                    AddListBoxItemServer(0, 0, 0, "0", "SQL Service Started");
                }
                else
                {
                    AddListBoxItemServer(0, 0, 0, "0", "SQL Service Not Running");
                }
            }

            AddListBoxItemServer(0, 0, 0, "0", "App Path = " + m_szAppPath);
            // Passed by reference as null. The result is read only from the returned object.
            Label lblReturn = null;
            var objConnResult = dbRec.VaildSqlConnection(m_szAppPath, ref lblReturn);
            if (objConnResult.m_bOK == false)
            {
                AddListBoxItemServer(0, 0, 0, "0", "DataBase Error: " + objConnResult.m_szError);
            }
            else
            {
                AddListBoxItemServer(0, 0, 0, "0", "SQL Connection OK");
            }

            if (m_bMemoryWatch == true)
            {
                AddListBoxItemServer(0, 0, 0, "0", "MEMWatch Enabled");
            }

            try
            {
                // Assigning through the property attaches the event handlers before StartServer,
                // so events raised during startup are already handled.
                TCPServer = new cTCPServer2();
            }
            catch (Exception Ex)
            {
                AddListBoxItemServer(0, 0, 0, "0", "TCPServer Exception: " + Ex.Message);
            }

            try
            {
                // Uses port 16000 and above-normal thread priority. It is skipped when
                // construction failed and left the property null.
                if (TCPServer is not null)
                    TCPServer.StartServer(m_szAppPath, 16000, cTCPServer2.eNumServerType.SERVERONLY, true, ThreadPriority.AboveNormal);
            }
            catch (Exception Ex)
            {
                AddListBoxItemServer(0, 0, 0, "0", "StartServer Exception: " + Ex.Message);
            }

            if (m_bMemoryWatch == true)
            {
                if (TCPServer is not null)
                {
                    TCPServer.MemoryWatch = true;
                }
            }

            // The tray starts with the no-connection icon until the first OnConnect.
            SafeSetIcon(m_objCommsOffIcon);
            AddListBoxItemServer(0, 0, 0, "0", "Out LoadThread");
        }

        /// <summary>
        /// Teardown in a fixed order: the tray icon is disposed, the database closed and the server
        /// stopped. Only when bCloseForm is true is the form closed and the UI thread's message
        /// loop ended. Shutdown passes true, and FormClosed passes false because the form is
        /// already closing.
        /// </summary>
        private void ExitApp(bool bCloseForm)
        {
            try
            {
                // Disposing first removes the icon from the tray right away. Later SafeSetIcon
                // calls fail inside their own try blocks.
                NotifyIcon1.Dispose();
            }
            catch (Exception)
            {
            }

            cRecordset.CloseDatabase(false, m_szAppPath);
            if (TCPServer is not null)
            {
                TCPServer.StopServer(true);
            }

            if (bCloseForm == true)
            {
                base.Close();
                try
                {
                    Application.ExitThread();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Beta test action that sends test transactions over UDP to this terminal's record. It
        /// does nothing when cGlobal.gblThisEcr is null, and input that is not a number is passed
        /// to StringToInt.
        /// </summary>
        private void SimTrans_Click()
        {
            if (cGlobal.gblThisEcr is not null)
            {
                int iNo = cUtilities.StringToInt(Interaction.InputBox("Enter No Of Transactions", "Input", "", -1, -1));
                // Entering 3 sends 3 test transactions; zero or a negative count sends none. All
                // of this runs on the UI thread.
                for (int n = 0; n < iNo; n++)
                {
                    // A new sender is made for each transaction, and its socket is closed before
                    // the next one.
                    var objUDP = new cUDPSender(m_szAppPath, cUDPSender.eIRCJobTypes.WINDOWSEcrTestTrans, string.Empty, cGlobal.gblThisEcr);
                    bool bOK = objUDP.RunJob(cGlobal.gblThisEcr);
                    objUDP.CloseSocket();
                    // Results are logged only when a server exists, but the transactions are sent
                    // either way.
                    if (TCPServer is not null)
                    {
                        if (bOK)
                        {
                            DoStatus(0, 0, 0, "0", "Simulate Transaction Message OK");
                        }
                        else
                        {
                            DoStatus(0, 0, 0, "0", "Simulate Transaction FAIL");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the tray icon as connected and lists the client. Both helpers marshal to the UI
        /// thread, so this handler can be raised from any thread.
        /// </summary>
        private void TCPServer_OnConnect(object sender, cTCPServer2.TCPServerEventArgs e)
        {
            if (!m_bMemoryWatch)
            {
                SafeSetIcon(m_objCommsOnIcon);
                AddConnectionItem(e.ClientIP, DateTime.Now, e.JobCode, e.GUID);
            }
        }

        /// <summary>
        /// Any disconnect switches the icon to off, even while other connections are still listed.
        /// </summary>
        private void TCPServer_OnDisconnect(object sender, cTCPServer2.TCPServerEventArgs e)
        {
            if (!m_bMemoryWatch)
            {
                SafeSetIcon(m_objCommsOffIcon);
                RemoveConnectionItem(e.GUID);
            }
        }

        /// <summary>
        /// The client IP is shown and logged in the Port column, and the job enum is passed as its
        /// integer value.
        /// </summary>
        private void TCPServer_Status(object sender, cTCPServer2.TCPServerEventArgs e)
        {
            DoStatus(e.ThreadID, e.FromEcr, (int)e.JobCode, e.ClientIP, e.Message);
        }

        /// <summary>
        /// Every status line goes both to the on-screen log and to the log file. Exceptions from
        /// either are swallowed so the caller, often a server thread, keeps running.
        /// </summary>
        private void DoStatus(long lThreadID, int iFromEcr, int iJobNo, string szPort, string szMessage)
        {
            try
            {
                AddListBoxItemServer(lThreadID, iFromEcr, iJobNo, szPort, szMessage);
                LogEntry(lThreadID, iFromEcr, iJobNo, szPort, szMessage);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds a pipe-separated file line: date|hh:mm:ss|thread|ecr|job|port|message. Thread 123
        /// becomes "0000000123", ECR 5 becomes "0005", and port "0" is right-aligned in 26
        /// characters. A null port throws, and DoStatus catches it.
        /// </summary>
        private void LogEntry(long lThreadID, long lFromEcr, long lJobNo, string szPort, string szMessage)
        {
            string szMsg = string.Empty;
            szMsg = szMsg + DateTime.Now.ToShortDateString() + "|";
            szMsg = szMsg + DateTime.Now.Hour.ToString().PadLeft(2, '0') + ":" + DateTime.Now.Minute.ToString().PadLeft(2, '0') +":"+DateTime.Now.Second.ToString().PadLeft(2, '0') +  "|";
            szMsg = szMsg + lThreadID.ToString().PadLeft(10, '0') + "|";
            szMsg = szMsg + lFromEcr.ToString().PadLeft(4, '0') + "|";
            szMsg = szMsg + lJobNo.ToString().PadLeft(10, '0') + "|";
            szMsg = szMsg + szPort.PadLeft(26) + "|";
            szMsg = szMsg + szMessage;
            cLog.Log(m_szAppPath, cLog.eLogType.LOGTOFILE, szMsg);
        }

        private void BtnQuitServer_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED QUIT SERVER");
            Shutdown();
        }

        /// <summary>
        /// On the UI thread DoStatus adds its row before the clear, so that row disappears at once.
        /// It stays in the log file.
        /// </summary>
        private void BtnClearMessages_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED CLEAR MESSAGES");
            lstServerLog.Items.Clear();
            MemoryManagement.FlushAllMemory();
        }

        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Shutdown();
        }

        /// <summary>
        /// Asks EPOS to quit with a window message first. A result of 0, or an EPOS window still
        /// open 500 ms after another result, counts as running. When the process counts as running
        /// and this terminal's record is known, QUIT_APP is also sent over UDP. When neither holds,
        /// no UDP message is sent. It runs on worker threads, and DoStatus marshals the log lines.
        /// </summary>
        private void SendQuitMessage(string szAppPath)
        {

            if (TCPServer is not null)
            {
                DoStatus(0, 0, 0, "0", "Sending QUIT_APP Message To Pos");
            }

            var objSend = new cSendMessage();
            cSendMessage.SENDMESSAGE_RESULT objSendMsg;
            bool bRunningOK = false;
            // Try send message method
            objSendMsg = objSend.SendMessage(cSendMessage.eApplication.EPOS, "QUIT_APP");
            if (TCPServer is not null)
            {
                DoStatus(0, 0, 0, "0", "QUIT_APP Message Sent OK With Result: " + objSendMsg.iResult.ToString() + " COMMOK: " + objSendMsg.bCommOK.ToString());
            }

            if (objSendMsg.iResult == 0)
            {
                bRunningOK = true;
            }
            else
            {
                // Gives EPOS half a second before checking whether its window is still open.
                Thread.Sleep(500);
                if (objSend.WindowOpen(cSendMessage.eApplication.EPOS))
                {
                    bRunningOK = true;
                }
            }

            // Both operands of the non-short-circuit & are always evaluated. Both are plain reads,
            // so the result is the same as with &&.
            if (bRunningOK == true & cGlobal.gblThisEcr is not null)
            {
                // Try UDP method
                if (TCPServer is not null)
                {
                    DoStatus(0, 0, 0, "0", "QUIT_APP With UDP Method");
                }

                var objUDP = new cUDPSender(szAppPath, cUDPSender.eIRCJobTypes.WINDOWSQuitApp, "QUIT_APP", cGlobal.gblThisEcr);
                bool bOK = objUDP.RunJob(cGlobal.gblThisEcr);
                objUDP.CloseSocket();
                if (TCPServer is not null)
                {
                    if (bOK == true)
                    {
                        DoStatus(0, 0, 0, "0", "UDP QUIT_APP Message OK");
                    }
                    else
                    {
                        DoStatus(0, 0, 0, "0", "UDP QUIT_APP Message FAIL");
                    }
                }
            }
        }

        /// <summary>
        /// The quit request runs on a separate thread so the UI stays responsive while
        /// SendQuitMessage waits.
        /// </summary>
        private void BtnQuitPosLink_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED QUIT APP");
            // Start the child thread.
            var objThread = new Thread(
                             new ParameterizedThreadStart(delegate { SendQuitMessage(m_szAppPath); }));
            objThread.Start();
        }

        /// <summary>
        /// Asks EPOS to refresh its cache. A UDP CacheRefreshPLULocal job is sent first when this
        /// terminal's record is known. The window message "RECACHE," is sent only when UDP failed
        /// or no record exists, and its first comma field is "RECACHE".
        /// </summary>
        private void RecacheProc()
        {
            if (TCPServer is not null)
            {
                DoStatus(0, 0, 0, "0", "Sending RECACHE Message To Pos");
            }

            bool bRunningOK = false;
            if (bRunningOK is false && cGlobal.gblThisEcr is not null)
            {
                // Try UDP method
                var objUDP = new cUDPSender(m_szAppPath, cUDPSender.eIRCJobTypes.CacheRefreshPLULocal, string.Empty, cGlobal.gblThisEcr);
                bRunningOK = objUDP.RunJob(cGlobal.gblThisEcr);
                objUDP.CloseSocket();
                if (TCPServer is not null)
                {
                    if (bRunningOK == true)
                    {
                        DoStatus(0, 0, 0, "0", "UDP RECACHE Message OK");
                    }
                    else
                    {
                        DoStatus(0, 0, 0, "0", "UDP RECACHE Message FAIL");
                    }
                }
            }

            if (bRunningOK is false)
            {
                // Try send message method
                var objSend = new cSendMessage();
                cSendMessage.SENDMESSAGE_RESULT objSendMsg;
                objSendMsg = objSend.SendMessage(cSendMessage.eApplication.EPOS, "RECACHE," + string.Empty);
                // bCommOK decides whether the send is reported. The result code is logged only
                // when the message went through.
                if (objSendMsg.bCommOK == true)
                {
                    if (TCPServer is not null)
                    {
                        DoStatus(0, 0, 0, "0", "RECACHE Message Sent OK With Result: " + objSendMsg.iResult.ToString());
                    }
                }
                else if (TCPServer is not null)
                {
                    DoStatus(0, 0, 0, "0", "RECACHE Message Did Not Send");
                }
            }
        }

        /// <summary>
        /// Runs on its own thread so that UDP or window-message waits do not block the UI.
        /// </summary>
        private void BtnRecache_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED RECACHE");
            var objThread = new Thread(RecacheProc);
            objThread.Start();
        }

        /// <summary>
        /// The status line is written before the toggle. When pausing, it appears on screen. When
        /// resuming, the list is still paused, so it reaches only the log file.
        /// </summary>
        private void BtnPause_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED PAUSE");
            m_bPause = !m_bPause;
        }

        /// <summary>
        /// In beta mode this button runs the transaction simulation instead of showing server
        /// information.
        /// </summary>
        private void BtnInfo_Click(object sender, EventArgs e)
        {
            if (m_bBeta == true)
            {
                SimTrans_Click();
            }
            else
            {
                DoStatus(0, 0, 0, "0", "USER PRESSED INFO");
                if (TCPServer is not null)
                {
                    TCPServer.DisplayInfo();
                }

                MemoryManagement.FlushAllMemory();
            }
        }

        private void BtnSimBC_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED SIMBE");
            // InputBox returns an empty string on Cancel, so Cancel sends nothing.
            string szBC = Interaction.InputBox("Enter String", "Input", "", -1, -1);
            if (szBC is not null && szBC.Length > 0)
            {
                var objSim = new cSendKeyStrokes();
                objSim.SendMessage(szBC);
            }
        }

        /// <summary>
        /// The Tracks and Clerk Locks tabs are rebuilt each time they are selected and are not
        /// refreshed while they stay open. Errors are swallowed and leave the list partly filled.
        /// </summary>
        private void TabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (TabControl1.SelectedTab == TabPage3)
            {
                try
                {
                    PopulateTracks();
                }
                catch (Exception)
                {
                }
            }

            if (TabControl1.SelectedTab == TabPage4)
            {
                try
                {
                    PopulateClerkLocks();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Lists every TrackingMaster row where IsBackup is 0. One record object is reused for
        /// every row, which works because AddTrackItem copies each value into text. Close is called
        /// even when Open fails.
        /// </summary>
        private void PopulateTracks()
        {
            var objtbl = new cTrackingMaster();
            var objTrackRec = new cTrackMasterRec();
            lstTracks.Items.Clear();
            if (objtbl.Open("Select * From TrackingMaster Where IsBackup=0", true))
            {
                while (objtbl.EOF == false)
                {
                    objTrackRec.InitFromDatabase(objtbl);
                    AddTrackItem(objTrackRec);
                    objtbl.MoveNext();
                }
            }

            objtbl.Close();
        }

        /// <summary>
        /// Lists the clerk locks the server reports, one row for each dictionary entry. An entry
        /// whose value is not a cClerkStatus throws, and the tab handler catches it. Nothing is
        /// listed until the server exists.
        /// </summary>
        private void PopulateClerkLocks()
        {
            lstClerkLocks.Items.Clear();
            if (TCPServer is not null)
            {
                var objLocks = cTCPServer2.GetClerkStatus();
                if (objLocks is not null)
                {
                    foreach (System.Collections.DictionaryEntry objEntry in objLocks)
                    {
                        var objStatus = (cTCPServer2.cClerkStatus)objEntry.Value;
                        var objItemRow = new System.Windows.Forms.ListViewItem();
                        objItemRow.Text = objStatus.Clerk.ToString();
                        System.Windows.Forms.ListViewItem.ListViewSubItem objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = objStatus.Ecr.ToString() };
                        objItemRow.SubItems.Add(objSubItemColumn);
                        objSubItemColumn = new System.Windows.Forms.ListViewItem.ListViewSubItem() { Text = objStatus.Location.ToString() };
                        objItemRow.SubItems.Add(objSubItemColumn);
                        lstClerkLocks.Items.Add(objItemRow);
                    }
                }
            }
        }

        private void BtnSimDallas_Click(object sender, EventArgs e)
        {
            DoStatus(0, 0, 0, "0", "USER PRESSED SIM DALLAS");
            // A non-empty string is sent as a key logon and an empty one as a logoff. Cancel
            // yields an empty string, so Cancel sends a logoff.
            string szKey = Interaction.InputBox("Enter String", "Input", "", -1, -1);
            if (szKey is not null)
            {
                var objSim = new cSendKeyStrokes();
                if (szKey.Length > 0)
                {
                    objSim.SendKeyLogon(szKey);
                }
                else
                {
                    objSim.SendKeyLogoff();
                }
            }
        }

        /// <summary>
        /// Passes the update to SignalTrackUpdate, which sends it on its own thread.
        /// cGlobal.gblThisEcr is taken as it stands when the event fires.
        /// </summary>
        private void TCPServer_OnTrackUpdated(object sender, cTCPServer2.TrackUpdatedEventArgs e)
        {
            try
            {
                DoStatus(0, 0, 0, "0", "TrackUpdated Message Signal Start Send");
                var objSignal = new SignalTrackUpdate(e, cGlobal.gblThisEcr, m_szAppPath);
                objSignal.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same hand-off as track updates, but through SignalKioskUpdate and its own lock.
        /// </summary>
        private void TCPServer_OnKioskOrderUpdated(object sender, cTCPServer2.KioskOrderUpdatedEventArgs e)
        {
            try
            {
                DoStatus(0, 0, 0, "0", "OnKioskOrderUpdated Message Signal Start Sent");
                var objSignal = new SignalKioskUpdate(e, cGlobal.gblThisEcr, m_szAppPath);
                objSignal.Start();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Later log writes and UDP senders use the new path. Signal objects already created keep
        /// the path they were given.
        /// </summary>
        private void TCPServer_OnWorkingFolderChanged(object sender, cTCPServer2.TCPServerEventArgs e)
        {
            m_szAppPath = e.Message;
        }

        #region class SignalTrackUpdate
        /// <summary>
        /// Sends one track-update notice over UDP on a new thread. The static lock lets only one
        /// track-update send run at a time, and others wait in turn. Nothing is sent when the ECR
        /// record was null at creation. The sender is built with cGlobal.gblThisEcr as it is at
        /// send time, while RunJob gets the record captured at creation.
        /// </summary>
        private class SignalTrackUpdate
        {

            private cECRRec m_objEcrRec;
            private cTCPServer2.TrackUpdatedEventArgs m_e;
            private string m_szAppPath = string.Empty;
            public SignalTrackUpdate(cTCPServer2.TrackUpdatedEventArgs e, cECRRec objThisEcr, string szAppPath)
            {
                m_objEcrRec = objThisEcr;
                m_e = e;
                m_szAppPath = szAppPath;
            }

            public void Start()
            {
                var objThread = new Thread(DoWork);
                objThread.Start();
            }

            private void DoWork()
            {
                lock (m_objLock)
                {
                    if (m_objEcrRec is not null)
                    {
                        var objUDP = new cUDPSender(m_szAppPath, cUDPSender.eIRCJobTypes.WINDOWSTrackUpdate, m_e.TCPSendString, cGlobal.gblThisEcr) { MultiReplyTimeOut = 3 };
                        objUDP.RunJob(m_objEcrRec);
                        objUDP.CloseSocket();
                    }
                }
            }

            /// <summary>
            /// Static, so it is shared by all instances and orders every track-update send.
            /// </summary>
            private static object m_objLock = new object();
        }
        #endregion class SignalTrackUpdate
        #region class SignalKioskUpdate
        /// <summary>
        /// Kiosk-order counterpart of SignalTrackUpdate. It has its own static lock, so kiosk and
        /// track sends never wait on each other.
        /// </summary>
        private class SignalKioskUpdate
        {

            private cECRRec m_objEcrRec;
            private cTCPServer2.KioskOrderUpdatedEventArgs m_e;
            private string m_szAppPath = string.Empty;
            public SignalKioskUpdate(cTCPServer2.KioskOrderUpdatedEventArgs e, cECRRec objThisEcr, string szAppPath)
            {
                m_objEcrRec = objThisEcr;
                m_e = e;
                m_szAppPath = szAppPath;
            }

            public void Start()
            {
                var objThread = new Thread(DoWork);
                objThread.Start();
            }

            private void DoWork()
            {
                lock (m_objLock)
                {
                    if (m_objEcrRec is not null)
                    {
                        var objUDP = new cUDPSender(m_szAppPath, cUDPSender.eIRCJobTypes.WINDOWSKioskUpdated, m_e.TCPSendString, cGlobal.gblThisEcr) { MultiReplyTimeOut = 3 };
                        objUDP.RunJob(m_objEcrRec);
                        objUDP.CloseSocket();
                    }
                }
            }

            private static object m_objLock = new object();
        }
        #endregion class SignalKioskUpdate
        /// <summary>
        /// A left click toggles the window. Any other button updates the menu: with Shift held,
        /// Exit, and Sim Trans in beta mode, are enabled, and otherwise disabled. Clicks are
        /// ignored until FrmMain_Load has built the popup menu.
        /// </summary>
        private void NotifyIcon1_MouseDown(object sender, MouseEventArgs e)
        {
            if (m_objPopupMenu is not null)
            {
                if (e.Button == MouseButtons.Left)
                {
                    SetState(!_IsFormVisible);
                }
                else if (m_objMyComputer.Keyboard.ShiftKeyDown)
                {
                    EnableMenuItems(true);
                }
                else
                    EnableMenuItems(false);
            }
        }
    }
}
