using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace sysavio.Tests
{
    // The program keeps its files beside Application.ExecutablePath, so the tests run in this
    // exe's own process and folder; the exit code is the failure count.
    public class Runner
    {
        public static string AppDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        public static string ServerDir;
        public static WebProxy Proxy;

        static int Main(string[] args)
        {
            // further arguments go to NUnit, such as -run=sysavio.Tests.UpdaterTests
            ArrayList nunit = new ArrayList(new string[] { Assembly.GetExecutingAssembly().Location, "-domain=None", "-nologo" });
            nunit.AddRange(args);
            return NUnit.ConsoleRunner.Runner.Main((string[])nunit.ToArray(typeof(string)));
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sysavio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public delegate bool Condition();

        // Runs this thread's messages, as the program's UI thread does while replies come in.
        public static void Pump(Condition done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        // for lines that may still come, such as a late ENABLEBUTTON
        public static void PumpFor(double seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            Pump(delegate { return DateTime.Now > end; });
        }

        // Runs with the servers out of reach: every connection is refused.
        public static void WithNoServer(ThreadStart run)
        {
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                run();
            }
            finally
            {
                WebRequest.DefaultWebProxy = Proxy;
            }
        }
    }

    // Starts the stand-in for the update and upload servers, reached through a proxy setting
    // as http_proxy does for the program.
    [SetUpFixture]
    public class StandIn
    {
        Process server;

        [SetUp]
        public void Start()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Runner.ServerDir = Runner.NewFolder();
            Directory.CreateDirectory(Path.Combine(Runner.ServerDir, "l2"));
            ProcessStartInfo si = new ProcessStartInfo("mono", "\"" + Path.Combine(Runner.AppDir, "stubserver.exe") + "\" " + port + " \"" + Runner.ServerDir + "\"");
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            si.RedirectStandardError = true;
            server = Process.Start(si);
            ManualResetEvent listening = new ManualResetEvent(false);
            server.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) { listening.Set(); };
            server.BeginOutputReadLine();
            listening.WaitOne(10000);
            Runner.Proxy = new WebProxy("http://127.0.0.1:" + port);
            WebRequest.DefaultWebProxy = Runner.Proxy;
        }

        [TearDown]
        public void Stop()
        {
            server.Kill();
        }
    }
}
