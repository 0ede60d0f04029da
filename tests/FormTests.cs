using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using NUnit.Framework;

namespace sysavio.Tests
{
    [TestFixture]
    public class FormTests
    {
        string eq2dir;

        // Settings as a user left them: an EQ2 folder holding EQ2.exe, a username, delete on.
        [SetUp]
        public void PresetSettings()
        {
            // A new folder for each test, so logs written by earlier tests are not read again.
            eq2dir = Runner.NewFolder();
            // An empty file is enough: StartShows... relies on the saved folder being taken
            // without a file dialog.
            File.WriteAllText(Path.Combine(eq2dir, "EQ2.exe"), "");
            // CreateSubKey opens the key if it exists, so these values overwrite whatever the
            // previous test's form saved there.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Sysavio");
            key.SetValue("eq2dir", eq2dir);
            key.SetValue("username", "Bobtester");
            key.SetValue("delete", "yes");
            key.Close();
        }

        /// <summary>
        /// Returns the first control of type T whose Text matches, or the first of type T at all
        /// when text is null, so the username box is taken to be the first TextBox; null if none
        /// matches.
        /// </summary>
        static T Find<T>(Form1 form, string text) where T : Control
        {
            foreach (Control c in form.Controls)
                if (c is T && (text == null || c.Text == text))
                    return (T)c;
            return null;
        }

        /// <summary>
        /// Opens the key anew on each call, so it sees what the form wrote when it closed.
        /// </summary>
        static object Setting(string name)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Sysavio");
            object value = key.GetValue(name);
            key.Close();
            return value;
        }

        [Test]
        public void StartShowsSavedSettingsWithoutAskingForThePath()
        {
            // a file dialog would block here
            Form1 form = new Form1();
            Assert.AreEqual("Bobtester", Find<TextBox>(form, null).Text);
            Assert.IsTrue(form.Menu.MenuItems[1].MenuItems[1].Checked);
            Assert.AreEqual("&Delete Log After Parsing", form.Menu.MenuItems[1].MenuItems[1].Text);
            form.Dispose();
        }

        [Test]
        public void ClosingSavesPathUsernameAndDeleteOption()
        {
            // Overrides SetUp's "yes" before the form is built: one click then turns delete on and
            // close saves "yes"; the second form starts from that saved "yes", and its single
            // click saves "no".
            Registry.CurrentUser.OpenSubKey("Software\\Sysavio", true).SetValue("delete", "no");
            Form1 form = new Form1();
            form.Show();
            form.Menu.MenuItems[1].MenuItems[1].PerformClick();
            Find<TextBox>(form, null).Text = "Alice";
            form.Close();
            Assert.AreEqual(eq2dir, Setting("eq2dir"));
            Assert.AreEqual("Alice", Setting("username"));
            Assert.AreEqual("yes", Setting("delete"));

            form = new Form1();
            form.Show();
            form.Menu.MenuItems[1].MenuItems[1].PerformClick();
            form.Close();
            Assert.AreEqual("no", Setting("delete"));
        }

        [Test]
        public void UsernameSetBackToAnonymousIsSavedByQuit()
        {
            Form1 form = new Form1();
            form.Show();
            Find<TextBox>(form, null).Text = "anonymous";
            Find<Button>(form, "Quit").PerformClick();
            Assert.AreEqual("anonymous", Setting("username"));
        }

        [Test]
        public void ClearEmptiesTheList()
        {
            Form1 form = new Form1();
            form.Show();
            ListBox list = Find<ListBox>(form, null);
            // The form must already have listed lines once Show returns, or Clear would prove
            // nothing.
            Assert.IsNotEmpty(list.Items);
            Find<Button>(form, "Clear").PerformClick();
            Assert.IsEmpty(list.Items);
            form.Close();
        }

        // Clicks Read Logs over two server folders and runs the window's messages until six lines
        // end with the given text, and a moment more for the last ENABLEBUTTON.
        Form1 ReadLogsOverTwoFolders(string ending)
        {
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Antonia Bayle/eq2log_Bob.txt"));
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Kithicor/eq2log_Al.txt"));
            Form1 form = new Form1();
            form.Show();
            Find<Button>(form, "Read Logs").PerformClick();
            // Six replies are two logs times three uploads (mob locations, item drops and item
            // links).
            Runner.Pump(delegate { return CountReplies(form, ending) >= 6; });
            // Lets a last ENABLEBUTTON arrive after the sixth reply before the button is checked.
            Runner.PumpFor(1);
            return form;
        }

        // Read Logs through the window: every reply is listed and the button comes back.
        [Test]
        public void ReadLogsListsEveryReplyAndEnablesTheButtonAgain()
        {
            Form1 form = ReadLogsOverTwoFolders(" from Bobtester");
            Assert.IsTrue(Find<Button>(form, "Read Logs").Enabled);
            Assert.AreEqual(6, CountReplies(form, " from Bobtester"));
            form.Close();
        }

        // With no server the calls fail at once, and the two readers' lines come from several
        // threads together: none may be lost.
        [Test]
        public void ReadLogsWithNoServerListsEveryFailureAndEnablesTheButtonAgain()
        {
            Form1 form = null;
            // The form is handed out through the closure; the proxy is restored before the asserts
            // run, even if the delegate throws.
            Runner.WithNoServer(delegate { form = ReadLogsOverTwoFolders(" upload failed."); });
            Assert.IsTrue(Find<Button>(form, "Read Logs").Enabled);
            Assert.AreEqual(6, CountReplies(form, " upload failed."));
            form.Close();
        }

        static int CountReplies(Form1 form, string end)
        {
            int n = 0;
            // Every list item is cast to string here; an item of another type would throw.
            foreach (string line in Find<ListBox>(form, null).Items)
                if (line.EndsWith(end))
                    n++;
            return n;
        }
    }
}
