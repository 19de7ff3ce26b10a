/*
 * Tests the update checker by invoking its Main through reflection on a fresh STA thread and
 * recording which form, if any, it opened. A class fixture starts a Python HTTP server once and
 * points http_proxy at it, so each test's page request reaches that server. Each test instance
 * creates and enters its own temporary folder, so the ver.txt and BIOS files it writes are read
 * from there and deleted afterwards. The offline test moves its thread into a new network
 * namespace, and another test sets the default proxy to a dead port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace UpdateNotification.Tests
{
    // Runs Main in-process; the support site is the stand-in in stubs/, whose page offers 12346.
    public class ProgramTests : IDisposable, IClassFixture<ProgramTests.SupportSite>
    {
        // One site for all tests: Mono reads http_proxy once a process.
        public class SupportSite : IDisposable
        {
            readonly Process site;

            public SupportSite()
            {
                string strStubs = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/");
                // The first line the script prints is used as the proxy port, so the constructor
                // blocks until the server reports it.
                site = Process.Start(new ProcessStartInfo("python3", $"\"{strStubs}support_site.py\" 0 \"{strStubs}page.html\"") { UseShellExecute = false, RedirectStandardOutput = true });
                Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + site.StandardOutput.ReadLine());
            }

            public void Dispose()
            {
                // Ends the server once every test in the class has run.
                site.Kill();
            }
        }

        [DllImport("libc")]
        static extern int unshare(int flags);

        readonly string strFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            // WinForms opens its loopback socket here, outside the offline test's network namespace.
            Application.EnableVisualStyles();
            Directory.CreateDirectory(strFolder);
            // Each test's relative file names resolve inside its own empty folder.
            Environment.CurrentDirectory = strFolder;
        }

        public void Dispose()
        {
            // The process leaves the folder before it is deleted.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(strFolder, true);
        }

        // Returns Main's exit code; strShown is the form it showed (closed at once), or null.
        static int RunMain(bool bOffline, out string strShown)
        {
            string strForm = null;
            int iResult = -1;
            Exception error = null;
            // When the message loop goes idle, the type name of the first open form is recorded
            // and that form is closed, so Main returns without waiting for a user; the break stops
            // after one form.
            EventHandler onIdle = (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    strForm = f.GetType().Name;
                    f.Close();
                    break;
                }
            };
            Application.Idle += onIdle;
            // Main runs on its own STA thread, which WinForms requires, and unshare affects only
            // the calling thread, so the test runner keeps its network.
            Thread thread = new Thread(() =>
            {
                try
                {
                    if (bOffline)
                    {
                        Assert.Equal(0, unshare(0x40000000)); // CLONE_NEWNET: only a loopback that is down
                    }
                    MethodInfo main = Type.GetType("UpdateNotification.Program, UpdateNotification").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                    iResult = (int)main.Invoke(null, new object[] { new string[0] });
                }
                catch (Exception ex)
                {
                    // An exception on this thread would not fail the test, so it is captured here,
                    // including a failed unshare assertion, and reported by Assert.Null after the
                    // join.
                    error = ex;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            // The handler is removed so that later tests do not record forms through it.
            Application.Idle -= onIdle;
            Assert.Null(error);
            strShown = strForm;
            return iResult;
        }

        [Fact]
        public void Offline_ShowsOfflineForm_Returns1()
        {
            Assert.Equal(1, RunMain(true, out string strShown));
            Assert.Equal("Form3", strShown);
        }

        [Fact]
        public void PageNotFetched_ShowsOfflineForm_Returns1()
        {
            File.WriteAllText("ver.txt", "SoftPaq Number: SP12345\r\n");
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1"); // nothing listens there
            try
            {
                Assert.Equal(1, RunMain(false, out string strShown));
                Assert.Equal("Form3", strShown);
            }
            finally
            {
                // The proxy is restored so that later tests reach the server again.
                WebRequest.DefaultWebProxy = proxy;
            }
        }

        [Fact]
        public void OtherRecordedNumber_ShowsUpdateForm_Returns0()
        {
            File.WriteAllText("ver.txt", "SoftPaq Number: SP12345\r\n");
            Assert.Equal(0, RunMain(false, out string strShown));
            Assert.Equal("Form1", strShown);
        }

        [Fact]
        public void BiosFileReadFirst_SameNumber_NoForm_Returns0()
        {
            Directory.CreateDirectory("BIOS");
            // This file records the number the page offers, so no form is expected even though
            // ver.txt differs.
            File.WriteAllText("BIOS/UpdateNotification.bin", "Model: x\r\nSoftPaq Number: SP12346\r\n");
            File.WriteAllText("ver.txt", "SoftPaq Number: SP12345\r\n");
            Assert.Equal(0, RunMain(false, out string strShown));
            Assert.Null(strShown);
        }

        [Fact]
        public void NoRecord_NoForm_Returns1()
        {
            // With neither file present, Main shows nothing and returns 1.
            Assert.Equal(1, RunMain(false, out string strShown));
            Assert.Null(strShown);
        }
    }
}
