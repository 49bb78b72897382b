/*
 * Launches and supervises one external solver process for a job's input file, and reads its
 * progress from files in the job folder. start_ builds the argument string and either clears
 * earlier output for a restart or adds the newest dump file, then starts the process with its
 * output redirected. Worker-thread handlers set process_ready_ when the output first reports
 * writing a plot file, and exited_ when the process ends. refresh_ is polled to re-read the
 * remaining time at an interval that grows with that time. sw_ sends commands through a d3kil
 * file.
 */
namespace K_server
{
    using System;
    using System.IO;
    using System.Diagnostics;
    using System.Threading;

    using common;

    class Solver {
        public Process      process_;
        public volatile int pid_;
        public volatile bool process_ready_;
        public volatile bool exited_;
        /// <summary>
        /// Set when this object starts stopping the process itself through wait_For_Exit_ or
        /// abort_; the event handlers then ignore later output and the exit.
        /// </summary>
        public volatile bool terminated_;

        public volatile bool boost_refresh_;
        
        public uint         state_;
        /// <summary>
        /// Seconds left as last read from status.out, or -1 until a value has been read.
        /// </summary>
        public int          time_to_complete_;

        public bool         enabled_ = true;

        public volatile string  last_error_ = "";

        public string       k_file_ = "";
        
        public string       args_ = "";

        string              workdir_ = "";

        /// <summary>
        /// Both values are in milliseconds taken from FileTime; refresh_elapse_ is the minimum gap
        /// between two status reads.
        /// </summary>
        long                last_refresh_time_;
        long                refresh_elapse_;

        public Solver()
        {
            reset_();
        }

        public void reset_()
        {
            process_ = null;
            pid_ = 0;
            process_ready_ = false;
            exited_ = false;
            terminated_ = false;

            boost_refresh_ = false;

            k_file_ = "";
            workdir_ = "";
            args_ = "";
            last_error_ = "";

            state_ = 0;
            time_to_complete_ = -1;

            last_refresh_time_ = 0;

            refresh_elapse_ = 10 * 1000;
        }

        public bool start_(string lspath, string k_file, string args, bool need_restart)
        {
            // Returns false without starting anything when the solver is disabled, when either
            // path is empty, when cleanup fails or when the process cannot start. last_error_
            // holds the message only for the last two cases.
            if (!enabled_)
                return false;        
            if (lspath.Length <= 0 || k_file.Length <= 0)
                return false;

            reset_();

            k_file_ = k_file;
            workdir_ = Path.GetDirectoryName(k_file);

            args_ = args;
            if (args_.Length > 0)
                args_ += " ";
            // Example: args 'ncpu=4' and k_file C:\w\a.k give "ncpu=4 i=C:\w\a.k", and the whole
            // string is wrapped in one pair of quotes.
            args_ = args_ + "i=" + k_file;
            args_ = "\"" + args_ + "\"";

            try {
                if (need_restart) {
                    // On a restart, files without an extension (the Windows '*.' pattern) and .rst
                    // files in the job folder are deleted first.
                    string[]  files = Directory.GetFiles(workdir_, "*.");
                    for (int n = 0, cnt = files.Length; n < cnt; ++n)
                        File.Delete(files[n]);
                    string[]  rst = Directory.GetFiles(workdir_, "*.rst");
                    for (int n = 0, cnt = rst.Length; n < cnt; ++n)
                        File.Delete(rst[n]);
                }
                else {
                    // Otherwise the d3dump file without an extension that Util.find_Last_File
                    // picks is appended as r=<path>, outside the quotes.
                    string[]    d3d = Directory.GetFiles(workdir_, "d3dump*.");
                    long        max_id;
                    int         idx = Util.find_Last_File(d3d, out max_id);
                    if (idx >= 0)
                        args_ += " r="+d3d[idx];
                }
            }
            catch (System.Exception ex) {
                last_error_ = ex.Message;
                Log("EXCEPTION in process.Start(): " + ex);
                return false;
            }

            ProcessStartInfo    info = new ProcessStartInfo(lspath, args_);
            info.CreateNoWindow = true;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.WorkingDirectory = workdir_;

            Process p = new Process();
            // Exited fires only when EnableRaisingEvents is true.
            p.EnableRaisingEvents = true;
            p.OutputDataReceived += On_Output_Data_Received_Async;
            p.Exited += On_Process_Exited_Async;
            p.StartInfo = info;

            Log("starting: " + args_);

            try {
                p.Start();
            }
            catch (System.Exception ex) {
                p.Close();
                last_error_ = ex.Message;
                Log("ERROR: process.Start() failed, " + ex);
                return false;
            }

            try {
                // Asynchronous reading can only begin after Start. If it fails, the process that
                // just started is killed so that nothing is left running untracked.
                p.BeginOutputReadLine();
            }
            catch (System.Exception ex) {
                p.Kill();
                p.Close();
                last_error_ = ex.Message;
                Log("ERROR: process.BeginOutputReadLine() failed, " + ex);
                return false;
            }

            // process_ and pid_ are set only after both steps succeed, so is_Running_ stays false
            // after any failure.
            process_ = p;
            pid_ = process_.Id;

            Log("start ls-dyna: OK");

            return true;
        }

