/*
 * Sends one job to tills by UDP and waits for each till's acknowledgement. The constructor fixes
 * the job, its data and the sending till. RunJob can then be called once per till, reusing the one
 * socket to send "JOB,ECR,DATA" and to read one datagram back. CloseSocket ends that socket, so it
 * comes after the last RunJob.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using EposDatabase;

namespace EposComms
{
    /// <summary>
    /// Passes news to a till by UDP: one datagram "JOB,ECR,DATA" to the till's IPAddress and
    /// UDPPort, which the till answers with "OK,JOB".
    /// </summary>
    public class cUDPSender
    {
        /// <summary>
        /// The numbers go in the JOB field and must come back in the till's "OK,JOB" answer.
        /// </summary>
        public enum eIRCJobTypes
        {
            WINDOWSQuitApp = 1,
            CacheRefreshPLULocal = 2,
            WINDOWSTrackUpdate = 3,
            WINDOWSKioskUpdated = 4,
            WINDOWSEcrTestTrans = 5
        }

        private readonly string m_szAppPath;
        private readonly eIRCJobTypes m_eJob;
        private readonly string m_szData;
        private readonly cECRRec m_objFromEcr;
        /// <summary>
        /// Port 0 lets the system choose a free local port, and the till's answer comes back to it.
        /// </summary>
        private readonly UdpClient m_objSocket = new UdpClient(0);

        // Seconds to wait for the till's answer.
        public int MultiReplyTimeOut { get; set; } = 1;

        public cUDPSender(string szAppPath, eIRCJobTypes eJob, string szData, cECRRec objFromEcr)
        {
            m_szAppPath = szAppPath;
            m_eJob = eJob;
            m_szData = szData;
            m_objFromEcr = objFromEcr;
        }

        /// <summary>
        /// Sends the job to objToEcr; true when the till answers it within MultiReplyTimeOut.
        /// </summary>
        public bool RunJob(cECRRec objToEcr)
        {
            string szJob = ((int)m_eJob).ToString();
            string szTo = objToEcr.IPAddress + ":" + objToEcr.UDPPort.ToString();
            try
            {
                byte[] objBuf = Encoding.ASCII.GetBytes(szJob + "," + m_objFromEcr.EcrNo.ToString() + "," + m_szData);
                // Seconds become milliseconds (1 gives 1000); this is set on each run, so a
                // changed MultiReplyTimeOut takes effect.
                m_objSocket.Client.ReceiveTimeout = MultiReplyTimeOut * 1000;
                m_objSocket.Send(objBuf, objBuf.Length, objToEcr.IPAddress, objToEcr.UDPPort);
                cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "UDP Sent " + m_eJob.ToString() + " To " + szTo);
                var objFrom = new IPEndPoint(IPAddress.Any, 0);
                // Takes the first datagram to reach this socket, whatever its sender; when none
                // comes in time, Receive throws and the catch returns false.
                string szReply = Encoding.ASCII.GetString(m_objSocket.Receive(ref objFrom));
                cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "UDP Answer From " + szTo + ": " + szReply);
                // For WINDOWSTrackUpdate szJob is "3", so only "OK,3" counts as answered.
                return szReply == "OK," + szJob;
            }
            catch (Exception Ex)
            {
                cLog.Log(m_szAppPath, cLog.eLogType.TRACE, "UDP No Answer From " + szTo + ": " + Ex.Message);
                return false;
            }
        }

        public void CloseSocket()
        {
            m_objSocket.Close();
        }
    }
}
