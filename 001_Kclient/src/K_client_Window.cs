/*
 * Runs the client window. The constructor builds the job grid, menus, progress bars and log box,
 * loads the settings for this instance, and starts a 250 ms timer that calls send_Next. Menu
 * actions do not talk to the server. They only set client flag bits on jobs, or set fields such as
 * test_upload_ and refresh_now_. On a later tick, send_Next turns the first pending item, in the
 * order of flag_, into one request through client_. Request, error and download callbacks are
 * queued to the window's thread through on_UI before they touch client_, jobs_ or the grid, and
 * each of them ends with update_Grid.
 */
namespace K_client
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    using log4net;

    using XPTable.Editors;
    using XPTable.Models;
    using XPTable.Renderers;

    using common;

    /// <summary>
    /// The client window: its settings, the job grid, the job actions and the log. Its timer logs
    /// in, and sends one request at a time for what the client flags of the jobs ask for.
    /// </summary>
    public class K_client : Form {
        public const string guid_ = "K_client-3b9e7c14-58d2-4f6a-a0e1-7d4c2b9f8e63";

        /// <summary>
        /// Set to the window by its constructor, so a second window built later would replace it.
        /// </summary>
        public static K_client  Instance { get; private set; }

        public MySettings       settings_;
        internal MyWebClient    client_ = new MyWebClient();
        internal JobQueue       jobs_ = new JobQueue();
        internal Table          table_ = new Table();

        static readonly ILog    log_ = LogManager.GetLogger(typeof(K_client));

        // the requests that the client flags ask for, in the order they are sent
        static readonly uint[]  flag_ = { Job.FLAG_ADD, Job.FLAG_UPLOAD, Job.FLAG_RUN, Job.FLAG_RESTART,
            Job.FLAG_PAUSE, Job.FLAG_KILL, Job.FLAG_REMOVE, Job.FLAG_RENAME, Job.FLAG_MOVE_UP,
            Job.FLAG_MOVE_DOWN, Job.FLAG_MOVE_DROP };
        /// <summary>
        /// Parallel to flag_: request_[i] is the request sent for flag_[i], so both arrays must
        /// keep the same length and order. The Job menu also takes its item labels from this array.
        /// </summary>
        static readonly string[] request_ = { Request_Common.ADD, Request_Common.UPLOAD, Request_Common.RUN,
            Request_Common.RESTART, Request_Common.PAUSE, Request_Common.KILL, Request_Common.REMOVE,
            Request_Common.RENAME, Request_Common.MOVE_UP, Request_Common.MOVE_DOWN, Request_Common.MOVE_DROP };
        /// <summary>
        /// Jobs with any of these flags go to process_MJ together with the whole queue, instead of
        /// one job at a time through process_SJ.
        /// </summary>
        const uint  MULTI_JOB = Job.FLAG_PAUSE | Job.FLAG_KILL | Job.FLAG_REMOVE;
        /// <summary>
        /// send_Next passes this combined mask to get_Job_To when it looks for a job whose files
        /// should be downloaded.
        /// </summary>
        const uint  DOWNLOAD = Job.FLAG_QUERY | Job.FLAG_QUERY_MESSAG | Job.FLAG_QUERY_K;

        /// <summary>
        /// The first command line argument, or empty. It picks the settings file and is appended to
        /// the window and tray titles.
        /// </summary>
        readonly string iid_;
        TextBox     log_box_ = new TextBox();
        ProgressBar upload_ = new ProgressBar();
        ProgressBar download_ = new ProgressBar();
        NotifyIcon  tray_ = new NotifyIcon();
        Timer       timer_ = new Timer();
        /// <summary>
        /// Set when the user declines to register the login. send_Next sends nothing until
        /// apply_Settings clears it.
        /// </summary>
        internal bool   no_login_;
        /// <summary>
        /// Set by File &gt; Refresh. send_Next then refreshes on its next idle tick and clears the
        /// flag.
        /// </summary>
        internal bool   refresh_now_;
        /// <summary>
        /// The file picked in Test upload. send_Next uses it once and then sets it back to null.
        /// </summary>
        internal string test_upload_;
        /// <summary>
        /// Time of the next periodic refresh, kept 5 seconds after each refresh.
        /// </summary>
        DateTime    refresh_at_;
        /// <summary>
        /// send_Next neither retries nor sends anything new before this time. An error sets it 2
        /// seconds ahead, and apply_Settings resets it to MinValue.
        /// </summary>
        DateTime    retry_at_;
        /// <summary>
        /// -1 matches no column, so the first header click on any column sorts ascending.
        /// </summary>
        int         sort_column_ = -1;
        SortOrder   sort_order_;

        /// <summary>
        /// Settings are loaded after the handlers are attached but before the timer starts, so the
        /// first send_Next and any Resize can read settings_.
        /// </summary>
        public K_client()
        {
            Instance = this;
            iid_ = get_Instance_Id();
            // For example, "K_client.exe 2" gives the title "K-client 2", and no argument gives
            // "K-client".
            Text = "K-client" + (iid_.Length > 0 ? " " + iid_ : "");
            ClientSize = new Size(760, 520);

            table_.ColumnModel = new ColumnModel(new Column[] {
                new TextColumn("order", 50) { Comparer = typeof(MyColumnComparer) },
                new TextColumn("name", 160),
                new TextColumn("description", 200) { Editor = new TextCellEditor() },
                new TextColumn("state", 150) { Comparer = typeof(MyColumnComparer) },
                new TextColumn("time to complete", 100) { Comparer = typeof(MyColumnComparer) },
                new TextColumn("transfer", 80) { Renderer = new ProgressBarCellRenderer() } });
            table_.TableModel = new TableModel();
            table_.Dock = DockStyle.Fill;
            table_.HeaderClick += (s, e) => sort_By(e.Index);
            // Only the description column has an editor, so the edited text is the new
            // description. The name is passed through unchanged and the job gets FLAG_RENAME.
            table_.CellEdited += (s, e) => { Job j = (Job)e.Row.Tag; rename_Job(j, j.name_, e.Cell.Text); };

            Panel   status = new Panel();
            status.Dock = DockStyle.Bottom;
            status.Height = 28;
            add_Progress(status, "upload", upload_, 8);
            add_Progress(status, "download", download_, 300);
            log_box_.Multiline = true;
            log_box_.ReadOnly = true;
            log_box_.ScrollBars = ScrollBars.Vertical;
            log_box_.Dock = DockStyle.Bottom;
            log_box_.Height = 140;

            MenuStrip   menu = new MenuStrip();
            ToolStripMenuItem   file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Add k-files...", null, (s, e) => ask_Files());
            file.DropDownItems.Add("Test upload...", null, (s, e) => ask_Test_Upload());
            file.DropDownItems.Add("Refresh", null, (s, e) => refresh_now_ = true);
            file.DropDownItems.Add("Settings...", null, (s, e) => ask_Settings());
            file.DropDownItems.Add("Exit", null, (s, e) => Close());
            ToolStripMenuItem   job = new ToolStripMenuItem("Job");
            // Starts at index 2, so add and upload get no menu item. Rename and move-to open a
            // dialog, and every other flag is set on all selected rows.
            for (int i = 2; i < flag_.Length; i++) {
                // Copied into a variable declared inside the loop, so each lambda captures its own
                // flag and not the last value of i.
                uint    f = flag_[i];
                if (f == Job.FLAG_RENAME)
                    job.DropDownItems.Add("rename...", null, (s, e) => ask_Rename());
                else if (f == Job.FLAG_MOVE_DROP)
                    job.DropDownItems.Add("move to...", null, (s, e) => ask_Move());
                else
                    job.DropDownItems.Add(request_[i].Replace('_', ' '), null, (s, e) => set_Flag(selected_Jobs(), f));
            }
            job.DropDownItems.Add(new ToolStripSeparator());
            job.DropDownItems.Add("download results", null, (s, e) => set_Flag(selected_Jobs(), Job.FLAG_QUERY));
            job.DropDownItems.Add("download messages", null, (s, e) => set_Flag(selected_Jobs(), Job.FLAG_QUERY_MESSAG));
            job.DropDownItems.Add("download k-file", null, (s, e) => set_Flag(selected_Jobs(), Job.FLAG_QUERY_K));
            job.DropDownItems.Add("cancel download", null, (s, e) => selected_Jobs().ForEach(client_.cancel_Download_If));
            job.DropDownItems.Add("test download", null, (s, e) => selected_Jobs().ForEach(test_Download));
            job.DropDownItems.Add(new ToolStripSeparator());
            ToolStripItem   results = job.DropDownItems.Add("open results", null, (s, e) => open_Results(selected_Jobs()[0]));
            ToolStripItem   messag = job.DropDownItems.Add("open messages", null, (s, e) => open_Messag(selected_Jobs()[0]));
            ToolStripItem   k_file = job.DropDownItems.Add("open k-file", null, (s, e) => open_File(settings_.text_editor, selected_Jobs()[0].k_file_));
            // Runs each time the Job menu opens. The open items work only with exactly one
            // selected row whose results, messages or k-file exist.
            job.DropDownOpening += (s, e) => {
                List<Job>   sel = selected_Jobs();
                results.Enabled = sel.Count == 1 && sel[0].has_d3plot_;
                messag.Enabled = sel.Count == 1 && sel[0].has_messag_;
                k_file.Enabled = sel.Count == 1 && File.Exists(sel[0].k_file_);
            };
            menu.Items.Add(file);
            menu.Items.Add(job);

            Controls.Add(table_);
            Controls.Add(status);
            Controls.Add(log_box_);
            Controls.Add(menu);
            MainMenuStrip = menu;

            tray_.Icon = SystemIcons.Application;
            tray_.Text = Text;
            tray_.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; tray_.Visible = false; };
            // When min_to_tray is on, minimizing hides the window and shows the tray icon. A
            // double click on the icon reverses this.
            Resize += (s, e) => {
                if (WindowState == FormWindowState.Minimized && settings_.min_to_tray) {
                    Hide();
                    tray_.Visible = true;
                }
            };
            // The timer stops first, so no send_Next runs after client_ disconnects.
            FormClosing += (s, e) => { timer_.Stop(); client_.disconnect(); tray_.Visible = false; };

            settings_ = MySettings.Load(iid_);

            // 250 ms, so at most four sends or retries can start each second.
            timer_.Interval = 250;
            timer_.Tick += (s, e) => send_Next();
            timer_.Start();
        }

        /// <summary>
        /// Puts a 70 px label at x and a 200 px bar 72 px to its right. The upload bar spans
        /// 80..280 and the download bar 372..572.
        /// </summary>
        void    add_Progress(Panel panel, string name, ProgressBar bar, int x)
        {
            Label   l = new Label();
            l.Text = name;
            l.SetBounds(x, 6, 70, 20);
            bar.SetBounds(x + 72, 4, 200, 20);
            panel.Controls.Add(l);
            panel.Controls.Add(bar);
        }

        // "K_client.exe 2": the first argument names the instance, which keeps its own settings and log
        public static string get_Instance_Id()
        {
            string[]    args = Environment.GetCommandLineArgs();
            return args.Length > 1 ? args[1] : "";
        }

        public static void show_Prev_Instance()
        {
            SharedLib.WinApi.Show_Prev_Instance();
        }

        // called from any thread
        public void    Log(string s)
        {
            // log4net always gets the message. The box gets it directly on the window's thread,
            // through BeginInvoke from other threads once the handle exists, and not at all before
            // that.
            log_.Info(s);
            string  line = DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine;
            if (!InvokeRequired)
                log_box_.AppendText(line);
            else if (IsHandleCreated)
                BeginInvoke(new Action<string>(log_box_.AppendText), line);
        }

        /// <summary>
        /// Queues m to run later on the window's thread. Before the handle is created, m is dropped
        /// without notice.
        /// </summary>
        void    on_UI(MethodInvoker m)
        {
            if (IsHandleCreated)
                BeginInvoke(m);
        }

        public void    update_Upload_Progress(int percent)
        {
            // Clamped because ProgressBar.Value throws outside its 0..100 range. For example, 130
            // shows as 100 and -5 as 0.
            on_UI(() => { upload_.Value = Math.Min(Math.Max(percent, 0), 100); update_Grid(); });
        }

        public void    update_Download_Progress(int percent)
        {
            on_UI(() => { download_.Value = Math.Min(Math.Max(percent, 0), 100); update_Grid(); });
        }

        /// <summary>The answer goes to its handler; an OK answer's job list to the job queue.</summary>
        public void    on_Request_Complete(transaction.Transaction t, string msg, int code)
        {
            on_UI(() => {
                // The transaction is finished before client_ hears of it, and the job list is
                // synced only after that.
                t.on_Finish();
                client_.on_Complete(t);
                // The job list is taken only from an OK answer and only while a user id is known.
                // Otherwise jobs_ is left as it is.
                if (t.res_ != null && t.res_.res_ == Response.OK && t.res_.job_ != null && client_.uid_.Length > 0)
                    jobs_.sync_Jobs(t.res_.job_, settings_.workdir, client_.uid_);
                update_Grid();
            });
        }

        /// <summary>A request that may be tried again waits for the timer; else the client logs in again.</summary>
        public void    on_Request_Error(transaction.Transaction t, string msg, int code)
        {
            on_UI(() => {
                Log(msg);
                t.on_Finish();
                // Both paths wait: send_Next neither retries a waiting transaction nor logs in
                // again until these 2 seconds have passed.
                retry_at_ = DateTime.Now.AddSeconds(2);
                if (t.can_Retry(code))
                    t.wait_retry_ = true;
                else
                    client_.on_Error(t);
            });
        }

        public void    on_Download_Finish(transaction.DownloadTask d, string msg, JobFile jf)
        {
            on_UI(() => {
                d.on_Finish();
                client_.on_Download_Finish(d);
                Log(d.cmd_ + " '" + d.job_.name_ + "': " + msg);
                if (msg == Response.OK) {
                    // A finished k-file download also updates the k-file. Any OK download then
                    // updates the results. A failed one is only logged.
                    if (d.cmd_ == Request_Common.QUERY_K)
                        d.update_K();
                    d.update_Results();
                }
                update_Grid();
            });
        }

        public void    show_Register_Dialog()
        {
            // The WinForms timer keeps ticking during the modal message box, so it is stopped here
            // to keep send_Next from running underneath the dialog.
            timer_.Stop();
            if (MessageBox.Show(this, "The server " + settings_.host + " does not know the login '" + settings_.login +
                    "'. Register it?", Text, MessageBoxButtons.YesNo) == DialogResult.Yes) {
                // Yes logs in again at once with registration requested. No sets no_login_, which
                // blocks sending until new settings are applied.
                client_.register_new_user_ = true;
                client_.login_To_Server();
            }
            else
                no_login_ = true;
            timer_.Start();
        }

        public void    show_Wrong_Version_Dialog(string msg)
        {
            // wrong_version_ stops send_Next until apply_Settings clears it.
            client_.wrong_version_ = true;
            MessageBox.Show(this, msg, Text);
        }

        /// <summary>Logs in, or sends the next request that a client flag asks for, or refreshes.</summary>
        internal void  send_Next()
        {
            // While a transaction is out, nothing new is sent. Once retry_at_ has passed,
            // retry_Transaction is called on each tick.
            if (client_.is_Busy()) {
                if (DateTime.Now >= retry_at_)
                    client_.retry_Transaction();
                return;
            }
            if (client_.wrong_version_ || no_login_ || DateTime.Now < retry_at_)
                return;
            // An empty user id means not logged in, so logging in comes before any flag is served.
            if (client_.uid_.Length == 0) {
                client_.login_To_Server();
                return;
            }
            // Flags are served in flag_ order and only one request is sent per tick. For example,
            // if one job is flagged RUN and another KILL, the RUN request goes first because it
            // sits at index 2 and KILL at index 5.
            for (int i = 0; i < flag_.Length; i++) {
                Job job = jobs_.get_Job_To(flag_[i]);
                if (job == null)
                    continue;
                if (flag_[i] == Job.FLAG_UPLOAD)
                    client_.upload_Job(job);
                else if ((flag_[i] & MULTI_JOB) != 0)
                    client_.process_MJ(jobs_, request_[i], flag_[i]);
                else
                    client_.process_SJ(job, request_[i], flag_[i]);
                return;
            }
            // Reached only when no flag is pending. A test upload comes first, then a download
            // when none is active, then a refresh.
            Job     down;
            if (test_upload_ != null) {
                client_.test_Upload(test_upload_);
                test_upload_ = null;
            }
            else if (!client_.has_Download() && (down = jobs_.get_Job_To(DOWNLOAD)) != null)
                client_.query_Download_Job(down);
            else if (refresh_now_ || DateTime.Now >= refresh_at_) {
                // The argument is true for the 5-second periodic refresh and false for a manual
                // one. Either kind pushes the next periodic refresh 5 seconds ahead.
                client_.refresh_Jobs(!refresh_now_);
                refresh_now_ = false;
                refresh_at_ = DateTime.Now.AddSeconds(5);
            }
        }

        /// <summary>Saves the settings; the client logs in again with them.</summary>
        internal void  apply_Settings(MySettings s)
        {
            settings_ = s;
            s.save(iid_);
            // Clearing wrong_version_, no_login_ and retry_at_ lets the next tick send again
            // without delay. jobs_ is emptied and fills again from the next OK job list.
            client_.disconnect();
            client_.wrong_version_ = false;
            no_login_ = false;
            retry_at_ = DateTime.MinValue;
            jobs_.clear();
            update_Grid();
            Log("settings saved");
        }

        /// <summary>Each file becomes a job to add and run, before the selected job or at the end.</summary>
        internal void  add_Files(string[] files)
        {
            // A job needs the user id, so nothing is added before login.
            if (client_.uid_.Length == 0) {
                Log("not logged in");
                return;
            }
            List<Job>   sel = selected_Jobs();
            foreach (string f in files) {
                Job job = jobs_.alloc_Job(Path.GetFileName(f), "", settings_.workdir, settings_.login, client_.uid_);
                // The chosen file is copied over anything already at the job's k_file_ path.
                File.Copy(f, job.k_file_, true);
                // Every file goes in before the first selected row, in the order the files were
                // given.
                if (sel.Count > 0)
                    jobs_.insert_Job(job, sel[0]);
                else
                    jobs_.add_Job(job);
                // The run flag is added to whatever flags alloc_Job set, so send_Next later sends
                // both the add and the run.
                job.client_flags_ |= Job.FLAG_RUN;
                Log("job added: " + job.name_);
            }
            update_Grid();
        }

        /// <summary>
        /// Only ORs the bit into client_flags_. The request goes out on a later send_Next. A kill
        /// first cancels that job's download.
        /// </summary>
        internal void  set_Flag(List<Job> jobs, uint flag)
        {
            foreach (Job job in jobs) {
                if (flag == Job.FLAG_KILL)
                    client_.cancel_Download_If(job);
                job.client_flags_ |= flag;
            }
        }

        internal void  rename_Job(Job job, string name, string description)
        {
            // The new values are stored locally at once, so the grid shows them before the rename
            // request is sent.
            job.name_ = name;
            job.description_ = description;
            set_Flag(new List<Job> { job }, Job.FLAG_RENAME);
        }

        internal void  move_Job(Job job, int order)
        {
            // client_order_ holds the target position that the move-drop request uses.
            job.client_order_ = order;
            set_Flag(new List<Job> { job }, Job.FLAG_MOVE_DROP);
        }

        // the job's folder on the share, read through net_path, into the test folder of workdir
        internal void  test_Download(Job job)
        {
            client_.test_Download(job, Path.Combine(settings_.net_path, job.sub_dir_), job.sub_dir_,
                Path.Combine(settings_.workdir, "test_download"));
        }

        internal void  open_Results(Job job)
        {
            // Starts the prepost program with the d3plot file in the job's local folder.
            open_File(settings_.prepost, Path.Combine(job.local_dir_, "d3plot"));
        }

        internal void  open_Messag(Job job)
        {
            string  messag = Path.Combine(job.local_dir_, "messag");
            // Falls back to mes0000 when there is no messag file.
            open_File(settings_.text_editor, File.Exists(messag) ? messag : Path.Combine(job.local_dir_, "mes0000"));
        }

        internal void  open_File(string program, string file)
        {
            try {
                // The file is quoted, so a path with spaces stays one argument. A failed start is
                // logged, not thrown.
                Process.Start(program, "\"" + file + "\"");
            }
            catch (Exception e) {
                Log("ERROR: unable to start '" + program + "', " + e.Message);
            }
        }

        internal void  sort_By(int column)
        {
            // A repeated click on the same ascending column turns it descending. Any other click
            // sorts ascending. For example, three clicks on column 3 give ascending, descending,
            // ascending.
            sort_order_ = column == sort_column_ && sort_order_ == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            sort_column_ = column;
            table_.Sort(column, sort_order_);
        }

        List<Job>   selected_Jobs()
        {
            List<Job>   jobs = new List<Job>();
            // Each row's Tag holds the Job that update_Grid gave it.
            foreach (Row r in table_.SelectedRows)
                jobs.Add((Job)r.Tag);
            return jobs;
        }

        /// <summary>One row for each job of the queue, its cells set from the job.</summary>
        internal void  update_Grid()
        {
            RowCollection   rows = table_.TableModel.Rows;
            // Runs backwards, so RemoveAt does not shift rows that are still to be checked.
            for (int i = rows.Count - 1; i >= 0; i--)
                if (!jobs_.item_.Contains((Job)rows[i].Tag))
                    rows.RemoveAt(i);
            foreach (Job job in jobs_.item_) {
                Row row = null;
                // Finds the row by comparing Tag references, so each job keeps its row across
                // updates.
                foreach (Row r in rows)
                    if (r.Tag == job)
                        row = r;
                if (row == null) {
                    row = new Row();
                    row.Tag = job;
                    // Six empty cells, one per column of the column model.
                    for (int c = 0; c < 6; c++)
                        row.Cells.Add(new Cell("", 0));
                    rows.Add(row);
                }
                // -1 for a job that is neither uploading nor downloading. Otherwise the matching
                // bar's current percent.
                int     percent = client_.is_Uploading_Job(job) ? upload_.Value : client_.is_Downloading_Job(job) ? download_.Value : -1;
                // Besides the text, Data holds the number behind it: order, solver state, seconds
                // or percent.
                set_Cell(row.Cells[0], JobQueue.get_Order_Text(job), job.server_order_);
                set_Cell(row.Cells[1], job.name_, 0);
                set_Cell(row.Cells[2], job.description_, 0);
                set_Cell(row.Cells[3], state_Text(job), (int)job.server_solver_state_);
                // A negative time shows as blank. For example, 3725 seconds shows as "01:02:05".
                set_Cell(row.Cells[4], job.server_time_to_complete_ < 0 ? "" : TimeSpan.FromSeconds(job.server_time_to_complete_).ToString(), job.server_time_to_complete_);
                set_Cell(row.Cells[5], "", percent);
            }
            if (table_.IsHandleCreated)
                table_.Invalidate();
        }

        static void set_Cell(Cell cell, string text, int data)
        {
            // Text is assigned only when it differs. Data is always overwritten.
            if (cell.Text != text)
                cell.Text = text;
            cell.Data = data;
        }

        /// <summary>
        /// Checked in priority order: pending add, upload wanted by the server, then pause, and
        /// only then the solver state. Any other solver state shows as "waiting".
        /// </summary>
        internal static string  state_Text(Job job)
        {
            if ((job.client_flags_ & Job.FLAG_ADD) != 0)
                return "to send";
            if ((job.server_flags_ & Job.FLAG_UPLOAD) != 0)
                return "to upload";
            if ((job.server_flags_ & Job.FLAG_PAUSE) != 0)
                return "paused";
            switch (job.server_solver_state_) {
            case Job.RUN: return "running";
            case Job.NORMAL_T: return "normal termination";
            case Job.ERROR_T: return "error termination";
            case Job.ERROR: return "error: " + job.server_last_error_;
            }
            return "waiting";
        }

        void    ask_Files()
        {
            using (OpenFileDialog d = new OpenFileDialog()) {
                d.Multiselect = true;
                d.Filter = "k-files (*.k;*.key;*.dyn)|*.k;*.key;*.dyn|all files|*.*";
                if (d.ShowDialog(this) == DialogResult.OK)
                    add_Files(d.FileNames);
            }
        }

        void    ask_Test_Upload()
        {
            using (OpenFileDialog d = new OpenFileDialog()) {
                // Only one test file is held. Picking another before it is sent replaces the
                // first.
                if (d.ShowDialog(this) == DialogResult.OK)
                    test_upload_ = d.FileName;
            }
        }

        void    ask_Settings()
        {
            MySettings  s = settings_;
            Input_Dialog    d = new Input_Dialog("Settings");
            TextBox host = d.add("host", s.host), port = d.add("port", s.port.ToString()),
                workdir = d.add("workdir", s.workdir), login = d.add("login", s.login),
                password = d.add("password", s.password), prepost = d.add("prepost", s.prepost),
                editor = d.add("text editor", s.text_editor), net_path = d.add("net path", s.net_path);
            password.UseSystemPasswordChar = true;
            CheckBox    tray = d.add_Check("minimize to tray", s.min_to_tray);
            ushort  p;
            // Cancel, or a port that is not a number from 0 to 65535, drops every change.
            if (!d.run(this) || !ushort.TryParse(port.Text, out p))
                return;
            // A new MySettings object replaces the old one. Any of its members not set here keep
            // their defaults.
            apply_Settings(new MySettings { host = host.Text, port = p, workdir = workdir.Text, login = login.Text,
                password = password.Text, prepost = prepost.Text, text_editor = editor.Text, net_path = net_path.Text,
                min_to_tray = tray.Checked });
        }

        void    ask_Rename()
        {
            List<Job>   sel = selected_Jobs();
            // Rename and move work on exactly one selected row and do nothing otherwise.
            if (sel.Count != 1)
                return;
            Input_Dialog    d = new Input_Dialog("Rename");
            TextBox name = d.add("name", sel[0].name_), desc = d.add("description", sel[0].description_);
            if (d.run(this))
                rename_Job(sel[0], name.Text, desc.Text);
        }

        void    ask_Move()
        {
            List<Job>   sel = selected_Jobs();
            int     order;
            if (sel.Count != 1)
                return;
            Input_Dialog    d = new Input_Dialog("Move to");
            TextBox pos = d.add("position", sel[0].server_order_.ToString());
            // The box starts at the job's current server order. Text that is not an integer is
            // ignored.
            if (d.run(this) && int.TryParse(pos.Text, out order))
                move_Job(sel[0], order);
        }
    };

    /// <summary>A dialog of named fields with OK and Cancel.</summary>
    class Input_Dialog : Form {
        /// <summary>
        /// Top of the next row. Each add or add_Check moves it down by 28 px.
        /// </summary>
        int     y_ = 8;

        public Input_Dialog(string title)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
        }

        public TextBox add(string name, string value)
        {
            Label   l = new Label();
            l.Text = name;
            l.SetBounds(8, y_ + 3, 110, 22);
            TextBox box = new TextBox();
            box.Text = value;
            box.SetBounds(120, y_, 320, 22);
            Controls.Add(l);
            Controls.Add(box);
            y_ += 28;
            return box;
        }

        public CheckBox add_Check(string name, bool value)
        {
            CheckBox    c = new CheckBox();
            c.Text = name;
            c.Checked = value;
            c.SetBounds(120, y_, 320, 22);
            Controls.Add(c);
            y_ += 28;
            return c;
        }

        /// <summary>
        /// The buttons go under the last row, so all fields must be added first. The using block
        /// disposes the form once it closes, so each dialog can be shown only once.
        /// </summary>
        public bool run(IWin32Window owner)
        {
            Button  ok = new Button(), cancel = new Button();
            ok.Text = "OK";
            ok.DialogResult = DialogResult.OK;
            ok.SetBounds(270, y_ + 4, 80, 26);
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(360, y_ + 4, 80, 26);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            ClientSize = new Size(450, y_ + 40);
            using (this)
                return ShowDialog(owner) == DialogResult.OK;
        }
    };
};
