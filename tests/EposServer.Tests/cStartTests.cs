/*
 * Covers start, load and the ways the program ends, with each test starting its own copy instead
 * of using a class fixture. The assembly attribute runs test classes one after another, so copies
 * from different classes do not hold ports 16000 and 16001 at the same time. The help test runs
 * the exe under mono and uses xdotool to find and close its box.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EposServer.Tests
{
    /// <summary>
    /// Start, load and the ways the program ends; each test runs a copy of its own.
    /// </summary>
    public class cStartTests
    {
        [Fact]
        public void Start_SecondCopyExits_QuitAppEndsTheFirst()
        {
            using (var objApp = new cEposApp())
            {
                // A second copy finds the first one running and its Main returns within five
                // seconds.
                Assert.True(cEposApp.RunMain().Join(5000));
                Assert.True(objApp.MainThread.IsAlive);
                Assert.Equal(1, objApp.CopyData("QUIT_APP"));
                Assert.True(objApp.MainThread.Join(10000));
            }
        }

        [Fact]
        public void Load_ShowsEachStatusLine_LogsTheServers_QuitServerFreesThePort()
        {
            int iFrom = cEposApp.LogText().Length;
            using (var objApp = new cEposApp())
            {
                // The file version is appended to the welcome line with no space.
                string szVersion = FileVersionInfo.GetVersionInfo(typeof(frmMain).Assembly.Location).FileVersion;
                string[] szScreen = objApp.ServerLog();
                string szFile = cEposApp.LogText().Substring(iFrom);
                foreach (string szLine in new[] { "Welcome To EposServer .Net Core Release" + szVersion, "App Path = " + cEposApp.AppPath, "SQL Connection OK", "This Ecr 1 Loaded: 127.0.0.1 UDP Port 16001", "Server Started On Port 16000" })
                    Assert.Contains(szLine, szScreen);

                // The load thread's own lines stay on the screen; the server's reach the file too.
                Assert.DoesNotContain("App Path = ", szFile);
                // In the file each line follows a bar, after the fields before it.
                Assert.Contains("|This Ecr 1 Loaded: 127.0.0.1 UDP Port 16001", szFile);
                Assert.Contains("|Server Started On Port 16000", szFile);

                objApp.Click("BtnQuitServer");
                Assert.True(objApp.MainThread.Join(10000));
            }

            // Start throws if the port is still held, so reaching Stop shows that Quit Server
            // freed it.
            var objListener = new TcpListener(IPAddress.Any, 16000);
            objListener.Start();
            objListener.Stop();
        }

        [Fact]
        public void Help_ShowsTheSwitchesAndQuits()
        {
            using (Process objApp = Process.Start(new ProcessStartInfo("mono", "\"" + cEposApp.AppPath + "EposServer.exe\" -?") { UseShellExecute = false }))
            {
                try
                {
                    // The anchors match only a window titled exactly Command Args.
                    string szBox = cEposApp.WaitFor(() => Xdotool("search --name \"^Command Args$\""));
                    Assert.NotNull(szBox);
                    Xdotool("key --window " + szBox + " Return");
                    Assert.True(objApp.WaitForExit(10000));
                    Assert.Equal(0, objApp.ExitCode);
                }
                finally
                {
                    // Kills the program if it is still running, so a failed test does not leave it
                    // open.
                    if (!objApp.HasExited)
                        objApp.Kill();
                }
            }
        }

        // The first window that xdotool names, or null.
        private static string Xdotool(string szArgs)
        {
            using (Process objTool = Process.Start(new ProcessStartInfo("xdotool", szArgs) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // tool.
                string szOut = objTool.StandardOutput.ReadToEnd().Trim();
                objTool.WaitForExit();
                // Null lets WaitFor keep polling while the search finds nothing.
                return szOut.Length > 0 ? szOut.Split('\n')[0] : null;
            }
        }
    }
}
