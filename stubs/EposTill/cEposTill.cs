// The stand-in till: a small program that plays the till program (EPOS) for the back-end
// server, where no real till runs. It listens on a UDP port (16001 unless given), prints each
// job "JOB,ECR,DATA" that the server sends, answers "OK,JOB" and exits after WINDOWSQuitApp (1).
// With -send it writes one request line to the server's TCP port and prints the reply, as a till
// does: EposTill -send "JOB,ECR,DATA" [host] [port]
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EposTill
{
    internal static class cEposTill
    {
        private const string WINDOWS_QUIT_APP = "1";

        private static void Main(string[] szArgs)
        {
            if (szArgs.Length > 1 && szArgs[0] == "-send")
                SendRequest(szArgs[1], szArgs.Length > 2 ? szArgs[2] : "localhost", szArgs.Length > 3 ? int.Parse(szArgs[3]) : 16000);
            else
                Listen(szArgs.Length > 0 ? int.Parse(szArgs[0]) : 16001);
        }

        private static void SendRequest(string szLine, string szHost, int iPort)
        {
            using (var objClient = new TcpClient(szHost, iPort))
            {
                NetworkStream objStream = objClient.GetStream();
                byte[] objBuf = Encoding.ASCII.GetBytes(szLine + "\r\n");
                objStream.Write(objBuf, 0, objBuf.Length);
                Console.WriteLine(new StreamReader(objStream, Encoding.ASCII).ReadLine());
            }
        }

        private static void Listen(int iPort)
        {
            using (var objSocket = new UdpClient(iPort))
            {
                Console.WriteLine("Till listening on UDP port " + iPort.ToString());
                while (true)
                {
                    var objFrom = new IPEndPoint(IPAddress.Any, 0);
                    string szJob = Encoding.ASCII.GetString(objSocket.Receive(ref objFrom));
                    Console.WriteLine("Job " + szJob);
                    string szJobNo = szJob.Split(',')[0];
                    byte[] objReply = Encoding.ASCII.GetBytes("OK," + szJobNo);
                    objSocket.Send(objReply, objReply.Length, objFrom);
                    if (szJobNo == WINDOWS_QUIT_APP)
                        return;
                }
            }
        }
    }
}
