/*
 * Runs a TCP request server. StartServer may first load this till's Ecr row, then a background
 * thread accepts connections and starts a background thread for each one. Each connection thread
 * reads one line, splits off the job and the sending till, lets DoJob raise the matching event or
 * run ClerkJob, writes one reply line and closes. Clerk locks sit in one static Hashtable locked
 * on itself, so every instance and thread sees the same locks, and GetClerkStatus hands out a
 * copy. Every step is reported through Status by DoStatus, which builds fresh arguments stamped
 * with the current thread.
 */
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EposDatabase;

namespace EposComms
{
    /// <summary>
    /// The back-end TCP server. A till opens one connection a request, writes one ASCII line
    /// "JOB,ECR,DATA" and gets one reply line: OK, LOCKED,&lt;ecr&gt; or ERROR.
    /// </summary>
    public class cTCPServer2
    {
        /// <summary>
        /// The numbers are what a till writes in the JOB field; ServeClient casts the parsed number
        /// straight to this type, so renumbering changes which job a request runs.
        /// </summary>
        public enum IRCJobTypes
        {
            TrackUpdated = 1,
            KioskOrderUpdated = 2,
            ClerkLock = 3,
            ClerkUnlock = 4,
            WorkingFolder = 5
        }

        /// <summary>
        /// The only server type; StartServer keeps it just for DisplayInfo to report.
        /// </summary>
        public enum eNumServerType
        {
            SERVERONLY
        }

        /// <summary>
        /// One request's details; ServeClient builds one per connection and hands that same object
        /// to OnConnect, OnDisconnect and OnWorkingFolderChanged.
        /// </summary>
        public class TCPServerEventArgs : EventArgs
        {
            public string ClientIP { get; set; } = string.Empty;
            public IRCJobTypes JobCode { get; set; }
            public string GUID { get; set; } = string.Empty;
            public int FromEcr { get; set; }
            public long ThreadID { get; set; }
            public string Message { get; set; } = string.Empty;
        }

        public class TrackUpdatedEventArgs : EventArgs
        {
            // The text that the server passes on to this till.
            public string TCPSendString { get; set; } = string.Empty;
        }

        /// <summary>
        /// Carries the same TCPSendString, so the kiosk event gets a type of its own but no new
        /// data.
        /// </summary>
        public class KioskOrderUpdatedEventArgs : TrackUpdatedEventArgs
        {
        }

        /// <summary>
        /// The value stored in m_objClerkLocks under the clerk's number.
        /// </summary>
        public class cClerkStatus
        {
            public int Clerk { get; set; }
            public int Ecr { get; set; }
            public int Location { get; set; }
        }

        public event EventHandler<TCPServerEventArgs> OnConnect;
        public event EventHandler<TCPServerEventArgs> OnDisconnect;
        public event EventHandler<TCPServerEventArgs> Status;
        public event EventHandler<TrackUpdatedEventArgs> OnTrackUpdated;
        public event EventHandler<KioskOrderUpdatedEventArgs> OnKioskOrderUpdated;
        public event EventHandler<TCPServerEventArgs> OnWorkingFolderChanged;

        // Clerk locks, keyed by clerk, are shared by every connection and every server.
        private static readonly Hashtable m_objClerkLocks = new Hashtable();

        private TcpListener m_objListener;
        private Thread m_objListenThread;
        private string m_szAppPath = string.Empty;
        private int m_iPort;
        private eNumServerType m_eServerType;
        /// <summary>
        /// Counts every finished connection, readable or not; only connection threads add to it,
        /// through Interlocked.
        /// </summary>
        private long m_lRequests;
        /// <summary>
        /// Connections being served now: raised on entry to ServeClient, lowered in its finally
        /// block.
        /// </summary>
        private int m_iConnections;

        // While set, a status line after each request gives the memory in use.
        public bool MemoryWatch { get; set; }

        /// <summary>
        /// Listens on every address; the listening thread runs at ePriority and hands each
        /// connection to a thread of its own.
        /// </summary>
        public void StartServer(string szAppPath, int iPort, eNumServerType eServerType, bool bInitThisEcr, ThreadPriority ePriority)
        {
            m_szAppPath = szAppPath;
            m_iPort = iPort;
            m_eServerType = eServerType;
            // InitThisEcr runs on the caller's thread before the port opens; a failed query only
            // leaves cGlobal.gblThisEcr null.
            if (bInitThisEcr)
                InitThisEcr();
            m_objListener = new TcpListener(IPAddress.Any, iPort);
            m_objListener.Start();
            // Background threads do not keep the process alive, so the program can end without
            // StopServer.
            m_objListenThread = new Thread(ListenThread) { Priority = ePriority, IsBackground = true };
            m_objListenThread.Start();
            DoStatus(new TCPServerEventArgs(), "Server Started On Port " + iPort.ToString());
        }

