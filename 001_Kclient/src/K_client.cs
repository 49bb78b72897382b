/*
 * Keeps per-user settings in an XML file, sorts XPTable cells by integer value, and drives a
 * client that sends one request transaction at a time to a server and runs a handler chosen by the
 * request's name when it completes. A separate download task can run alongside that transaction.
 * Jobs carry client-side flag bits that mark pending actions, and each send clears the bit it acts
 * on. The entry point allows one running copy per instance id and sets up logging before the main
 * form starts.
 */
using System;
using System.Runtime.Remoting;
using System.Windows.Forms;

using XPTable.Models;
using XPTable.Sorting;

using XPTable.Editors;
using System.IO;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml;
using System.Text;

using XPTable.Renderers; 
using XPTable.Events;
using System.Runtime.Remoting.Channels;
using log4net;
using log4net.Config;

namespace K_client
{
    public class MySettings
    {
        public string host = "";
        public string workdir = "";
        public string login = "";
        public string password = "";
        public string prepost = "";
        public string text_editor = "";
        public string net_path = "";
        public UInt16 port;
        public bool min_to_tray = false;
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object it fills, so
        /// this stays even though it does nothing.
        /// </summary>
        public MySettings()
        {
        }
        /// <summary>
        /// Looks first in the instance folder and then in the shared base folder, returning
        /// defaults when neither file exists or reading fails. For example, iid "2" tries
        /// &lt;dir&gt;/instance2/settings.xml and then &lt;dir&gt;/settings.xml.
        /// </summary>
        public static MySettings Load(string iid)
        {
            string dir = Application.UserAppDataPath;
            // save passes the path through the same helper, so reading and writing share one base
            // directory.
            dir = common.Util.Remove_Dir_Version(dir);
            string fname = dir;
            if (iid.Length > 0)
                {
                fname = Path.Combine(fname, "instance"+iid);
            }
            fname = Path.Combine(fname, "settings.xml");
            if (!File.Exists(fname))
            {
                fname = Path.Combine(dir, "settings.xml");
                if (!File.Exists(fname))
                {
                    return new MySettings();
                }
            }
            K_client.Instance.Log("reading settings from '" + fname + "'...");

            XmlSerializer ser = new XmlSerializer(typeof(MySettings));
            try
            {
                using (XmlTextReader tr = new XmlTextReader(fname))
                {
                    // With no resolver the reader does not fetch external DTDs or entities named
                    // in the file.
                    tr.XmlResolver = null;
                    return (MySettings)ser.Deserialize(tr);
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so a damaged file yields default settings
                // rather than an exception.
                K_client.Instance.Log("ERROR: unable to read '" + fname + "', msg=" + e.Message);
            }
            return new MySettings();
        }
        /// <summary>
        /// Always writes into the instance folder, creating it if needed, so the first save for a
        /// new instance id stops it reading the shared file. The new XML is written to a temporary
        /// file first; if serialization throws, settings.xml is left as it was.
        /// </summary>
        public void save(string iid)
        {
            XmlSerializer ser = new XmlSerializer(typeof(MySettings));
            string dir = Application.UserAppDataPath;
            dir = common.Util.Remove_Dir_Version(dir);
            if (iid.Length > 0)
                {
                dir = Path.Combine(dir, "instance" + iid);
            }

            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            string fname = Path.Combine(dir, "settings.xml");
            string tmp = Path.Combine(dir, "settings.tmp.xml");
            string bak = Path.Combine(dir, "settings.xml.bak");


            /// write settings to tmp settings.tmp.xml
            using (XmlTextWriter tw = new XmlTextWriter(tmp, Encoding.UTF8))
            {
                tw.Formatting = System.Xml.Formatting.Indented;
                ser.Serialize(tw, this);
            }

            /// on success, replace old settings with tmp
            if (File.Exists(fname))
            {
                // Moves the temporary file over settings.xml and keeps the previous settings.xml
                // as the .bak file, overwriting any older backup.
                File.Replace(tmp, fname, bak);
            }
            else
            {
                File.Move(tmp, fname);
            }
        }
    };
    /// <summary>
    /// Orders cells by their integer Data, with null cells placed before non-null ones.
    /// </summary>
    class MyColumnComparer : ComparerBase
    {
        public MyColumnComparer(TableModel tableModel, int column, SortOrder sortOrder)
            : base(tableModel, column, sortOrder)
        {
        }

