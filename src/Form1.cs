using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace sysavio
{
	public class Form1 : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.OpenFileDialog openFileDialog1;
		private System.Windows.Forms.ListBox listBox1;
		private string EQ2InstallPath;
		private string Username;
		private string _logT = null;
		private LogDelegate log = null;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.ToolTip toolTip1;

		
		public Form1()
		{			
			InitializeComponent();

			DoInit();

		}

		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.button2 = new System.Windows.Forms.Button();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
			this.listBox1 = new System.Windows.Forms.ListBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button3 = new System.Windows.Forms.Button();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.SuspendLayout();
			// 
			// button2
			// 
			this.button2.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.button2.Location = new System.Drawing.Point(312, 166);
			this.button2.Name = "button2";
			this.button2.Size = new System.Drawing.Size(72, 24);
			this.button2.TabIndex = 1;
			this.button2.Text = "Read Logs";
			this.toolTip1.SetToolTip(this.button2, "Click to parse and upload data from log files");
			this.button2.Click += new System.EventHandler(this.button2_Click);
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem1,
																					  this.menuItem4});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem2});
			this.menuItem1.Text = "&File";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "E&xit";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					  this.menuItem5,
																					  this.menuItem6});
			this.menuItem4.Text = "&Options";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 0;
			this.menuItem5.Text = "Set EQ2 &Path";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.Text = "&Delete Log After Parsing";
			this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
			// 
			// openFileDialog1
			// 
			this.openFileDialog1.DefaultExt = "exe";
			this.openFileDialog1.FileName = "EQ2.exe";
			this.openFileDialog1.Filter = "EQ2 Install Location|EQ2.exe";
			this.openFileDialog1.InitialDirectory = "C:\\Program Files\\Sony\\EverQuest II\\";
			this.openFileDialog1.RestoreDirectory = true;
			this.openFileDialog1.Title = "Locate EQ2 Installation";
			// 
			// listBox1
			// 
			this.listBox1.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.listBox1.Location = new System.Drawing.Point(0, 0);
			this.listBox1.Name = "listBox1";
			this.listBox1.Size = new System.Drawing.Size(396, 160);
			this.listBox1.TabIndex = 3;
			// 
			// button1
			// 
			this.button1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.button1.Location = new System.Drawing.Point(12, 166);
			this.button1.Name = "button1";
			this.button1.Size = new System.Drawing.Size(72, 24);
			this.button1.TabIndex = 4;
			this.button1.Text = "Quit";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			// 
			// button3
			// 
			this.button3.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.button3.Location = new System.Drawing.Point(88, 166);
			this.button3.Name = "button3";
			this.button3.Size = new System.Drawing.Size(42, 24);
			this.button3.TabIndex = 5;
			this.button3.Text = "Clear";
			this.button3.Click += new System.EventHandler(this.button3_Click);
			// 
			// textBox1
			// 
			this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.textBox1.Location = new System.Drawing.Point(134, 166);
			this.textBox1.Name = "textBox1";
			this.textBox1.Size = new System.Drawing.Size(162, 20);
			this.textBox1.TabIndex = 6;
			this.toolTip1.SetToolTip(this.textBox1, "Enter your Allakhazam.com Username");
			this.textBox1.TextChanged += new System.EventHandler(this.textBox1_TextChanged);
			// 
			// Form1
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(396, 196);
			this.Controls.Add(this.textBox1);
			this.Controls.Add(this.button3);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.listBox1);
			this.Controls.Add(this.button2);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Menu = this.mainMenu1;
			this.Name = "Form1";
			this.Text = "Sysavio";
			this.Closing += new System.ComponentModel.CancelEventHandler(this.Form1_Closing);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		[STAThread]
		static void Main(string[] args) 
		{
			// for displaying dialog boxes on exit
			AppDomain currentDomain = AppDomain.CurrentDomain;
			currentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnExptHandler);

			StreamWriter log = File.AppendText(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "startup.log");
			log.AutoFlush=true;
			log.WriteLine("");
			log.WriteLine("sysavio starting up: " + DateTime.Now.ToString());
			log.WriteLine("Executable: " + Path.GetFileName(Application.ExecutablePath) + ", " + Application.ProductVersion);
			log.WriteLine("Application Directory: " + Path.GetDirectoryName(Application.ExecutablePath));
			log.WriteLine("OS: " + Environment.OSVersion.ToString());
			log.WriteLine("Runtime: " + RuntimeEnvironment.GetSystemVersion());
			log.WriteLine("Runtime Directory: " + RuntimeEnvironment.GetRuntimeDirectory());
			log.WriteLine("");
	

			// When running as _sysavio.exe, this process only installs itself over sysavio.exe, starts
			// the new sysavio.exe and returns without showing any UI. The name test is
			// case-insensitive.
			if(Path.GetFileName(Application.ExecutablePath).ToLower() == "_sysavio.exe")
			{
				log.WriteLine("Startup by updater detected, trying to replace old sysavio.exe");
				// uh-oh; we were started by the updater, it's trying to move itself over us.
				// Attempt to rename outself (works on NT/XP/2000)
				int i=0;
				bool copycompleted = false;
				// Up to 10 attempts 500 ms apart, about 5 seconds in all, so the old sysavio.exe has
				// time to exit and release its file. If every copy fails, nothing is started and
				// the program just ends.
				for(i=0; i<10; i++)
				{
					try
					{
					
						// try to rename the old exe
						File.Move(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "sysavio.exe", 
							Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "sysavio.exe.old");
					}
					catch(Exception)
					{	
					}
					// The move is allowed to fail, for example when no sysavio.exe is present; the
					// copy overwrites the target anyway, so only a failed copy triggers a retry.
					try
					{
						// then try to copy it to the final place
						log.WriteLine("Trying copy...");
						File.Copy(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "_sysavio.exe",
							Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "sysavio.exe", true);

						copycompleted=true;
					}
					catch(Exception e)
					{
						// if the copy fails, wait a bit and try again
						log.WriteLine("Copy failed: " + e.Message);
						Thread.Sleep(500);
						continue;
					}
					// Reached only after a successful copy; a failed copy skips this break through
					// continue.
					break;
					
				}
				if(copycompleted)
				{
					log.WriteLine("Copy completed.  Restarting as new sysavio.exe");
					log.Close();
					Process.Start(Path.GetDirectoryName(Application.ExecutablePath) + 
						Path.DirectorySeparatorChar + "sysavio.exe");
				}	

				return;
			}
			else
			{	// Normal startup, delete our old exe (if on Win98) if possible
				log.WriteLine("Normal startup.");

				// The one-second pause gives the exiting _sysavio.exe time to release its file
				// before the delete. A failed delete is only logged, and the file is looked for
				// again on the next normal start.
				if(File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "_sysavio.exe"))
				{
					log.WriteLine("Found old _sysavio.exe, deleting.");
					Thread.Sleep(1000);
					try
					{
						File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "_sysavio.exe");
					}
					catch(Exception ex)
					{
						log.WriteLine("Delete failed: " + ex.Message);
					}
				}

				if(File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "sysavio.exe.old"))
				{
					log.WriteLine("Found old sysavio.old, deleting.");
					Thread.Sleep(1000);
					try
					{
						File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "sysavio.exe.old");
					}
					catch(Exception ex)
					{
						log.WriteLine("Delete failed: " + ex.Message);
					}
				}
			}
			
			// A process started with "withprivs" waits a second, so the instance that launched it
			// can exit first, and it skips the single-instance check.
			if(args.Length > 0 && args[0] == "withprivs")
			{
				Thread.Sleep(1000);
			}
	
			if(!(args.Length > 0 && args[0] == "withprivs"))
			{
				if(IsAlreadyRunning())
				{
					log.WriteLine("sysavio already running, exiting quietly.");
					log.Close();

					return;
				}
			}

			// "nopatch" goes straight to the main form without the Updater; the startup log is
			// deleted because this start went normally.
			if(args.Length > 0 && args[0] == "nopatch")
			{
				// skip the updater
				log.Close();
				try
				{
					File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "startup.log");
				}
				catch(Exception)
				{
					
				}
				Application.Run(new Form1());
				

				return;

			}
			
			log.WriteLine("Starting Updater to check for new updates.");

			// Abort from the updater means restart. The _sysavio.exe copy is preferred if present,
			// so the replacement path above runs. OK runs the form normally. Any other result ends
			// the program with startup.log kept for inspection.
			Updater updater = new Updater();

			// check for the updater exiting with restart
			DialogResult dr=updater.ShowDialog();
			

			// check for restart result
			if(dr == DialogResult.Abort)
			{
				// updater says to restart sysavio
				// released first, so the process started below does not take this one for a running copy
				if(m != null)
					m.ReleaseMutex();

				// if we don't have "_sysavio.exe" then we start normally.
				if(File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "_sysavio.exe"))
				{
					log.WriteLine("Updater says to restart, using _sysavio.exe");
					log.Close();
					
					Process.Start(Path.GetDirectoryName(Application.ExecutablePath) + 
						Path.DirectorySeparatorChar + "_sysavio.exe");
				}
				else
				{
					log.WriteLine("Updater says to restart, using sysavio.exe");
					log.Close();

					
					Process.Start(Path.GetDirectoryName(Application.ExecutablePath) +
						Path.DirectorySeparatorChar + "sysavio.exe");

				}
	
			}
			else if(dr == DialogResult.OK)
			{
				log.Close();
				try
				{
					File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "startup.log");
				}
				catch(Exception)
				{
					
				}
			
				Application.Run(new Form1());
				
			}

		}

		/// <summary>
		/// Overwrites error.txt on each unhandled exception, so only the latest failure is kept.
		/// </summary>
		static void UnExptHandler(object sender, UnhandledExceptionEventArgs args)
		{
			Exception e = (Exception) args.ExceptionObject;
			StreamWriter s = File.CreateText(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "error.txt");
			s.WriteLine("Unhandled exception log - " + DateTime.Now.ToString());
			s.WriteLine(e.Message);
			s.WriteLine(e.StackTrace);
			s.WriteLine(Environment.OSVersion.ToString());
			s.WriteLine(RuntimeEnvironment.GetSystemVersion());
			s.WriteLine(RuntimeEnvironment.GetRuntimeDirectory());
			s.Close();
			MessageBox.Show("Error log has been saved to error.txt.");
			Application.Exit();
		} 

		/// <summary>
		/// Kept in a static field so the mutex stays alive, and stays owned, for the lifetime of
		/// the process, unless Main releases it to restart.
		/// </summary>
		private static System.Threading.Mutex m;
		static bool IsAlreadyRunning() 
		{
			// WaitOne(0) returns at once. Ownership fails only when another process holds the
			// named mutex, which means another instance is running.
			m = new System.Threading.Mutex(false, "Lucy2InstanceMutex");

			return !m.WaitOne(0, false);
	
		}

		

		/// <summary>
		/// Loads settings from HKCU\Software\Sysavio. The path is asked for only when the stored one
		/// is missing, or when its folder or EQ2.exe is gone. Cancelling leaves EQ2InstallPath
		/// null, and Read Logs then does nothing.
		/// </summary>
		public void DoInit()
		{
			log = new LogDelegate(logger);
			log.Invoke("Starting up...");

			// open/create key
			RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Sysavio");

			if(key == null)
				key = Registry.CurrentUser.CreateSubKey("Software\\Sysavio");

			if(key.GetValue("eq2dir") != null)
			{
				EQ2InstallPath = (string) key.GetValue("eq2dir");
				log.Invoke("EQ2 path is set to " + EQ2InstallPath);
			}

			if(key.GetValue("username") != null)
			{
				Username = (string) key.GetValue("username");
				textBox1.Text = Username;
			}
			else
			{
				Username = "anonymous";
				textBox1.Text = "anonymous";
			}

			// Only the exact string "yes" turns on deleting logs after parsing; a missing value or
			// any other value leaves it off.
			if(key.GetValue("delete") != null && (string)key.GetValue("delete") == "yes")
			{
				menuItem6.Checked = true;
			}

			key.Close();

			openFileDialog1.InitialDirectory =
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +  Path.DirectorySeparatorChar + "Sony" +
				Path.DirectorySeparatorChar + "Everquest II" + Path.DirectorySeparatorChar;
			

			if(EQ2InstallPath == null || !(Directory.Exists(EQ2InstallPath)) || !(File.Exists(EQ2InstallPath + "\\EQ2.exe")))
			{
				if(openFileDialog1.ShowDialog() == DialogResult.OK)
				{
					// dialog gives us EQ2.exe; we want path only.
					EQ2InstallPath = Path.GetDirectoryName(openFileDialog1.FileName);
					log.Invoke("EQ2 path changed to " + EQ2InstallPath);
				}
				else
				{
					EQ2InstallPath = null;
					log.Invoke("Problem: EQ2 path not set.");
				}
			}
		}
 
		private void button2_Click(object sender, System.EventArgs e)
		{
			if(EQ2InstallPath != null && Directory.Exists(EQ2InstallPath + Path.DirectorySeparatorChar + "logs"))
			{
				// Each subfolder of logs is a server name, and only the listed names are parsed.
				// Other folders are skipped even if they hold eq2log_*.txt files.
				string[] strs = Directory.GetDirectories(EQ2InstallPath + Path.DirectorySeparatorChar + "logs");

				foreach(string s in strs)
				{
					string serverName = s.Substring(s.LastIndexOf(Path.DirectorySeparatorChar)+1);

					if(serverName == "Kithicor" || serverName == "The Bazaar" || serverName == "Permafrost" ||
						serverName == "Nektulos" || serverName == "Lucan DLere" || serverName == "Mistmoore" ||	serverName == "Befallen" ||
						serverName == "Unrest" || serverName == "Najena" || serverName == "Blackburrow" || serverName == "Everfrost" ||
						serverName == "Butcherblock" || serverName == "Guk" || serverName == "Oasis" || serverName == "Crushbone" ||
						serverName == "Antonia Bayle")
					{
						string[] files = Directory.GetFiles(s, "eq2log_*.txt");

						foreach(string f in files)
						{
							// The button stays disabled until some caller logs the "ENABLEBUTTON"
							// token. If no matching files are found, it is never disabled.
							button2.Enabled = false;

							log.Invoke("Loading " + f + "...");
							new LogReader(log, f, Username, menuItem6.Checked);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Runs on the UI thread for logger and reads the message from _logT, because MethodInvoker
		/// takes no arguments.
		/// </summary>
		private void loggerI()
		{
			// "ENABLEBUTTON" is a control token, not a message: it re-enables Read Logs and is
			// never shown in the list.
			if(_logT == "ENABLEBUTTON")
			{
				button2.Enabled = true;
				return;
			}

	
			listBox1.Items.Add(_logT);
			listBox1.SelectedIndex = listBox1.Items.Count - 1;
		}

		private void logger(string text)
		{
			if(listBox1.InvokeRequired)
			{
				// various threads can call log(); one at a time, so _logT is not overwritten before it is read
				lock(log)
				{
					_logT = text;

					// Invoke blocks until loggerI has run on the UI thread.
					listBox1.Invoke(new MethodInvoker(loggerI));
				}
			}
			else
			{
			
				if(text == "ENABLEBUTTON")
				{
					button2.Enabled = true;
					return;
				}

				listBox1.Items.Add(text);
				listBox1.SelectedIndex = listBox1.Items.Count -1;
			}
		}

		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void Form1_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Nothing is saved when no path is set. OpenSubKey relies on DoInit having created the
			// key.
			if(EQ2InstallPath != null)
			{
				RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Sysavio", true);

				key.SetValue("eq2dir", EQ2InstallPath);
				if(menuItem6.Checked)
				{
					key.SetValue("delete", "yes");
				}
				else
				{
					key.SetValue("delete", "no");
				}

				// The username is written as it is, "anonymous" too, so a name set back to
				// anonymous replaces the one saved earlier.
				key.SetValue("username", Username);

				key.Close();

			}
		}

		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			// Click file, display file dialog
			if(EQ2InstallPath != null && Directory.Exists(EQ2InstallPath))
			{
				openFileDialog1.InitialDirectory = EQ2InstallPath;
			}
			else
			{
				openFileDialog1.InitialDirectory =
					Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +  Path.DirectorySeparatorChar + "Sony" +
					Path.DirectorySeparatorChar + "Everquest II" + Path.DirectorySeparatorChar;
			}

			if(openFileDialog1.ShowDialog() == DialogResult.OK)
			{
				// dialog gives us EQ2.exe; we want path only.
				EQ2InstallPath = Path.GetDirectoryName(openFileDialog1.FileName);
				log.Invoke("EQ2 path changed to " + EQ2InstallPath);
			}
			else
			{
				log.Invoke("EQ2 path not changed.");
			}

		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void button3_Click(object sender, System.EventArgs e)
		{
			listBox1.Items.Clear();
		}

		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			// toggle check/uncheck
			if(menuItem6.Checked)
			{
				menuItem6.Checked = false;
			}
			else
			{
				menuItem6.Checked = true;
			}
		}

		public delegate void LogDelegate(string txt);

		private void textBox1_TextChanged(object sender, System.EventArgs e)
		{
			Username = textBox1.Text;
		}

	}
}
