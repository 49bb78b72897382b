/*
 * Runs the server window. Its text fields hold the settings: Save writes them, and Start saves
 * them and then starts server_ with them. A one-second timer, and pump() from any thread, run
 * run_Jobs on the window's thread. Under a lock on the job list, run_Jobs deletes killed jobs with
 * their folders, drops removed ones, follows the single solver process, and starts the next
 * runnable job once the solver is free. Job progress is kept in flag bits and server fields on
 * each Job, and the queue is saved only when run_Jobs changed something.
 */
namespace K_server
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;

    using log4net;

    using common;

    /// <summary>
    /// The server window: its settings, Start and Stop of the web server, the log, the queue
    /// length, the solver switch, and the job runner behind pump().
    /// </summary>
    public class K_server : Form {
        public const string guid_ = "K_server-5f0c2d8e-7a41-4b6e-9c3d-2e8f1a6b4c90";

        public static K_server  Instance { get; private set; }

        public ulong            token_ = Util.Get_Token();

        internal MySettings     settings_;
        internal MyWebServer    server_ = new MyWebServer();

        static readonly ILog    log_ = LogManager.GetLogger(typeof(K_server));

        TextBox     ip_ = new TextBox();
        TextBox     port_ = new TextBox();
        TextBox     workdir_ = new TextBox();
        TextBox     lsdyna_ = new TextBox();
        TextBox     lsoptions_ = new TextBox();
        TextBox     password_ = new TextBox();
        CheckBox    min_to_tray_ = new CheckBox();
        /// <summary>
        /// Toggling it sets the solver's enabled_ and pumps at once, so a job can start without
        /// waiting for the next tick.
        /// </summary>
        internal CheckBox   solver_on_ = new CheckBox();
        internal Label      queue_ = new Label();
        TextBox     log_box_ = new TextBox();
        NotifyIcon  tray_ = new NotifyIcon();
        Timer       timer_ = new Timer();
        /// <summary>
        /// Becomes true once sw_("sw1") succeeds for the running job. start_Job resets it, so each
        /// run gets at most one successful pause send.
        /// </summary>
        bool        pause_sent_;

        public K_server()
        {
            Instance = this;
            Text = "K-server";
            ClientSize = new Size(560, 460);

            int y = 8;
            add_Field("ip", ip_, ref y);
            add_Field("port", port_, ref y);
            add_Field("workdir", workdir_, ref y);
            add_Field("ls-dyna", lsdyna_, ref y);
            add_Field("ls-options", lsoptions_, ref y);
            add_Field("admin password", password_, ref y);
            password_.UseSystemPasswordChar = true;
            min_to_tray_.Text = "minimize to tray";
            min_to_tray_.SetBounds(120, y, 200, 22);
            solver_on_.Text = "solver on";
            solver_on_.Checked = true;
            solver_on_.SetBounds(330, y, 100, 22);
            // pump is called right after enabled_ changes, so the next run_Jobs sees the new
            // value.
            solver_on_.CheckedChanged += (s, e) => { server_.solver_.enabled_ = solver_on_.Checked; pump(); };
            Controls.Add(min_to_tray_);
            Controls.Add(solver_on_);
            y += 30;
            add_Button("Save", 120, y, (s, e) => save_Settings());
            add_Button("Start", 210, y, (s, e) => start_Server());
            add_Button("Stop", 300, y, (s, e) => stop_Server());
            queue_.SetBounds(390, y + 4, 160, 22);
            Controls.Add(queue_);
            y += 32;
            log_box_.Multiline = true;
            log_box_.ReadOnly = true;
            log_box_.ScrollBars = ScrollBars.Vertical;
            // The log box takes the space left below the buttons. Its anchors let it grow with the
            // window.
            log_box_.SetBounds(8, y, 544, 452 - y);
            log_box_.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(log_box_);

            tray_.Icon = SystemIcons.Application;
            tray_.Text = Text;
            tray_.DoubleClick += (s, e) => { Show(); WindowState = FormWindowState.Normal; tray_.Visible = false; };
            Resize += (s, e) => {
                if (WindowState == FormWindowState.Minimized && settings_.min_to_tray) {
                    Hide();
                    tray_.Visible = true;
                }
            };
            // The timer stops before the server, so run_Jobs cannot run against a stopping server.
            FormClosing += (s, e) => { timer_.Stop(); server_.stop(); tray_.Visible = false; };

            // The loaded settings fill the fields. Save and Start later read the fields back.
            settings_ = MySettings.Load();
            ip_.Text = settings_.ip;
            port_.Text = settings_.port.ToString();
            workdir_.Text = settings_.workdir;
            lsdyna_.Text = settings_.lsdyna;
            lsoptions_.Text = settings_.lsoptions;
            password_.Text = settings_.password;
            min_to_tray_.Checked = settings_.min_to_tray;

            // One second between runs of run_Jobs. pump() runs it sooner.
            timer_.Interval = 1000;
            timer_.Tick += (s, e) => run_Jobs();
            timer_.Start();
        }

        void    add_Field(string name, TextBox box, ref int y)
        {
            Label   l = new Label();
            l.Text = name;
            l.SetBounds(8, y + 3, 110, 22);
            box.SetBounds(120, y, 432, 22);
            Controls.Add(l);
            Controls.Add(box);
            y += 28;
        }

        void    add_Button(string name, int x, int y, EventHandler on_click)
        {
            Button  b = new Button();
            b.Text = name;
            b.SetBounds(x, y, 80, 26);
            b.Click += on_click;
            Controls.Add(b);
        }

        internal void  save_Settings()
        {
            ushort  port;
            // If the text is not a valid port, TryParse leaves port at 0, and 0 is saved.
            ushort.TryParse(port_.Text, out port);
            settings_.ip = ip_.Text;
            settings_.port = port;
            settings_.workdir = workdir_.Text;
            settings_.lsdyna = lsdyna_.Text;
            settings_.lsoptions = lsoptions_.Text;
            settings_.password = password_.Text;
            settings_.min_to_tray = min_to_tray_.Checked;
            settings_.save();
            Log("settings saved");
        }

        internal void  start_Server()
        {
            // Saved first, so the server starts with exactly what the fields show.
            save_Settings();
            server_.start(settings_.ip, settings_.port, settings_.password, settings_.workdir);
        }

        internal void  stop_Server()
        {
            server_.stop();
        }

        // called from any thread
        public void    Log(string s)
        {
            log_.Info(s);
            string  line = DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine;
            if (!InvokeRequired)
                log_box_.AppendText(line);
            else if (IsHandleCreated)
                BeginInvoke(new Action<string>(log_box_.AppendText), line);
        }

        // called from any thread: the runner does its work on the window's thread
        public void    pump()
        {
            // Before the window's handle exists, the call is dropped. The timer still runs the
            // runner later.
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(run_Jobs));
        }

        /// <summary>
        /// Acts on the jobs flagged for kill and remove, follows the running job, and starts the
        /// next job when the solver is idle.
        /// </summary>
        void    run_Jobs()
        {
            // Nothing happens while the web server is not running, whatever the flags say.
            if (!server_.is_Running())
                return;
            JobQueue    jq = server_.job_;
            Solver      solver = server_.solver_;
            // Every step below reads and changes the queue under the lock on jq.item_. Other code
            // that changes that list has to lock the same object.
            lock (jq.item_) {
                bool    changed = false;
                Job     job;
                // Each pass takes the job out of item_, so the loop ends once no job is flagged. A
                // kill also deletes the folder that holds the job's k-file. A failure there is
                // only logged.
                while ((job = jq.get_Job_To_(Job.FLAG_KILL)) != null) {
                    remove_Job(job);
                    try {
                        Directory.Delete(Path.GetDirectoryName(job.server_k_file_), true);
                    }
                    catch (System.Exception ex) {
                        Log("ERROR: unable to delete job folder, " + ex.Message);
                    }
                    changed = true;
                }
                // A remove takes the job out of the queue but keeps its files.
                while ((job = jq.get_Job_To_(Job.FLAG_REMOVE)) != null) {
                    remove_Job(job);
                    changed = true;
                }

                // The running job is the one that find_ returns for the solver's k-file. It is
                // null when nothing runs or no job matches.
                job = solver.process_ != null ? jq.find_(solver.k_file_) : null;
                // The process has ended: its state and d3plot count go to the job, and the solver
                // is reset so a new job can start in this same pass.
                if (solver.process_ != null && !solver.is_Running_()) {
                    solver.update_State_();
                    if (job != null) {
                        job.server_solver_state_ = solver.state_;
                        job.server_d3plot_count_ = count_D3plot(job);
                        // a paused job keeps FLAG_RUN and resumes from its d3dump
                        if ((job.server_flags_ & Job.FLAG_PAUSE) == 0)
                            job.server_flags_ &= ~Job.FLAG_RUN;
                        Log("job finished: " + job.name_ + ", state=" + job.server_solver_state_);
                    }
                    solver.reset_();
                    changed = true;
                }
                else if (job != null) {
                    // A paused job gets its pause send once the process is ready, and only until a
                    // send succeeds.
                    if ((job.server_flags_ & Job.FLAG_PAUSE) != 0 && solver.process_ready_ && !pause_sent_)
                        pause_sent_ = solver.sw_("sw1");
                    // Time to complete changes only when refresh_ returns true.
                    if (solver.refresh_())
                        job.server_time_to_complete_ = solver.time_to_complete_;
                    job.server_d3plot_count_ = count_D3plot(job);
                }

                // A job starts only with no process left, the solver switched on, and a job ready
                // to run.
                if (solver.process_ == null && solver.enabled_ && (job = jq.get_Job_To_Run_()) != null) {
                    start_Job(job);
                    changed = true;
                }
                if (changed)
                    jq.save_();
                // The queue label is updated on every run, changed or not.
                queue_.Text = "queue: " + jq.get_Queue_Length_();
            }
        }

        void    remove_Job(Job job)
        {
            Solver  solver = server_.solver_;
            // If the job is the one running, the solver is aborted. The code waits up to 5000 ms
            // for it to exit and resets it before the job leaves the list.
            if (solver.process_ != null && solver.k_file_ == job.server_k_file_) {
                solver.abort_();
                solver.wait_For_Exit_(5000);
                solver.reset_();
            }
            server_.job_.item_.Remove(job);
            Log("job removed: " + job.name_);
        }

        void    start_Job(Job job)
        {
            Solver  solver = server_.solver_;
            // The restart flag is used up by this start, so only one run per request gets
            // need_restart.
            bool    need_restart = (job.server_flags_ & Job.FLAG_RESTART) != 0;
            job.server_flags_ &= ~Job.FLAG_RESTART;
            pause_sent_ = false;
            try {
                // File.Move throws when the target exists, so the old k-file is deleted first.
                // FLAG_USE_UPLOADED is cleared only after the move succeeds.
                if ((job.server_flags_ & Job.FLAG_USE_UPLOADED) != 0) {
                    if (File.Exists(job.server_k_file_))
                        File.Delete(job.server_k_file_);
                    File.Move(job.server_upload_file_, job.server_k_file_);
                    job.server_flags_ &= ~Job.FLAG_USE_UPLOADED;
                }
            }
            catch (System.Exception ex) {
                solver.last_error_ = ex.Message;
                Log("ERROR: unable to make k-file, " + ex.Message);
            }
            // If the move failed, FLAG_USE_UPLOADED is still set. The solver is then not started,
            // and the job goes to ERROR with the exception message as its last error.
            if ((job.server_flags_ & Job.FLAG_USE_UPLOADED) == 0 &&
                solver.start_(settings_.lsdyna, job.server_k_file_, settings_.lsoptions, need_restart)) {
                job.server_solver_state_ = Job.RUN;
                job.server_flags_ |= Job.FLAG_RUN;
                job.server_last_error_ = "";
                job.server_time_to_complete_ = -1;
            }
            else {
                job.server_solver_state_ = Job.ERROR;
                job.server_flags_ &= ~Job.FLAG_RUN;
                job.server_last_error_ = solver.last_error_;
            }
        }

        static int  count_D3plot(Job job)
        {
            try {
                // Counts the files in the k-file's folder that start with "d3plot" and have no
                // extension. Any error counts as 0.
                return Directory.GetFiles(Path.GetDirectoryName(job.server_k_file_), "d3plot*.").Length;
            }
            catch (System.Exception) {
                return 0;
            }
        }

        // the first copy's window is brought to the front
        public static void show_Prev_Instance()
        {
            SharedLib.WinApi.Show_Prev_Instance();
        }
    };
};
