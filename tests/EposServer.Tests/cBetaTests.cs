using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace EposServer.Tests
{
    /// <summary>
    /// A copy started with Beta.txt and memwatch.txt in the program folder.
    /// </summary>
    public class cBetaApp : IDisposable
    {
        public readonly cEposApp App;

        public cBetaApp()
        {
            File.WriteAllText(cEposApp.AppPath + "Beta.txt", string.Empty);
            File.WriteAllText(cEposApp.AppPath + "memwatch.txt", string.Empty);
            App = new cEposApp();
        }

        public void Dispose()
        {
            App.Dispose();
            File.Delete(cEposApp.AppPath + "Beta.txt");
            File.Delete(cEposApp.AppPath + "memwatch.txt");
        }
    }

    public class cBetaTests : IClassFixture<cBetaApp>
    {
        private readonly cEposApp m_objApp;

        public cBetaTests(cBetaApp objBeta)
        {
            m_objApp = objBeta.App;
        }

        [Fact]
        public void SimTrans_SendsAsManyTestTransactionsAsAsked()
        {
            int iFrom = cEposApp.LogText().Length;
            using (var objTill = new cTestTill())
            {
                m_objApp.Click("BtnInfo");
                cEposApp.AnswerInputBox("2");
                objTill.Jobs(2);
                // The loop runs on the UI thread, so once that thread answers, every send is done.
                m_objApp.Ui(() => 0);
                Assert.Equal(new[] { "5,1,", "5,1," }, objTill.Jobs(2));
                Assert.True(cEposApp.LogHas("Simulate Transaction Message OK", iFrom));
                Assert.DoesNotContain("USER PRESSED INFO", cEposApp.LogText().Substring(iFrom));
            }
        }

        [Fact]
        public void MemoryWatch_LogsTheMemoryAfterEachRequest()
        {
            Assert.Contains("MEMWatch Enabled", m_objApp.ServerLog());
            int iFrom = cEposApp.LogText().Length;
            Assert.Equal("OK", cEposApp.Request("4,2,97"));
            Assert.True(cEposApp.LogHas("Memory In Use: ", iFrom));
            // In this mode the tray icon is never set, not even to the no-connection icon.
            Assert.Null(m_objApp.Ui(() => m_objApp.Get<NotifyIcon>("NotifyIcon1").Icon));
        }
    }
}