        // from worker thread
        private void On_Output_Data_Received_Async(object sender, DataReceivedEventArgs e)
        {
            if (terminated_ || exited_)
                return;
            
            // Output is scanned only until the first line containing 'write d3plot file', and
            // every line after that is ignored. A null Data value marks the end of output.
            if (!process_ready_) {
                string  line = e.Data;
                if (line == null)
                    return;
                if (line.Contains("write d3plot file")) {
                    process_ready_ = true;
                    Log("d3plot created");
                }
            }
        }
        
        // called from worker thread
        private void On_Process_Exited_Async(object sender, System.EventArgs e)
        {
            // Ignored when this object is already stopping the process or has already recorded the
            // exit.
            if (terminated_ || exited_)
                return;
            
            exited_ = true;

            Log("process exited");
            K_server.Instance.pump();
        }

        public void update_State_()
        {
            state_ = parse_Messag(workdir_);
        }

        public bool refresh_()
        {
            if (!process_ready_ || terminated_ || exited_)
                return false;

            // FileTime counts 100 ns ticks, so dividing by 10000 gives milliseconds.
            long    t = DateTime.Now.ToFileTime() / 10000;
            
            // The boost sets a 5 s interval once; the next new time value picks the interval from
            // the table below again.
            if (boost_refresh_) {
                boost_refresh_ = false;
                refresh_elapse_ = 5 * 1000;
            }
        
            // The first call only starts the clock, so the first read happens one interval later.
            if (last_refresh_time_ == 0) {
                last_refresh_time_ = t;
                return false;
            }
            
            if ((t - last_refresh_time_) < refresh_elapse_) 
                return false;
            
            last_refresh_time_ = t;
            
            int    secs = get_Time_Sec(workdir_);

            if (terminated_ || exited_)
                return false;

            // 'file' is written through sw_ at every interval, whether or not the time has
            // changed.
            sw_("file");

            if (secs > 0 && time_to_complete_ != secs) {
                Log("time_to_complete="+secs);
                time_to_complete_ = secs;

                // Example: 1500 s left is over 1200 but not over 3600, so the next read is 5
                // minutes later; 200 s left gives 10 s. The method returns true only when a new
                // positive time is seen.
                if (secs > 3600)
                    refresh_elapse_ = 10 * 60 * 1000;
                else if (secs > 1200)
                    refresh_elapse_ = 5 * 60 * 1000;
                else if (secs > 300)
                    refresh_elapse_ = 1 * 60 * 1000;
                else 
                    refresh_elapse_ = 10 * 1000;

                return true; 
            }

            return false;   // no updates
        }

