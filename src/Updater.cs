/*
 * Runs a self-update when the form is constructed. It opens patch.log beside the executable,
 * downloads patch.xml from a fixed base URL and checks each listed file against a local MD5 hash,
 * deleting or queueing entries as their type requires. Queued files are fetched one at a time:
 * each completed download writes its file and starts the next, until finished() closes the log,
 * sets DialogResult and hides the form. Downloads use asynchronous WebRequest calls whose static
 * callbacks collect bytes in a RequestState and hand the result back to the form's thread through
 * Invoke. The static log writer is shared by every step and is closed in finished().
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Diagnostics;

namespace sysavio
{
	/// <summary>
	/// Downloads and applies updates for the application's files.
	/// </summary>
	public class Updater : System.Windows.Forms.Form
	{
		private System.Windows.Forms.StatusBar statusBar1;
		private System.Windows.Forms.ProgressBar progressBar1;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;
		/// <summary>
		/// Static because RespCallback and ReadCallBack are static and have no form instance to
		/// reach it through.
		/// </summary>
		public static StreamWriter log;
		/// <summary>
		/// Set when an app-type file is queued; finished() then reports Abort instead of OK.
		/// </summary>
		private bool mustrestart = false;

		/// <summary>
		/// Queue of fileupdate values; the head is the file being downloaded, and Remove finds it
		/// by value equality since fileupdate is a struct.
		/// </summary>
		private System.Collections.ArrayList needup = new System.Collections.ArrayList();

		public Updater()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Progress goes 10 here, 20 once the patch list arrives, then each file adds a quarter
			// of what remains.
			progressBar1.Value = 10;
			// File.CreateText replaces any log left by an earlier run.
			log = File.CreateText(Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+"patch.log");
			log.AutoFlush = true;
			fileupdate fu;
			fu.filename = "patch.xml";
			fu.type = DistribType.patch;
			
			log.WriteLine("Patch log - "+DateTime.Now.ToString());
			log.WriteLine("Executable: "+Path.GetFileName(Application.ExecutablePath)+", "+Application.ProductVersion);
			log.WriteLine("Application Directory: "+Path.GetDirectoryName(Application.ExecutablePath));
			log.WriteLine("OS: "+System.Environment.OSVersion.ToString());
			log.WriteLine("Runtime: "+System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion());
			log.WriteLine("Runtime Directory: "+System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory());
			log.WriteLine("");
			
			// the download callbacks are invoked on this form's thread, which needs its handle
			CreateHandle();
			// Only starts the chain; the constructor returns before anything downloads, and the
			// rest happens in callbacks.
			DownloadFile(fu,new DownloadDelegate(GetPatchCallback));
		}

		/// <summary>
		/// Returns true without a role check on Win9x, on NT before major version 6, or when the
		/// executable path does not contain the Program Files folder; otherwise asks for the
		/// Administrator role.
		/// </summary>
		private static bool IsAdmin()
		{
			if(Environment.OSVersion.Platform==PlatformID.Win32Windows)
				return true;
			if(Environment.OSVersion.Platform==PlatformID.Win32NT &&
				Environment.OSVersion.Version.Major<6)
				return true;
			if(Application.ExecutablePath.IndexOf(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))==-1)
				return true;
			WindowsIdentity i = WindowsIdentity.GetCurrent();
			WindowsPrincipal wp = new WindowsPrincipal(i);
			return wp.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// A length of zero or less is the failure signal the read callbacks send (they pass -1
		/// with null data).
		/// </summary>
		private void GetPatchCallback(fileupdate fu,byte[] data,int length)
		{
			if(length <=0 )
			{
				DialogResult=DialogResult.Abort;
				finished();
				return;
			}
			// The buffer is longer than length, so its unused tail decodes to '\0' characters,
			// which ParsePatchXml cuts off.
			System.Text.ASCIIEncoding asc = new System.Text.ASCIIEncoding();
			string str = asc.GetString(data);
			statusBar1.Text = "Patch.xml downloaded.";
			progressBar1.Value = 20;
			ParsePatchXml(str);
		}

        public enum DistribType : int { patch = 0, app = 1, delete = 2 };
		private const string baseurl = "http://updates.example/l2/";
		public const int BUFFSZ = 3000;

		private void GetBinaryCallback(fileupdate fu,byte[] data,int length)
		{
			if(length <=0 )
			{
				log.WriteLine("GetBinaryCallback: error on filename: {0} length: {1}",fu.filename,length);
				DialogResult=DialogResult.Abort;
				finished();
				return;
			}
			string newfname;
			// The executable's own entry is written under a leading underscore name rather than
			// over the executable path.
			if((fu.filename.ToLower()=="sysavio.exe"))
			{
				newfname = Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+"_"+fu.filename;
			}
			else
			{
				newfname =  Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+fu.filename;
			}
			if(File.Exists(newfname))
			{
				// An existing underscore copy is deleted and any other existing file is renamed to
				// .old; on either failure the error is logged and shown, and the write below is
				// still attempted.
				if(Path.GetFileName(newfname).Substring(0,1)=="_")
				{
					log.WriteLine(String.Format("GetBinaryCallback: deleting old exe file {0}",newfname));
					try
					{
						File.Delete(newfname);
					}
					catch(Exception ex)
					{
						log.WriteLine(String.Format("GetBinaryCallback: Error deleting {0}: {1}",newfname,ex.Message));
						MessageBox.Show(String.Format("Error deleting {0}: {1}",newfname,ex.Message));
					}
				}
				else
				{
					log.WriteLine(String.Format("GetBinaryCallback: renaming old file {0} to {1}",newfname,newfname+".old"));
					try
					{
						File.Move(newfname,newfname+".old");
					}
					catch(Exception ex)
					{
						log.WriteLine(String.Format("GetBinaryCallback: Error renaming {0} to {1}: {2}",newfname,newfname+".old",ex.Message));
						MessageBox.Show(String.Format("Error renaming {0} to {1}: {2}",newfname,newfname+".old",ex.Message));
					}
				}
			}
            else
            {
                log.WriteLine(String.Format("GetBinaryCallback: no previous version of {0} was found", newfname));
            }
				
			try
			{
				FileStream fsout = File.Create(newfname);
				// Writes only the first length bytes, not the padded buffer.
				fsout.Write(data,0,length);
				fsout.Close();
				log.WriteLine("GetBinaryCallback: Wrote file: {0}",newfname);
			}
			catch(Exception ex)
			{

				MessageBox.Show(String.Format("Error writing {0}: {1}",fu.filename,ex.Message));
				statusBar1.Text=String.Format("Error writing {0}.",fu.filename);
				// A write error dequeues this file and finishes at once, so the files still queued
				// are not downloaded.
				needup.Remove(fu);
				finished();
				return;
			}
			statusBar1.Text = fu.filename+" downloaded.";
			// Integer steps from 20: 20+80/4=40, 40+60/4=55, 55+45/4=66; only finished() sets 100.
			progressBar1.Value+=((100-progressBar1.Value)/4);
			
			needup.Remove(fu);
			log.WriteLine("GetBinaryCallback: {0} file(s) left",needup.Count);
			if(needup.Count > 0)
			{
				DownloadFile((fileupdate)needup[0],new DownloadDelegate(GetBinaryCallback));
				return;
			}
			
			finished();
		}

		private void ParsePatchXml(string xml)
		{
			// Cuts the text at the first NUL, dropping the buffer padding left by ReadCallBack.
			if(xml.IndexOf('\0') > 0)
			{
				xml = xml.Substring(0,xml.IndexOf('\0'));
			}
			log.WriteLine("Parsing XML:");
			log.WriteLine(xml.Replace("\n","\r\n"));
			log.WriteLine("");
			
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(xml);
			XmlNodeList nl = doc.GetElementsByTagName("file");
			fileupdate fu;
			
			foreach(XmlNode n in nl)
			{
				// A name that resolves outside the application directory is skipped before any
				// file action.
				fu.filename= n.Attributes["name"].InnerText;
				if(!IsInAppDirectory(fu.filename))
				{
					log.WriteLine("ParsePatchXml: ignoring file outside application directory: {0}",fu.filename);
					continue;
				}
				
				try
				{
					// Enum.Parse takes the names patch, app and delete exactly, or a number; an
					// unknown name throws ArgumentException and the entry is skipped.
					fu.type = (DistribType)Enum.Parse(typeof(DistribType),n.Attributes["type"].InnerText);
				}
				catch(System.ArgumentException)
				{
					log.WriteLine("ParsePatchXml: unknown DistribType: {0}",n.Attributes["type"].InnerText);
					continue;
				}
				if(fu.type==DistribType.app)
				{
					// Removes the .old copy left when this file was last replaced.
					if(File.Exists(Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+n.Attributes["name"].InnerText+".old"))
					{
						File.Delete(Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+n.Attributes["name"].InnerText+".old");
					}
				}
				else if(fu.type==DistribType.delete)
				{
					// Delete entries remove the local file if present and never reach hash
					// checking or the queue.
					if(File.Exists(Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+n.Attributes["name"].InnerText))
					{
						log.WriteLine("ParsePatchXml: deleting {0}",n.Attributes["name"].InnerText);
						File.Delete(Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+n.Attributes["name"].InnerText);
					}
					continue;
				}
				// A mismatch without admin rights relaunches elevated and returns at once, so the
				// first such file ends this run with nothing downloaded.
				if(!VerifyFile(fu,n.Attributes["md5"].InnerText))
				{
					if(!IsAdmin())
					{
						RestartElevated();
						return;
					}
					log.WriteLine("ParsePatchXml: Adding {0} to update list",fu.filename);
					needup.Add(fu);
					if(fu.type==DistribType.app)
						mustrestart = true;
				}
			}
			if(needup.Count > 0)
			{
				// Starts the first queued download; GetBinaryCallback chains the rest.
				DownloadFile((fileupdate)needup[0],new DownloadDelegate(GetBinaryCallback));
				return;
			}
			
			finished();

		}

		/// <summary>
		/// The trailing separator keeps a sibling such as "App2" from matching "App", and the
		/// length check rejects names that resolve to the directory itself. For example "..\x.dll"
		/// resolves to the parent directory and returns false; paths that throw return false too.
		/// </summary>
		private static bool IsInAppDirectory(string name)
		{
			try
			{
				string baseDir = Path.GetFullPath(Path.GetDirectoryName(Application.ExecutablePath));
				if(!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
					baseDir += Path.DirectorySeparatorChar;
				string full = Path.GetFullPath(baseDir + name);
				return full.Length > baseDir.Length && full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The runas verb with UseShellExecute asks Windows to start the same executable elevated,
		/// passing "withprivs"; this process then exits.
		/// </summary>
		internal static void RestartElevated()
		{
			ProcessStartInfo si = new ProcessStartInfo();
			si.UseShellExecute=true;
			si.WorkingDirectory=Environment.CurrentDirectory;
			si.FileName = Application.ExecutablePath;
			si.Verb="runas";
			si.Arguments="withprivs";
			Process.Start(si);
			Application.Exit();
		}

		/// <summary>
		/// Must be the last step: it closes the shared log, and the form is hidden rather than
		/// closed.
		/// </summary>
		private void finished()
		{
			log.WriteLine("finished");
			progressBar1.Value=100;
			log.Close();
			if(mustrestart)
			{
				DialogResult = DialogResult.Abort;
			}
			else
			{
				DialogResult = DialogResult.OK;
			}
			this.Hide();
		}

		/// <summary>
		/// Returns false for a missing file or a hash mismatch so it gets downloaded, and true when
		/// the file cannot be opened so it is left alone.
		/// </summary>
		private bool VerifyFile(fileupdate fu,string md5string)
		{
			string fname = "";

			FileStream fsin;
			try
			{
				fname = Path.GetDirectoryName(Application.ExecutablePath)+Path.DirectorySeparatorChar+fu.filename;
				if(!File.Exists(fname))
				{
					log.WriteLine("VerifyFile: {0} is missing.",fname);
					return false;
				}
				// FileShare.ReadWrite lets the hash be read while another process has the file
				// open for writing.
				fsin = new FileStream(fname,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			}
			catch(Exception ex)
			{
				log.WriteLine("VerifyFile: Failed trying to open '{0}': {1}.  Trying to ignore...",fname,ex.Message);
				return true;
			}
			
			MD5 md5 = MD5.Create();
			byte[] hash1 = md5.ComputeHash(fsin);
			fsin.Close();

			log.WriteLine("VerifyFile: {0} local: {1} remote: {2}",fu.filename,BitConverter.ToString(hash1).Replace("-","").ToLower(),md5string.ToLower());
			
			// md5string must hold at least 32 hex digits in either case; each pair, such as
			// characters 0-1, is compared with one of the 16 hash bytes, here hash1[0].
			for(int i=0;i<32;i+=2)
			{
				if(hash1[i/2]!=byte.Parse(md5string.Substring(i,2), System.Globalization.NumberStyles.HexNumber))
				{
					return false;
				}
			}
			return true;
		}

		private void DownloadFile(fileupdate fu,DownloadDelegate dd)
		{
			log.WriteLine("DownloadFile: {0} ({1})",fu.filename,fu.type.ToString());
			try
			{
                statusBar1.Text = string.Format("Downloading {0}...",fu.filename);
                // The patch list and every file come from baseurl plus the name with "?1"
                // appended.
                WebRequest wreq = WebRequest.Create(baseurl + fu.filename+ "?1");
				RequestState req = new RequestState();
				req.fu = fu;
				req.wreq = wreq;
				req.dd = dd;
				// Returns at once; RespCallback then runs on a thread-pool thread with req as its
				// state.
				wreq.BeginGetResponse(new AsyncCallback(Updater.RespCallback),req);
			}
			catch(Exception ex)
			{
				log.WriteLine("DownloadFile: {0}",ex.Message);
				MessageBox.Show(String.Format("Error downloading update: {0}",ex.Message));
				DialogResult = DialogResult.Abort;
				this.finished();
			}
		}
	
		/// <summary>
		/// Runs off the form's thread, so each result goes through Invoke on the delegate's Target;
		/// dd must therefore be an instance method of an Updater.
		/// </summary>
		private static void RespCallback(IAsyncResult ar)
		{
			RequestState req = (RequestState) ar.AsyncState;
		
			try
			{
				WebResponse resp = req.wreq.EndGetResponse(ar);
				Stream respstr = resp.GetResponseStream();
				req.resps = respstr;
				// The first read fills the initial BUFFSZ-byte buffer from offset 0.
				respstr.BeginRead(req.readbuf,0,BUFFSZ,new AsyncCallback(Updater.ReadCallBack),req);
			}
			catch(Exception ex)
			{
				log.WriteLine("DownloadFile: {0}",ex.Message);
				MessageBox.Show(String.Format("Error downloading update: {0}",ex.Message));
				fileupdate fu;
				fu.filename = null;
				fu.type=DistribType.patch;
				((Updater)req.dd.Target).Invoke(req.dd,new object[] {fu,null,-1});
			}
			
		}
	
		private static void ReadCallBack(IAsyncResult asyncResult)
		{
			RequestState req = (RequestState)asyncResult.AsyncState;
			Stream respstr = req.resps;
			
			// a failed read or a patch list that can't be parsed ends the download as in RespCallback
			try
			{
				// EndRead returns 0 at the end of the stream; any positive count is appended.
				int rc = respstr.EndRead(asyncResult);
				if(rc > 0)
				{
					req.totalin+=rc;
					// The buffer grows by copying: after 1200 bytes totalin is 1200, the new array
					// holds 4200, and the next read fills bytes 1200 to 4199.
					byte[] tmp = new byte[req.totalin+BUFFSZ];
					Array.Copy(req.readbuf,tmp,req.totalin);
					req.readbuf = tmp;
					respstr.BeginRead(req.readbuf,req.totalin,BUFFSZ,new AsyncCallback(Updater.ReadCallBack),req);
				}
				else
				{
					// The delegate gets the whole buffer plus totalin, the count of bytes that are
					// valid.
					respstr.Close();
					((Updater)req.dd.Target).Invoke(req.dd,new object[] {req.fu,req.readbuf,req.totalin});
				}
			}
			catch(Exception ex)
			{
				log.WriteLine("DownloadFile: {0}",ex.Message);
				MessageBox.Show(String.Format("Error downloading update: {0}",ex.Message));
				((Updater)req.dd.Target).Invoke(req.dd,new object[] {req.fu,null,-1});
			}
		}

		/// <summary>
		/// Signature shared by GetPatchCallback and GetBinaryCallback; a negative length with null
		/// data means the download failed.
		/// </summary>
		public delegate void DownloadDelegate(fileupdate fu,byte[] data,int length);

		#region Windows Form Designer generated code
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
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

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.statusBar1 = new System.Windows.Forms.StatusBar();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// statusBar1
			// 
			this.statusBar1.Location = new System.Drawing.Point(0, 24);
			this.statusBar1.Name = "statusBar1";
			this.statusBar1.Size = new System.Drawing.Size(272, 24);
			this.statusBar1.TabIndex = 0;
			this.statusBar1.Text = "Starting...";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(0, 0);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(272, 24);
			this.progressBar1.TabIndex = 1;
			// 
			// Updater
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(272, 48);
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.statusBar1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "Updater";
			this.Text = "Updater";
			this.ResumeLayout(false);

		}
		#endregion
	}

	/// <summary>
	/// RequestState object holds data about state of a request for an update.  The DownloadDelegate
	/// is passed the final state (that is, when the full file has been downloaded)
	/// </summary>
	public class RequestState
	{
		public WebRequest wreq;
		public Stream resps;
		/// <summary>
		/// Replaced by a larger array after each read; only the first totalin bytes hold data.
		/// </summary>
		public byte[] readbuf;
		public Updater.DownloadDelegate dd;
		public int totalin;
		public fileupdate fu;
		public RequestState()
		{
			// Sized to match the BUFFSZ count of the first BeginRead at offset 0.
			this.readbuf = new byte[Updater.BUFFSZ];
			this.wreq = null;
			this.resps = null;
			this.totalin=0;
		}
	}

}