        /// <summary>
        /// Stops listening, so the port is free again; bWait waits for the listening thread.
        /// </summary>
        public void StopServer(bool bWait)
        {
            // A second call, or a call before StartServer, does nothing.
            if (m_objListener == null)
                return;
            // Closing the listener makes the blocked AcceptTcpClient throw, which ends
            // ListenThread.
            m_objListener.Stop();
            if (bWait)
                m_objListenThread.Join();
            m_objListener = null;
            DoStatus(new TCPServerEventArgs(), "Server Stopped");
        }

        private void ListenThread()
        {
            try
            {
                while (true)
                {
                    TcpClient objClient = m_objListener.AcceptTcpClient();
                    // The TcpClient goes in as the thread's state object; a slow till holds up
                    // only its own thread.
                    new Thread(ServeClient) { IsBackground = true }.Start(objClient);
                }
            }
            catch (Exception)
            {
                // Stop closes the listener, and the waiting accept ends with an exception.
            }
        }

        private void ServeClient(object objState)
        {
            var objClient = (TcpClient)objState;
            // The GUID ties together the status lines of one connection.
            var e = new TCPServerEventArgs { GUID = Guid.NewGuid().ToString(), ThreadID = Thread.CurrentThread.ManagedThreadId };
            Interlocked.Increment(ref m_iConnections);
            try
            {
                e.ClientIP = ((IPEndPoint)objClient.Client.RemoteEndPoint).Address.ToString();
                // 10,000 ms: a till that sends no full line within ten seconds makes ReadLine
                // throw, and the catch logs it with no reply written.
                objClient.ReceiveTimeout = 10000;
                NetworkStream objStream = objClient.GetStream();
                // A connection closed with nothing sent reads as null, becomes an empty line and
                // is answered ERROR below.
                string szLine = new StreamReader(objStream, Encoding.ASCII).ReadLine() ?? string.Empty;
                // DATA is the rest of the line and may hold commas of its own.
                string[] szParts = szLine.Split(new[] { ',' }, 3);
                int iJob = 0;
                int iEcr = 0;
                // JOB and ECR must both be whole numbers; for example "1,5,T1,2" splits into "1",
                // "5" and "T1,2", while "hello" gives one part and is unreadable.
                bool bReadable = szParts.Length >= 2 && int.TryParse(szParts[0], out iJob) && int.TryParse(szParts[1], out iEcr);
                // Set even when unreadable; a part that failed to parse, or was never tried, stays
                // 0. A number outside IRCJobTypes still casts and reaches DoJob's default case.
                e.JobCode = (IRCJobTypes)iJob;
                e.FromEcr = iEcr;

                // OnConnect fires before any job runs and, like every event here, runs on this
                // connection's thread.
                OnConnect?.Invoke(this, e);
                string szReply;
                if (bReadable)
                {
                    // DATA is empty when the line holds only JOB and ECR.
                    szReply = DoJob(e, szParts.Length > 2 ? szParts[2] : string.Empty);
                }
                else
                {
                    DoStatus(e, "Request Not Readable: " + szLine);
                    szReply = "ERROR";
                }

                // The reply ends in CRLF so the till can read it as one line.
                byte[] objReply = Encoding.ASCII.GetBytes(szReply + "\r\n");
                objStream.Write(objReply, 0, objReply.Length);
            }
            catch (Exception Ex)
            {
                DoStatus(e, "Connection Error: " + Ex.Message);
            }
            finally
            {
                // The finally block also runs after a failed read, so every connection is closed,
                // taken off m_iConnections, counted in m_lRequests and ends with OnDisconnect.
                objClient.Close();
                Interlocked.Decrement(ref m_iConnections);
                Interlocked.Increment(ref m_lRequests);
                OnDisconnect?.Invoke(this, e);
                if (MemoryWatch)
                    DoStatus(e, "Memory In Use: " + GC.GetTotalMemory(false).ToString());
            }
        }

        /// <summary>
        /// Maps the job to its event or clerk action and returns the reply text; handlers run
        /// before the reply is written, so a slow handler delays the till's answer.
        /// </summary>
        private string DoJob(TCPServerEventArgs e, string szData)
        {
            switch (e.JobCode)
            {
                case IRCJobTypes.TrackUpdated:
                    DoStatus(e, "Track Updated: " + szData);
                    OnTrackUpdated?.Invoke(this, new TrackUpdatedEventArgs { TCPSendString = szData });
                    return "OK";

                case IRCJobTypes.KioskOrderUpdated:
                    DoStatus(e, "Kiosk Order Updated: " + szData);
                    OnKioskOrderUpdated?.Invoke(this, new KioskOrderUpdatedEventArgs { TCPSendString = szData });
                    return "OK";

                case IRCJobTypes.ClerkLock:
                    return ClerkJob(e, szData, true);

                case IRCJobTypes.ClerkUnlock:
                    return ClerkJob(e, szData, false);

                case IRCJobTypes.WorkingFolder:
                    DoStatus(e, "Working Folder: " + szData);
                    // Only this job writes to e itself, so the handler finds the folder in
                    // e.Message.
                    e.Message = szData;
                    OnWorkingFolderChanged?.Invoke(this, e);
                    return "OK";

                default:
                    DoStatus(e, "Unknown Job: " + ((int)e.JobCode).ToString());
                    return "ERROR";
            }
        }