        static int   get_Time_Sec(string workdir)
        {
            // Copies status.out to mystatus.out and reads the copy. From the first line containing
            // 'clock time to complete', it takes the token after a standalone '=', so '...
            // complete = 1234' gives 1234. It returns -1 when the file or the line is missing or
            // when anything throws, including a parse failure.
            string  fname = Path.Combine(workdir, "status.out");
            if (!File.Exists(fname)) 
                return -1;
            string  fname1 = Path.Combine(workdir, "mystatus.out");
            int     secs = -1;
            try {
                File.Copy(fname, fname1, true);
                using (StreamReader sr = new StreamReader(fname1, System.Text.Encoding.ASCII)) {
                    for (;;) {
                        string    ds = sr.ReadLine();
                        if (ds == null)
                            break;
                        if (!ds.Contains("clock time to complete")) 
                            continue;
                        char[]  delim = new char[]{ '\t', ' ' };
                        string[]    splits = ds.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                        for (int n = 0; n < splits.Length-1; ++n) {
                            if ("=" == splits[n]) {
                                secs = int.Parse(splits[n + 1]);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
            catch (System.Exception) {
            }
            return secs;
        }

        static uint    parse_Messag(string workdir)
        {
            // Scans the newest mes* file in upper case for a line containing the spaced word 'T E
            // R M I N A T I O N'. That line gives ERROR_T if it also contains 'E R R O R', or
            // NORMAL_T if it contains 'N O R M A L'; a termination line with neither word is
            // skipped. With no file, no matching line or an exception, the result is Job.ERROR.
            uint    res = Job.ERROR;
            try {
                string[]    mess = Directory.GetFiles(workdir, "mes*.");
                long        max_id;
                int         idx = Util.find_Last_File(mess, out max_id);
                if (idx < 0) 
                    return res;

                using (StreamReader sr = new StreamReader(mess[idx], System.Text.Encoding.ASCII)) {
                    for (;;) {
                        string ds = sr.ReadLine();
                        if (ds == null)
                            return res;
                        ds = ds.ToUpperInvariant();
                        if (!ds.Contains("T E R M I N A T I O N")) 
                            continue;
                        if (ds.Contains("E R R O R"))
                            return Job.ERROR_T;
                        if (ds.Contains("N O R M A L")) 
                            return Job.NORMAL_T;
                    }
                }
            }
            catch (System.Exception) {
            }
            return res;
        }

        public bool is_Running_()
        {
            // exited_ is checked first so a process already known to have exited is not queried;
            // process_ is null until a start succeeds.
            return !exited_ && process_ != null && !process_.HasExited;
        }

        public bool sw_(string s)
        {
            // Sends s by writing it to d3kill and then renaming that file to d3kil, replacing any
            // existing d3kil, so d3kil appears with its content already written. The write is
            // repeated 100 times (10 for 'sw2') 10 ms apart, which for 'sw1' takes at least 1 s,
            // and the outcome depends only on the last attempt.
            string  fname = Path.Combine(workdir_, "d3kill"); 
            string  serr = "";
            int     cnt = ("sw2" == s) ? 10 : 100;
            for (int n = 0; n < cnt; ++n) {
                try {
                    using (StreamWriter writer = new StreamWriter(fname)) {
                        writer.Write(s);
                    }
                    serr = "";
                }
                catch (System.Exception ex) {
                    serr = ex.ToString();
                }
                Thread.Sleep(10);
            }
            if (serr != "") {
                Log("ERROR: unable to create d3kil file, " + serr);
                return false;
            }

            string fname1 = Path.Combine(workdir_, "d3kil");
            cnt = ("sw2" == s) ? 10 : 100;
            // The rename is retried up to the same count and returns true on its first success.
            for (int n = 0; n < cnt; ++n) {
                try {
                    if (File.Exists(fname1))
                        File.Delete(fname1);
                    File.Move(fname, fname1);
                    return true;
                }
                catch (System.Exception ex) {
                    serr = ex.ToString();
                }
                Thread.Sleep(10);
            }
            Log("ERROR: unable to move d3kil file, " + serr);
            return false;
        }

        public void wait_For_Exit_(int delay)
        {
            // The stopping flag is set first so the exit handler neither records exited_ nor calls
            // pump for this process.
            terminated_ = true;
            try {
                if (process_.WaitForExit(delay)) {
                    Log("process.Exited");
                }
                else {
                    Log("process timeout...");
                }
            }
            catch (System.Exception ex) {
                Log("process.WaitForExit EXCEPTION: " + ex);
            }
        }
        
        public void abort_()
        {
            // There is nothing to kill once the exit event has fired.
            if (exited_)
                return;
            terminated_ = true;
            try { 
                process_.Kill();
                Log("process.Kill");
            }
            catch (System.Exception ex) {
                Log("process.Kill EXCEPTION: "+ex);
            }
        }

        private void Log(string s)
        {
            K_server.Instance.Log(s);
        }
    };
};