        protected override int CompareCells(Cell cell1, Cell cell2)
        {
            if (cell1 == null && cell2 == null)
            {
                return 0;
            }
            else if (cell1 == null)
            {
                return -1;
            }
            else if (cell2 == null)
            {
                return 1;
            }

            // Data must hold a boxed int; any other type makes this cast throw.
            int i1 = (int)cell1.Data;
            int i2 = (int)cell2.Data;

            if (i1 == i2)
            {
                return 0;
            }
            else if (i1 < i2)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }
    }
    /// <summary>
    /// Has one request slot (cur_trans_) and one download slot (downloader_), so at most one
    /// request and one download are tracked at once.
    /// </summary>
    class MyWebClient
    {
        /// <summary>
        /// Set by execute_Request and cleared by on_Complete, on_Error or disconnect; non-null is
        /// what is_Busy reports.
        /// </summary>
        transaction.Transaction cur_trans_ = null;
        transaction.DownloadTask downloader_ = null;        

        public string uid_ = "";

        public bool register_new_user_ = false;
        public bool is_admin_ = false;
        public bool solver_off_ = false;
        public bool wrong_version_ = false;

        /// <summary>
        /// Pre-incremented in execute_Request, so the first request gets id 1 and each later one
        /// the next integer.
        /// </summary>
        int counter_ = 0;

        /// <summary>
        /// Maps request names to handler types; a fresh handler is created for every completion. A
        /// name missing from the map throws inside on_Complete's try and is only logged.
        /// </summary>
        Dictionary<string, Type> handler_ = new Dictionary<string, Type>();
        public MyWebClient()
        {
            handler_.Add(common.Request_Common.LOGIN, typeof(global::K_client.handler.Handler_Login));
            handler_.Add(common.Request_Common.REFRESH, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.KILL, typeof(global::K_client.handler.Handler_Kill));
            handler_.Add(common.Request_Common.REMOVE, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.PAUSE, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.ADD, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.UPLOAD, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.RENAME, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.MOVE_UP, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.MOVE_DOWN, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.MOVE_DROP, typeof(global::K_client.handler.Handler_Abstract));
            handler_.Add(common.Request_Common.RUN, typeof(global::K_client.handler.Handler_Run));
            handler_.Add(common.Request_Common.RESTART, typeof(global::K_client.handler.Handler_Run));
            handler_.Add(common.Request_Common.QUERY, typeof(global::K_client.handler.Handler_Query));
            handler_.Add(common.Request_Common.QUERY_MESSAG, typeof(global::K_client.handler.Handler_Query));
            handler_.Add(common.Request_Common.QUERY_K, typeof(global::K_client.handler.Handler_Query));
            handler_.Add(common.Request_Common.TEST_UPLOAD, typeof(global::K_client.handler.Handler_Abstract));
        }

        /// <summary>
        /// Callbacks that arrive when no transaction is tracked, for example after disconnect
        /// cleared it, are ignored. The slot is cleared before the handler runs, so a request the
        /// handler starts is not wiped out afterwards.
        /// </summary>
        public void on_Complete(transaction.Transaction t)
        {
            if (null == cur_trans_)
            {
                return;
            }
            cur_trans_ = null;
            Log("complete: " + t.get_Name());

            try
            {
                object handler = Activator.CreateInstance(handler_[t.get_Name()]);
                ((global::K_client.handler.Handler_Abstract)handler).handle(this, t);
            }
            catch (Exception e)
            {
                Log("EXCEPTION: " + e.Message);
            }
        }
        /// <summary>
        /// Drops the transaction and resets uid_, as login_To_Server and disconnect also do.
        /// </summary>
        public void on_Error(transaction.Transaction t)
        {
            if (null == cur_trans_)
            {
                return;
            }
            cur_trans_ = null;
            uid_ = "";
        }
        public void login_To_Server()
        {
            common.Request_Login req = new common.Request_Login();
            req.name_ = common.Request_Common.LOGIN;
            // The registration request is one-shot: it is sent as 1 or 0 and the flag is reset, so
            // only this login asks to register.
            req.register_new_ = register_new_user_ ? 1 : 0;
            req.version_ = common.Response.INTERFACE_VERSION;
            register_new_user_ = false;
            uid_ = "";
            execute_Request(req);

        }
        /// <summary>
        /// Every request carries the login and password currently in settings. This replaces
        /// cur_trans_ without checking is_Busy; test_Upload checks the slot itself before calling.
        /// </summary>
        void execute_Request(common.Request_Common req)
        {
            req.login_ = K_client.Instance.settings_.login;
            req.password_ = K_client.Instance.settings_.password;
            req.id_ = ++counter_;
            cur_trans_ = new transaction.Transaction(req);
            cur_trans_.execute();
        }
        public void refresh_Jobs(bool ByTimer)
        {
            common.Request_Common req = new common.Request_Common();
            req.name_ = common.Request_Common.REFRESH;
            req.by_timer_ = ByTimer ? 1 : 0;
            execute_Request(req);
        }
        /// <summary>
        /// Clears the given bit before sending, so the same action is not queued again. For
        /// example, flags 0b110 with flag 0b010 become 0b100.
        /// </summary>
        public void process_SJ(common.Job job, string rname, UInt32 flag)
        {
            common.Request_SJ req = new common.Request_SJ();
            req.name_ = rname;
            req.job_ = job;
            job.client_flags_ &= ~flag;
            if (common.Request_Common.RESTART == rname)
            {
                JobQueue.update_Job_Client_Stat(job);
            }
            execute_Request(req);
        }
        /// <summary>
        /// Sends every job that jq.get_Jobs_To picks for the flag in one request; unlike
        /// process_SJ, this method clears no flags itself.
        /// </summary>
        internal void process_MJ(JobQueue jq, string rname, uint flag)
        {
            common.Request_MJ req = new common.Request_MJ();
            req.name_ = rname;
            req.job_list_ = jq.get_Jobs_To(flag);
            execute_Request(req);
        }
        public void upload_Job(common.Job job)
        {
            K_client.Instance.update_Upload_Progress(0);
            JobQueue.update_Job_Client_Stat(job);
            // FLAG_UPLOAD is cleared once the upload is sent, as with the flags in process_SJ.
            job.client_flags_ &= ~common.Job.FLAG_UPLOAD;
            common.Request_Upload req = new common.Request_Upload();
            req.name_ = common.Request_Common.UPLOAD;
            req.job_ = job;
            req.k_utc_time_ = job.client_k_utc_time_;
            execute_Request(req);
        }

