using System;
using System.IO;
using System.Net;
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
            eq2dir = Runner.NewFolder();
            File.WriteAllText(Path.Combine(eq2dir, "EQ2.exe"), "");
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Sysavio");
            key.SetValue("eq2dir", eq2dir);
            key.SetValue("username", "Bobtester");
            key.SetValue("delete", "yes");
            key.Close();
        }

        static Control Find(Form1 form, string text)
        {
            foreach (Control c in form.Controls)
                if (c.Text == text || c is TextBox && text == null)
                    return c;
            return null;
        }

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
            Assert.AreEqual("Bobtester", Find(form, null).Text);
            Assert.IsTrue(form.Menu.MenuItems[1].MenuItems[1].Checked);
            Assert.AreEqual("&Delete Log After Parsing", form.Menu.MenuItems[1].MenuItems[1].Text);
            form.Dispose();
        }

        [Test]
        public void ClosingSavesPathUsernameAndDeleteOption()
        {
            Registry.CurrentUser.OpenSubKey("Software\\Sysavio", true).SetValue("delete", "no");
            Form1 form = new Form1();
            form.Show();
            form.Menu.MenuItems[1].MenuItems[1].PerformClick();
            Find(form, null).Text = "Alice";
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
            Find(form, null).Text = "anonymous";
            ((Button)Find(form, "Quit")).PerformClick();
            Assert.AreEqual("anonymous", Setting("username"));
        }

        [Test]
        public void ClearEmptiesTheList()
        {
            Form1 form = new Form1();
            form.Show();
            ListBox list = null;
            foreach (Control c in form.Controls)
                if (c is ListBox)
                    list = (ListBox)c;
            Assert.IsNotEmpty(list.Items);
            ((Button)Find(form, "Clear")).PerformClick();
            Assert.IsEmpty(list.Items);
            form.Close();
        }

        // Read Logs through the window: both server folders are read, every reply is listed and
        // the button comes back.
        [Test]
        public void ReadLogsListsEveryReplyAndEnablesTheButtonAgain()
        {
            Registry.CurrentUser.OpenSubKey("Software\\Sysavio", true).SetValue("delete", "no");
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Antonia Bayle/eq2log_Bob.txt"));
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Kithicor/eq2log_Al.txt"));
            Form1 form = new Form1();
            form.Show();
            Button read = (Button)Find(form, "Read Logs");
            read.PerformClick();
            ListBox list = null;
            foreach (Control c in form.Controls)
                if (c is ListBox)
                    list = (ListBox)c;
            // each reader lists its replies, then re-enables the button; a moment more for the last
            LogReaderTests.Pump(delegate { return CountReplies(list, " from Bobtester") == 6; });
            DateTime end = DateTime.Now.AddSeconds(1);
            LogReaderTests.Pump(delegate { return DateTime.Now > end; });
            Assert.IsTrue(read.Enabled);
            Assert.AreEqual(6, CountReplies(list, " from Bobtester"));
            form.Close();
        }

        // With no server the calls fail at once, and the two readers' lines come from several
        // threads together: none may be lost.
        [Test]
        public void ReadLogsWithNoServerListsEveryFailureAndEnablesTheButtonAgain()
        {
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Antonia Bayle/eq2log_Bob.txt"));
            LogReaderTests.WriteLog(Path.Combine(eq2dir, "logs/Kithicor/eq2log_Al.txt"));
            Form1 form = new Form1();
            form.Show();
            Button read = (Button)Find(form, "Read Logs");
            ListBox list = null;
            foreach (Control c in form.Controls)
                if (c is ListBox)
                    list = (ListBox)c;
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:1");
            try
            {
                read.PerformClick();
                LogReaderTests.Pump(delegate { return CountReplies(list, " upload failed.") >= 6; });
                DateTime end = DateTime.Now.AddSeconds(1);
                LogReaderTests.Pump(delegate { return DateTime.Now > end; });
            }
            finally
            {
                WebRequest.DefaultWebProxy = Runner.Proxy;
            }
            Assert.IsTrue(read.Enabled);
            Assert.AreEqual(6, CountReplies(list, " upload failed."));
            form.Close();
        }

        static int CountReplies(ListBox list, string end)
        {
            int n = 0;
            foreach (string line in list.Items)
                if (line.EndsWith(end))
                    n++;
            return n;
        }
    }
}