        /// <summary>
        /// Locks the clerk in "CLERK,LOCATION" to the sending till, or frees the clerk in "CLERK".
        /// A till can neither take nor free a clerk that another till holds.
        /// </summary>
        private string ClerkJob(TCPServerEventArgs e, string szData, bool bLock)
        {
            string[] szParts = szData.Split(',');
            // Empty DATA splits into one empty part, so it fails here and is answered ERROR.
            if (!int.TryParse(szParts[0], out int iClerk))
            {
                DoStatus(e, "Clerk Not Readable: " + szData);
                return "ERROR";
            }

            // The check and the change run under one lock, so two tills cannot both take a free
            // clerk.
            lock (m_objClerkLocks)
            {
                var objStatus = (cClerkStatus)m_objClerkLocks[iClerk];
                // The till that holds the lock may lock again, which replaces the location, or
                // unlock; for example, clerk 7 held by till 2 answers "LOCKED,2" to till 3.
                if (objStatus != null && objStatus.Ecr != e.FromEcr)
                {
                    DoStatus(e, "Clerk " + iClerk.ToString() + " Locked By Ecr " + objStatus.Ecr.ToString());
                    return "LOCKED," + objStatus.Ecr.ToString();
                }

                // Unlocking a clerk that no till holds still answers OK; a missing or unreadable
                // LOCATION is stored as 0.
                if (bLock)
                    m_objClerkLocks[iClerk] = new cClerkStatus { Clerk = iClerk, Ecr = e.FromEcr, Location = szParts.Length > 1 ? cUtilities.StringToInt(szParts[1]) : 0 };
                else
                    m_objClerkLocks.Remove(iClerk);
            }

            DoStatus(e, "Clerk " + iClerk.ToString() + (bLock ? " Locked" : " Unlocked"));
            return "OK";
        }

        /// <summary>
        /// A copy of the clerk locks as they stand, keyed by clerk.
        /// </summary>
        public static Hashtable GetClerkStatus()
        {
            lock (m_objClerkLocks)
            {
                // The copy is made under the lock so a caller can enumerate it while connections
                // change the table; its entries are the same cClerkStatus objects, which ClerkJob
                // replaces rather than changes.
                return new Hashtable(m_objClerkLocks);
            }
        }

        /// <summary>
        /// Loads this till's row (ThisEcr in App.config) from the Ecr table into cGlobal.gblThisEcr.
        /// </summary>
        public void InitThisEcr()
        {
            // A missing or non-numeric ThisEcr gives till 0.
            int iEcr = cUtilities.StringToInt(ConfigurationManager.AppSettings["ThisEcr"]);
            var objRs = new cRecordset();
            objRs.AddParameter("@EcrNo", iEcr);
            cECRRec objEcr = null;
            if (objRs.Open("Select * From Ecr Where EcrNo=@EcrNo", true) && !objRs.EOF)
            {
                objEcr = new cECRRec();
                objEcr.InitFromDatabase(objRs);
            }

            objRs.Close();
            // Set even when null, so a till no longer found clears any record loaded before.
            cGlobal.gblThisEcr = objEcr;
            if (objEcr != null)
                DoStatus(new TCPServerEventArgs(), "This Ecr " + iEcr.ToString() + " Loaded: " + objEcr.IPAddress + " UDP Port " + objEcr.UDPPort.ToString());
            else
                DoStatus(new TCPServerEventArgs(), "This Ecr " + iEcr.ToString() + " Not Found");
        }

        public void DisplayInfo()
        {
            var e = new TCPServerEventArgs();
            DoStatus(e, "Port: " + m_iPort.ToString());
            DoStatus(e, "Server Type: " + m_eServerType.ToString());
            // Interlocked.Read gives the whole 64-bit value even where a long is not read in one
            // step.
            DoStatus(e, "Requests Served: " + Interlocked.Read(ref m_lRequests).ToString());
            DoStatus(e, "Connections Open: " + m_iConnections.ToString());
            DoStatus(e, "Clerk Locks Held: " + GetClerkStatus().Count.ToString());
            DoStatus(e, "This Ecr: " + (cGlobal.gblThisEcr != null ? cGlobal.gblThisEcr.EcrNo.ToString() : "Not Loaded"));
        }

        private void DoStatus(TCPServerEventArgs e, string szMessage)
        {
            // Handlers get a new object: the request's fields are copied, but ThreadID is the
            // thread reporting now, and e itself is left unchanged.
            Status?.Invoke(this, new TCPServerEventArgs { ClientIP = e.ClientIP, JobCode = e.JobCode, GUID = e.GUID, FromEcr = e.FromEcr, ThreadID = Thread.CurrentThread.ManagedThreadId, Message = szMessage });
        }
    }
}
