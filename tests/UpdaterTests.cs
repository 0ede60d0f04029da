using System;
using System.Collections;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using NUnit.Framework;

namespace sysavio.Tests
{
    // The update check as Main runs it: new Updater().ShowDialog() against the stand-in.
    [TestFixture]
    public class UpdaterTests
    {
        static string Md5(string file)
        {
            // Upper-case hex with BitConverter's dashes removed.
            return BitConverter.ToString(MD5.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
        }

        static string Served(string name, string text)
        {
            string file = Path.Combine(Path.Combine(Runner.ServerDir, "l2"), name);
            File.WriteAllText(file, text);
            return Md5(file);
        }

        /// <summary>
        /// Overwrites patch.xml, so a list from an earlier test is not served again.
        /// </summary>
        static void Publish(string files)
        {
            File.WriteAllText(Path.Combine(Path.Combine(Runner.ServerDir, "l2"), "patch.xml"), "<patch>" + files + "</patch>");
        }

        static string Local(string name)
        {
            return Path.Combine(Runner.AppDir, name);
        }

        [Test]
        public void ChangedFilesAreFetchedMatchingOnesLeftAndDeletedOnesRemoved()
        {
            // The program folder outlives each test, so local files are reset and old .old copies
            // removed before the .old asserts.
            File.WriteAllText(Local("changed.txt"), "old");
            File.Delete(Local("changed.txt.old"));
            File.WriteAllText(Local("same.txt"), "same");
            File.Delete(Local("same.txt.old"));
            File.WriteAllText(Local("gone.txt"), "gone");
            Publish("<file name=\"changed.txt\" type=\"patch\" md5=\"" + Served("changed.txt", "new") + "\"/>"
                + "<file name=\"same.txt\" type=\"patch\" md5=\"" + Served("same.txt", "same") + "\"/>"
                + "<file name=\"gone.txt\" type=\"delete\" md5=\"\"/>");

            // changed.txt differs from its listed MD5, so it is fetched and the old copy kept as
            // .old; same.txt matches and gets no .old.
            Assert.AreEqual(DialogResult.OK, new Updater().ShowDialog());
            Assert.AreEqual("new", File.ReadAllText(Local("changed.txt")));
            Assert.AreEqual("old", File.ReadAllText(Local("changed.txt.old")));
            Assert.IsFalse(File.Exists(Local("same.txt.old")));
            Assert.IsFalse(File.Exists(Local("gone.txt")));
        }

        [Test]
        public void ChangedAppIsSavedAsUnderscoreExeAndAsksForRestart()
        {
            string exe = Served("sysavio.exe", "a new sysavio.exe");
            Publish("<file name=\"sysavio.exe\" type=\"app\" md5=\"" + exe + "\"/>");
            try
            {
                Assert.AreEqual(DialogResult.Abort, new Updater().ShowDialog());
                Assert.AreEqual("a new sysavio.exe", File.ReadAllText(Local("_sysavio.exe")));
            }
            finally
            {
                // Removed so that later tests and runs do not find it in the program folder.
                File.Delete(Local("_sysavio.exe"));
            }
        }

        // A patch list cut short and longer than one read ends the check, after its error box,
        // as a failed download does; the timer answers the box, and ends a hung check after 20 s.
        [Test]
        public void PatchListCutShortEndsTheCheckAfterItsError()
        {
            // Twice BUFFSZ spaces push the list past one read before it ends inside an attribute.
            Publish(new string(' ', 2 * Updater.BUFFSZ) + "<file name=\"");
            DateTime end = DateTime.Now.AddSeconds(20);
            // A Windows Forms timer ticks on this thread, inside the dialog's modal loop.
            Timer ok = new Timer();
            ok.Tick += delegate
            {
                // Copied first because closing forms changes OpenForms; after 20 s every open
                // form, the Updater too, is closed.
                foreach (Form f in new ArrayList(Application.OpenForms))
                    if (f.GetType().Name == "MessageBoxForm" || DateTime.Now > end)
                        f.BeginInvoke(new MethodInvoker(f.Close));
            };
            ok.Start();
            DialogResult result = new Updater().ShowDialog();
            // Stops the timer so it cannot close forms in later tests.
            ok.Dispose();
            Assert.AreEqual(DialogResult.OK, result);
        }
    }
}