        /// <summary>
        /// True only while the tracked transaction is an upload request whose job equals this one.
        /// </summary>
        internal bool is_Uploading_Job(common.Job job)
        {
            if (null == cur_trans_)
            {
                return false;
            }
            common.Request_Upload ur = cur_trans_.req_ as common.Request_Upload;
            if (null == ur)
            {
                return false;
            }
            return ur.job_ == job;
        }

        /// <summary>
        /// A transaction or download whose stop() returns false stays referenced, so is_Busy and
        /// has_Download keep reporting it.
        /// </summary>
        public void disconnect()
        {
            uid_ = "";
            if (null != cur_trans_ && cur_trans_.stop())
            {
                cur_trans_ = null;
            }
            if (null != downloader_ && downloader_.stop())
            {
                downloader_ = null;
            }
        }
        public bool is_Busy()
        {
            return null != cur_trans_;
        }
        void Log(string s)
        {
            K_client.Instance.Log(s);
        }
        /// <summary>
        /// Works only when the tracked transaction is waiting to retry; the result tells the caller
        /// whether a retry was started.
        /// </summary>
        internal bool retry_Transaction()
        {
            if (null == cur_trans_ || !cur_trans_.wait_retry_)
            {
                return false;
            }
            cur_trans_.do_Retry();
            return true;
        }
        internal void cancel_Download_If(common.Job job)
        {
            // Clears all three pending download flags even when this job has no running download.
            job.client_flags_ &= ~(common.Job.FLAG_QUERY | common.Job.FLAG_QUERY_MESSAG | common.Job.FLAG_QUERY_K);
            // The running download is stopped only if it belongs to this job.
            if (null != downloader_ && downloader_.job_ == job && downloader_.stop())
            {
                downloader_ = null;
            }
        }
        internal bool has_Download()
        {
            return null != downloader_;
        }
        internal void query_Download_Job(common.Job job)
        {
            // Only one query is sent per call, in the order k-file, messages, results; the caller
            // must call again for the flags that remain.
            if ((job.client_flags_ & common.Job.FLAG_QUERY_K) != 0)
            {
                process_SJ(job, common.Request_Common.QUERY_K, common.Job.FLAG_QUERY_K);
                return;
            }
            if ((job.client_flags_ & common.Job.FLAG_QUERY_MESSAG) != 0)
            {
                process_SJ(job, common.Request_Common.QUERY_MESSAG, common.Job.FLAG_QUERY_MESSAG);
                return;
            }
            if ((job.client_flags_ & common.Job.FLAG_QUERY) != 0)
            {
                process_SJ(job, common.Request_Common.QUERY, common.Job.FLAG_QUERY);
                return;
            }
        }

