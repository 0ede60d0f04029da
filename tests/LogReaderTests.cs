using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using NUnit.Framework;
using sysavio.UploadService;

namespace sysavio.Tests
{
    [TestFixture]
    public class LogReaderTests
    {
        /// <summary>
        /// Creates the folders and writes seven lines with prefixes 1700000001 to 1700000007: two
        /// kills with coordinates, one loot, one buy and one sell; returns the path for chaining.
        /// </summary>
        public static string WriteLog(string file)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file,
                "(1700000001)[Tue Nov 14 22:13:21 2023] Logging to 'logs/Antonia Bayle/eq2log_Bob.txt' is now *ON*\n" +
                "(1700000002)[Tue Nov 14 22:13:22 2023] You have entered Antonica.\n" +
                "(1700000003)[Tue Nov 14 22:13:23 2023] You have killed a gnoll scout in Antonica (12.6, -3.4, 100.5).\n" +
                "(1700000004)[Tue Nov 14 22:13:24 2023] You have killed a klicnik worker in Antonica (-40.2, 10.0, 7.7).\n" +
                "(1700000005)[Tue Nov 14 22:13:25 2023] You loot \\aITEM 1234 5678:Rusty Dagger\\/a from the corpse of a gnoll scout in Antonica (12.6, -3.4, 100.5).\n" +
                "(1700000006)[Tue Nov 14 22:13:26 2023] You buy \\aITEM 99 1:Bread\\/a for 1 copper.\n" +
                "(1700000007)[Tue Nov 14 22:13:27 2023] You sell \\aITEM 1234 5678:Rusty Dagger\\/a for 2 copper.\n");
            return file;
        }

        // The lines that LogReader logs, as Form1.logger would get them from several threads.
        class Collector
        {
            /// <summary>
            /// Synchronized so that readers logging from several threads lose no line.
            /// </summary>
            public ArrayList Lines = ArrayList.Synchronized(new ArrayList());

            public void Log(string text)
            {
                Lines.Add(text);
            }

            public int Count(string text)
            {
                int n = 0;
                // ToArray takes a snapshot under the lock, so counting does not clash with lines
                // still being added.
                foreach (string line in Lines.ToArray())
                    if (line == text)
                        n++;
                return n;
            }

            // until the readers are done, and a moment more for any late ENABLEBUTTON
            public void WaitFor(int readers)
            {
                // Pump gives up after 30 seconds, so a reader that never finishes fails on the
                // asserts that follow.
                Runner.Pump(delegate { return Count("ENABLEBUTTON") >= readers; });
                Runner.PumpFor(0.5);
            }
        }

        /// <summary>
        /// logts.xml holds a SOAP-serialized Hashtable keyed by log path, whose value is the newest
        /// line's prefix that was uploaded.
        /// </summary>
        static Hashtable Timestamps()
        {
            using (FileStream inp = File.OpenRead(Path.Combine(Runner.AppDir, "logts.xml")))
                return (Hashtable)new SoapFormatter().Deserialize(inp);
        }

        /// <summary>
        /// uploads.txt gathers the rows of every test in the run, so rows are picked by the
        /// submitter in the second column; each test uses its own name.
        /// </summary>
        static ArrayList Uploads(string submitter)
        {
            ArrayList rows = new ArrayList();
            foreach (string line in File.ReadAllLines(Path.Combine(Runner.ServerDir, "uploads.txt")))
                if (line.Split('\t')[1] == submitter)
                    rows.Add(line);
            return rows;
        }

        [Test]
        public void UploadsMobsDropsAndLinksOnceThenHasNothingNew()
        {
            string log = WriteLog(Path.Combine(Runner.NewFolder(), "eq2log_Bob.txt"));
            Collector c = new Collector();
            new LogReader(c.Log, log, "Uploadtester", false);
            c.WaitFor(1);

            // Coordinates become whole numbers: 12.6 gives 13, 7.7 gives 8, and 100.5 gives 100,
            // as rounding half to even does. Rusty Dagger is linked once though it appears in both
            // the loot and the sell line.
            CollectionAssert.AreEquivalent(new string[] {
                "mobloc\tUploadtester\ta gnoll scout\tAntonica\t13,-3,100",
                "mobloc\tUploadtester\ta klicnik worker\tAntonica\t-40,10,8",
                "itemdrop\tUploadtester\ta gnoll scout\tRusty Dagger",
                "itemlink\tUploadtester\t1234,Rusty Dagger",
                "itemlink\tUploadtester\t99,Bread" }, Uploads("Uploadtester"));
            Assert.Contains("Received 2 mob locations from Uploadtester", c.Lines);
            // 1700000007 is the prefix of the log's last line.
            Assert.AreEqual(1700000007, Timestamps()[log]);
            Assert.AreEqual(1, c.Count("ENABLEBUTTON"));
            Assert.IsTrue(File.Exists(log));

            // Same file again: no line is newer than the saved timestamp, so nothing is sent and
            // the count stays at 5.
            c = new Collector();
            new LogReader(c.Log, log, "Uploadtester", false);
            c.WaitFor(1);
            Assert.Contains("Nothing new to upload.", c.Lines);
            Assert.AreEqual(5, Uploads("Uploadtester").Count);
        }

        [Test]
        public void FailedUploadSavesNoTimestampAndKeepsTheLog()
        {
            string log = WriteLog(Path.Combine(Runner.NewFolder(), "eq2log_Bob.txt"));
            Collector c = new Collector();
            Runner.WithNoServer(delegate
            {
                // Delete is on here, yet the log must stay because the uploads failed.
                new LogReader(c.Log, log, "Failtester", true);
                c.WaitFor(1);
            });
            Assert.Contains("Mob location upload failed.", c.Lines);
            Assert.Contains("Drop info upload failed.", c.Lines);
            Assert.Contains("Item link upload failed.", c.Lines);
            Assert.AreEqual(1, c.Count("ENABLEBUTTON"));
            // logts.xml may not exist yet if no earlier test saved one; the log's new folder means
            // no older entry exists for it.
            Assert.IsTrue(!File.Exists(Path.Combine(Runner.AppDir, "logts.xml")) || !Timestamps().ContainsKey(log));
            Assert.IsTrue(File.Exists(log));
        }

        // Two server folders read at once, as Read Logs does: both timestamps stay, and with
        // delete after parsing both logs are gone after their good uploads.
        [Test]
        public void TwoReadersAtOnceKeepBothTimestampsAndDeleteTheirLogs()
        {
            string folder = Runner.NewFolder();
            string bob = WriteLog(Path.Combine(folder, "Antonia Bayle/eq2log_Bob.txt"));
            string al = WriteLog(Path.Combine(folder, "Kithicor/eq2log_Al.txt"));
            Collector c = new Collector();
            // Both readers run at once and both save logts.xml, so neither entry may overwrite the
            // other.
            new LogReader(c.Log, bob, "Bob", true);
            new LogReader(c.Log, al, "Al", true);
            c.WaitFor(2);

            Assert.AreEqual(2, c.Count("ENABLEBUTTON"));
            Assert.AreEqual(1700000007, Timestamps()[bob]);
            Assert.AreEqual(1700000007, Timestamps()[al]);
            Assert.IsFalse(File.Exists(bob));
            Assert.IsFalse(File.Exists(al));
        }

        [Test]
        public void HelloAsyncRaisesHelloCompletedWithTheReply()
        {
            string result = null;
            Uploader u = new Uploader();
            u.helloCompleted += delegate(object sender, helloCompletedEventArgs e) { result = e.Result; };
            u.helloAsync("Bob");
            // result stays null until the handler runs; Pump runs this thread's messages
            // meanwhile.
            Runner.Pump(delegate { return result != null; });
            Assert.AreEqual("Hello, Bob!", result);
        }
    }
}
