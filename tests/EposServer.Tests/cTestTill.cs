using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EposServer.Tests
{
    /// <summary>
    /// This till's UDP side, at the address and port of its Ecr row: it keeps each job it gets
    /// and answers "OK,JOB".
    /// </summary>
    public class cTestTill : IDisposable
    {
        private readonly UdpClient m_objSocket = new UdpClient(16001);
        private readonly List<string> m_objJobs = new List<string>();

        public cTestTill()
        {
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    var objFrom = new IPEndPoint(IPAddress.Any, 0);
                    string szJob = Encoding.ASCII.GetString(m_objSocket.Receive(ref objFrom));
                    lock (m_objJobs)
                        m_objJobs.Add(szJob);
                    byte[] objReply = Encoding.ASCII.GetBytes("OK," + szJob.Split(',')[0]);
                    m_objSocket.Send(objReply, objReply.Length, objFrom);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Waits until iCount jobs have come, and returns those that have.
        /// </summary>
        public string[] Jobs(int iCount)
        {
            return cEposApp.WaitFor(() =>
            {
                lock (m_objJobs)
                    return m_objJobs.Count >= iCount ? m_objJobs.ToArray() : null;
            }) ?? m_objJobs.ToArray();
        }

        public void Dispose()
        {
            m_objSocket.Close();
        }
    }
}