        /// <summary>
        /// Clears the slot whichever task reports, without comparing it to d.
        /// </summary>
        internal void on_Download_Finish(global::K_client.transaction.DownloadTask d)
        {
            downloader_ = null;
        }

        internal bool is_Downloading_Job(common.Job job)
        {
            return null != downloader_ && downloader_.job_ == job;
        }

        /// <summary>
        /// Expects exactly one file and ignores any other count. If the job's recorded time and
        /// size both match the file, nothing is fetched. For example, recorded time 100 and size 50
        /// against a file with time 120 and size 50 starts a download.
        /// </summary>
        internal void download_K(common.Job job, List<common.JobFile> list)
        {
            if (list == null || list.Count != 1)
            {
                return;
            }
            common.JobFile jf = list[0];
            if (job.client_k_utc_time_ == jf.ftime_ && job.k_size_ == jf.fsize_)
            {
                return;
            }

            // The recorded values are zeroed before the download starts, so a later check cannot
            // match on them.
            job.k_size_ = 0;
            job.client_k_utc_time_ = 0;
            // knot has different timestamp, need to download it
            download_Results(job, common.Request_Common.QUERY_K, list);

        }

        /// <summary>
        /// Does nothing for a null or empty list; otherwise it resets the progress display and
        /// replaces downloader_ without checking whether another download is tracked.
        /// </summary>
        internal void download_Results(common.Job job, string rqname, List<common.JobFile> list)
        {
            if (list == null || list.Count <= 0)
            {
                return;
            }
            K_client.Instance.update_Download_Progress(0);
            transaction.DownloadTask d = new global::K_client.transaction.DownloadTask(job, rqname, list);
            downloader_ = d;
            d.execute();
        }

        /// <summary>
        /// Skipped while any transaction is tracked, so a test upload never replaces a running
        /// request.
        /// </summary>
        internal void test_Upload(string fname)
        {
            if (null != cur_trans_)
            {
                return;
            }
            K_client.Instance.update_Upload_Progress(0);
            common.Request_Debug req = new common.Request_Debug();
            req.name_ = common.Request_Common.TEST_UPLOAD;
            req.file_name_ = fname;
            execute_Request(req);
        }
        /// <summary>
        /// Builds the file list from a local folder and creates the destination folder. Unlike
        /// download_Results, it starts the task even when the list is empty, and it does nothing
        /// while another download is tracked.
        /// </summary>
        internal void test_Download(common.Job job, string src_dir, string src_sub_dir, string dst_dir)
        {
            if (null != downloader_)
            {
                return;
            }
            List<common.JobFile> list = new List<common.JobFile>();
            fill_Test_List(list, src_dir);
            if (!Directory.Exists(dst_dir))
            {
                Directory.CreateDirectory(dst_dir);
            }
            K_client.Instance.update_Download_Progress(0);
            transaction.DownloadTask d = new global::K_client.transaction.DownloadTask(job, common.Request_Common.TEST_DOWNLOAD, list);
            d.sub_dir_ = src_sub_dir;
            d.dst_dir_ = dst_dir;
            downloader_ = d;
            d.execute();
        }

        /// <summary>
        /// Lists only the top level of dir and does not recurse; a missing folder leaves the list
        /// unchanged.
        /// </summary>
        private void fill_Test_List(List<common.JobFile> list, string dir)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string f in Directory.GetFiles(dir, "*.*"))
            {
                common.JobFile jf = new common.JobFile();
                jf.fname_ = f;
                jf.ftime_ = common.Util.Get_File_Time_UTC(f);
                jf.fsize_ = common.Util.Get_File_Size(f);
                list.Add(jf);
            }
        }
    }
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The instance id lets several copies run side by side, each guarded by guid_ plus its
            // id. A second launch with the same id calls show_Prev_Instance and exits.
            string iid = K_client.get_Instance_Id();
            if (SingleApplicationDetector.IsRunning(K_client.guid_ + iid))
            {
                K_client.show_Prev_Instance();
                return;
            }

            string prog_data_path = Application.LocalUserAppDataPath;
            if (iid.Length > 0)
            {
                // Logs for a non-empty id go to a subfolder named by the bare id, while settings
                // use an "instance" prefix under a different base path.
                prog_data_path = Path.Combine(prog_data_path, iid);
            }
            // Set before Configure so that a log4net configuration referring to the LogDir
            // property sees this folder.
            log4net.GlobalContext.Properties["LogDir"] = prog_data_path;
            log4net.Config.XmlConfigurator.Configure();

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Run blocks until the main form closes; only after that is the single-instance
            // detector closed.
            Application.Run(new K_client());
            SingleApplicationDetector.Close();
        }
    }
}
