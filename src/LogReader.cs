/*
 * Reads one game log file, collects item links, mob kills with rounded coordinates and loot drops
 * from lines newer than the timestamp last saved for that file, and sends them to a web service in
 * three asynchronous calls. The constructor loads a per-file timestamp table from logts.xml beside
 * the executable, shared by all readers, and then parses straight away, so creating a reader
 * starts the whole job. Each completion callback marks its part done and calls checkfinished,
 * which acts only once all three have replied. If none failed, it stores the newest timestamp,
 * rewrites logts.xml and may delete the log. Progress and errors reach the GUI through the log
 * delegate, and the message ENABLEBUTTON tells it this reader is finished.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Soap;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Windows.Forms;
using System.Xml.Serialization;
using sysavio.UploadService;
using Microsoft.Win32;

namespace sysavio
{
    /// <summary>
    /// Handles a single log file per instance: the done flags and lastts are set once and never
    /// reset.
    /// </summary>
    public class LogReader
    {
        /// <summary>
        /// Full path of the log, also used as the key into tstable.
        /// </summary>
        private string _fn;
        private string _un;
        private bool _deleteafter;
        /// <summary>
        /// Receives both text for the user and the control message ENABLEBUTTON.
        /// </summary>
        private Form1.LogDelegate log;
        /* Parse state variables */
        private LogState ls = new LogState();
        /* timestamp of latest (ie last seen) log in log file */
        private int lastts;
        /* Table of timestamps of last log statements sent, keyed by filename; loaded once and shared by all readers */
        private static Hashtable tstable;
        /* To keep track of when uploads are finished */
        private bool locdone;
        private bool dropdone;
        private bool linkdone;
        /// <summary>
        /// Set by any callback whose reply was empty or threw; once set, the timestamp is not
        /// saved, so the next run resends the same lines.
        /// </summary>
        private bool uploadfailed;

        public LogReader(Form1.LogDelegate alog, string filename, string username, bool deleteafter)
        {
            _un = username;
            _deleteafter = deleteafter;
            // Only the first reader in the process loads the table; later readers reuse the static
            // instance.
            if (tstable == null && File.Exists(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "logts.xml"))
            {
                FileStream inp;
                try
                {
                    inp = new FileStream(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "logts.xml", FileMode.Open, FileAccess.Read);
                }
                catch(Exception ex)
                {
                    // An unopenable table file falls back to an empty table, which makes every
                    // line count as new.
                    tstable = new Hashtable();
                    return;
                }

                try
                {
                    SoapFormatter formatter = new SoapFormatter();
                    tstable = (Hashtable)formatter.Deserialize(inp);
                    inp.Close();
                }
                catch (Exception ex)
                {
                    // A file that fails to deserialize is closed, deleted where possible and
                    // replaced by an empty table, so all logs are treated as unsent.
                    inp.Close();
                    try
                    {
                        File.Delete(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "logts.xml");
                    }
                    catch (Exception ex2)
                    {
                    }
                    tstable = new Hashtable();
                }
            }
            else if (tstable == null)
            {
                tstable = new Hashtable();
            }
            log = alog;
            _fn = filename;
            // Parsing and the upload calls start inside the constructor; the callbacks arrive
            // later on other threads.
            parselog();

        }

        private void parselog()
        {
            try
            {
            Uploader u = new Uploader();
            ArrayList moblogloc = new ArrayList();
            ArrayList moblogmob = new ArrayList();
            ArrayList moblogzone = new ArrayList();
            ArrayList itemdropitem = new ArrayList();
            ArrayList itemdropmob = new ArrayList();
            ArrayList itemlinkids = new ArrayList();

            // FileShare.ReadWrite lets the log be read while the game may still be writing to it.
            using (StreamReader sr = new StreamReader(File.Open(_fn, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                /* Regular expressions */
                Regex logts = new Regex(@"^\((\d+)\)\[.*?\] (.*?)$");
                // Captures the server folder and character name from the path in the logging-on
                // message.
                Regex zonein = new Regex(@"^Logging to 'logs/(.*?)/eq2log_(.*?)\.txt' is now \*ON\*$");
                Regex charzone = new Regex(@"^You have entered (.*?)\.$");
                // Each coordinate may carry a leading minus sign and must have digits on both
                // sides of a decimal point.
                Regex mobdeath = new Regex(@"^You have killed (.*?) in (.*?) \(((?:-|)\d+\.\d+), ((?:-|)\d+\.\d+), ((?:-|)\d+\.\d+)\)\.$");
                Regex looted = new Regex(@"^(?:You loot|You win the lotto for|.*? wins the lotto for) \\aITEM (?:-|)\d+ (?:-|)\d+:(.*?)\\/a from (?:the corpse of|the .*? chest of) (.*?) in (.*?) \(((?:-|)\d+\.\d+), ((?:-|)\d+\.\d+), ((?:-|)\d+\.\d+)\)\.$", RegexOptions.IgnoreCase);
                // Group 1 is the numeric item id and group 2 the item name; this is tested on
                // every new line apart from the else-if chain below, so a loot line counts both as
                // a link and as a drop.
                Regex itemlink = new Regex(@"^(?:You sell|You buy|You buy \d+|You sell|You sell \d+|Repaired:|You receive|You loot|You win the lotto for|.*? wins the lotto for) \\aITEM ((?:-|)\d+) (?:-|)\d+:(.*?)\\/a");

                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    Match timematch = logts.Match(line);
                    if (timematch.Success)
                    {
                        // lastts follows every timestamped line, sent or not, so after the loop it
                        // holds the timestamp of the file's last such line; a value too large for
                        // int throws and ends up in the outer catch.
                        lastts = int.Parse(timematch.Groups[1].ToString());
                        // Only proceed if the timestamp's log hasn't been done yet
                        if (!tstable.ContainsKey(_fn) || (int)tstable[_fn] < lastts)
                        {
                            string logstr = timematch.Groups[2].ToString();
                            Match m;
                            if ((m = itemlink.Match(logstr)).Success)
                            {
                                // For text "\aITEM 12345 -678:Rusty Sword\/a" the key is
                                // "12345,Rusty Sword".
                                string itemid = m.Groups[1].ToString() + "," + m.Groups[2].ToString();
                                bool alreadythere = false;
                                // A linear scan keeps each key only once per parse.
                                foreach (string id in itemlinkids)
                                {
                                    if (id == itemid)
                                    {
                                        alreadythere = true;
                                    }
                                }
                                if (!alreadythere)
                                {
                                    itemlinkids.Add(itemid);
                                }
                            }
                            if (zonein.Match(logstr).Success)
                            {
                                // A new logging-on message starts fresh, so a zone from an earlier
                                // session does not carry over.
                                ls.clear();
                                ls.server = zonein.Match(logstr).Groups[1].ToString();
                                ls.character = zonein.Match(logstr).Groups[2].ToString();
                            }
                            else if (charzone.Match(logstr).Success)
                            {
                                ls.zone = charzone.Match(logstr).Groups[1].ToString();
                            }
                            else if (mobdeath.Match(logstr).Success)
                            {
                                string mdmob = mobdeath.Match(logstr).Groups[1].ToString();
                                string mdzone = mobdeath.Match(logstr).Groups[2].ToString();
                                string mdx = mobdeath.Match(logstr).Groups[3].ToString();
                                string mdy = mobdeath.Match(logstr).Groups[4].ToString();
                                string mdz = mobdeath.Match(logstr).Groups[5].ToString();
                                // Invariant parsing accepts '.' as the decimal point whatever the
                                // locale; Math.Round rounds halves to even, so -12.6, 3.4, 100.5
                                // becomes "-13,3,100".
                                string mdloc = String.Format("{0},{1},{2}", Math.Round(Single.Parse(mdx, CultureInfo.InvariantCulture)),
                                                             Math.Round(Single.Parse(mdy, CultureInfo.InvariantCulture)), Math.Round(Single.Parse(mdz, CultureInfo.InvariantCulture)));
                                // These three lists are index-aligned: entry i of each describes
                                // the same kill.
                                moblogmob.Add(mdmob);
                                moblogzone.Add(mdzone);
                                moblogloc.Add(mdloc);
                            }
                            else if (looted.Match(logstr).Success)
                            {
                                Match m2 = looted.Match(logstr);
                                string lootitem = m2.Groups[1].ToString();
                                string lootmob = m2.Groups[2].ToString();
                                // The item and mob lists are filled together and must stay
                                // index-aligned. Zone and coordinates (groups 3 to 6) are not sent.
                                itemdropitem.Add(lootitem);
                                itemdropmob.Add(lootmob);
                            }
                        }
                    }
                }
            }
            log("Finished parsing file.");
            // Any non-empty list starts all three calls, even with empty arrays, because
            // checkfinished waits for all three flags.
            if (moblogmob.Count > 0 || itemdropitem.Count > 0 || itemlinkids.Count > 0)
            {
                log("Sending mob location info...");
                // The Uploader is passed as the async state so each callback can call the matching
                // End method on it.
                u.Beginmobloc(_un, (string[])moblogmob.ToArray(System.Type.GetType("System.String")), (string[])moblogzone.ToArray(System.Type.GetType("System.String")), (string[])moblogloc.ToArray(System.Type.GetType("System.String")), new AsyncCallback(moblocscallback), u);
                log("Sending drop info...");
                u.Beginitemdrop(_un, (string[])itemdropmob.ToArray(System.Type.GetType("System.String")), (string[])itemdropitem.ToArray(System.Type.GetType("System.String")), new AsyncCallback(itemdropscallback), u);
                log("Sending item links...");
                u.Beginitemlink(_un, (string[])itemlinkids.ToArray(System.Type.GetType("System.String")), new AsyncCallback(itemlinkscallback), u);
                /* Lots of async stuff going on now... wait for results */
            }
            else
            {
                // With nothing new the timestamp table is left as it was.
                log("Nothing new to upload.");
                /* Tell GUI to move to next log */
                log("ENABLEBUTTON");
            }
            }
            catch(Exception ex)
            {
                // Any failure while reading or starting the uploads is reported and the GUI is
                // released; no timestamp is saved.
                log(ex.StackTrace);
                log(ex.Message);
                log("ENABLEBUTTON");
            }
        }

        private void checkfinished()
        {
            // Each of the three callbacks calls this, and as they are synchronized, only the last of
            // them gets past here, after all three replies were judged. The flags are never reset,
            // so this reader handles a single file.
            if (locdone && dropdone && linkdone)
            {
                // Only a run where all three uploads succeeded advances the timestamp.
                if (!uploadfailed)
                {
                    // The table is static and shared by readers that may finish at the same time,
                    // while the Synchronized callbacks lock only their own instance.
                    lock (tstable)
                    {
                        // Later runs skip lines whose timestamp is not greater than this one; with
                        // 1000 stored, only lines stamped 1001 or later are parsed.
                        tstable[_fn] = lastts;
                        // FileMode.Create truncates the file, so the whole table is rewritten each
                        // time.
                        FileStream outp = new FileStream(Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + "logts.xml", FileMode.Create, FileAccess.Write);
                        SoapFormatter formatter = new SoapFormatter();
                        formatter.Serialize(outp, tstable);
                        outp.Close();
                    }
                    if (_deleteafter)
                    {
                        log("Deleting " + _fn);
                        try
                        {
                            // A failed delete is ignored; the timestamp has already been saved, so
                            // those lines will not be resent.
                            File.Delete(_fn);
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                /* Tell GUI to move to next log */
                log("ENABLEBUTTON");
            }
        }

        /// <summary>
        /// Synchronized locks this instance, so the three callbacks update the flags and reach
        /// checkfinished one at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void moblocscallback(IAsyncResult ar)
        {
            Uploader u = (Uploader)ar.AsyncState;
            if (ar.IsCompleted)
            {
                locdone = true;
                string ret = "";
                try
                {
                    // End rethrows transport or service errors; the message is logged and ret
                    // stays empty.
                    ret = u.Endmobloc(ar);
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                }
                // An empty reply counts as a failure, the same as an exception.
                if (ret == "")
                {
                    log("Mob location upload failed.");
                    uploadfailed = true;
                }
                else
                {
                    // A non-empty reply is shown to the user as the service's answer.
                    log(ret);
                }
            }
            checkfinished();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void itemdropscallback(IAsyncResult ar)
        {
            // Same steps as moblocscallback, for the drop upload and its flag.
            Uploader u = (Uploader)ar.AsyncState;
            if (ar.IsCompleted)
            {
                dropdone = true;
                string ret = "";
                try
                {
                    ret = u.Enditemdrop(ar);
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                }
                if (ret == "")
                {
                    log("Drop info upload failed.");
                    uploadfailed = true;
                }
                else
                {
                    log(ret);
                }
            }
            checkfinished();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void itemlinkscallback(IAsyncResult ar)
        {
            // Same steps as moblocscallback, for the item link upload and its flag.
            Uploader u = (Uploader)ar.AsyncState;
            if (ar.IsCompleted)
            {
                linkdone = true;
                string ret = "";
                try
                {
                    ret = u.Enditemlink(ar);
                }
                catch (Exception ex)
                {
                    log(ex.Message);
                }
                if (ret == "")
                {
                    log("Item link upload failed.");
                    uploadfailed = true;
                }
                else
                {
                    log(ret);
                }
            }
            checkfinished();
        }
    
    }

    /// <summary>
    /// Holds the parse context taken from earlier lines of the log.
    /// </summary>
    public class LogState
    {
        /* The name of the server from the current zonein row */
        public string server;
        /* The name of the character from the current zonein row */
        public string character;
        /* The current zone of the character */
        public string zone;

        public LogState()
        {
            clear();
        }

        /// <summary>
        /// Sets every field to an empty string rather than null.
        /// </summary>
        public void clear()
        {
            server = "";
            character = "";
            zone = "";
        }
    }

    /// <summary>
    /// Pairs a file name with a distribution type from Updater.
    /// </summary>
    public struct fileupdate
    {
        public string filename;
        public Updater.DistribType type;
    }
}
