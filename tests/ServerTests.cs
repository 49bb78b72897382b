/*
 * Sends each HTTP command of the server window's back end as a client does, through Server.Call,
 * Post and Status, and checks the answers and the files left in the work directory. It covers
 * login and uids, adding and uploading jobs, downloads, run flags, moves, queries, and the test
 * upload and download. It also covers reloading jobs after a restart and the answer to an unknown
 * user. Login registers users, and New_Job adds a job and reads it back through refresh.
 */
using System;
using System.IO;
using System.Linq;
using common;
using Xunit;
using static Tests.Server;

namespace Tests
{
    /// <summary>The HTTP commands of the server window's back end, as a client sends them.</summary>
    public class ServerTests
    {
        /// <summary>
        /// Builds a login request with no password, so the login is never admin; the version
        /// defaults to the current interface version.
        /// </summary>
        static Request_Login Login_Req(string login, int register, string version = Response.INTERFACE_VERSION)
        {
            return new Request_Login { login_ = login, register_new_ = register, version_ = version };
        }

        [Fact]
        public void Login_registers_users_with_unique_uids_that_survive_a_restart()
        {
            // A client version of 1.0 is refused with WRONG_VERSION even though registration is
            // asked for.
            var wrong = Call("login", Login_Req("ann", 1, "1.0"));
            Assert.Equal(Response.WRONG_VERSION, wrong.res_);
            // Without register_new_ an unknown login gets a WARNING whose message is
            // USER_NOT_FOUND.
            var unknown = Call("login", Login_Req("ann", 0));
            Assert.Equal(Response.WARNING, unknown.res_);
            Assert.Equal(Response.USER_NOT_FOUND, unknown.msg_);

            Assert.Equal("ann", Login("ann"));
            // Characters such as /, : and * become _ in the uid, and a clash adds _1, then _2: a/b
            // is a_b, a:b is a_b_1 and a*b is a_b_2.
            Assert.Equal("a_b", Login("a/b"));
            Assert.Equal("a_b_1", Login("a:b"));
            Assert.Equal("a_b_2", Login("a*b"));

            // The stop and start run on the window's thread; the uid found afterwards shows the
            // users are reloaded from disk.
            On(() => { Window.stop_Server(); Window.start_Server(); });
            var again = Call("login", Login_Req("a:b", 0));
            Assert.Equal("a_b_1", again.uid_);
            Assert.Equal(0, again.is_admin_);
            // Only a login with the server's password gets is_admin_ 1.
            Assert.Equal(1, Call("login", new Request_Login { login_ = "a:b", password_ = "admin", version_ = Response.INTERFACE_VERSION }).is_admin_);
        }
        [Fact]
        public void Add_makes_the_job_folder_once_and_refresh_lists_the_job()
        {
            string uid = Login("bob");
            var job = New_Job("bob", "model.k");
            // The job folder is the login's uid folder plus the k-file name without its extension,
            // a dot and the uuid.
            string dir = Path.Combine(Workdir, uid, "model." + job.uuid_);
            Assert.Equal(Path.Combine(dir, "model.k"), job.server_k_file_);
            Assert.True(File.Exists(Path.Combine(dir, Job.LOCAL_TEST)));
            Assert.Equal(Job.FLAG_UPLOAD, job.server_flags_);

            // Adding the same job again still answers OK, but refresh lists it only once.
            Assert.Equal(Response.OK, Call("add", new Request_SJ { login_ = "bob", job_ = job }).res_);
            var list = Call("refresh", new Request_Common { login_ = "bob" }).job_;
            Assert.Single(list, j => j.uuid_ == job.uuid_);

            // A uuid that climbs out with .. is refused, and no folder appears outside the work
            // directory.
            var outside = new Job { login_ = "bob", uuid_ = "x/../../escape", name_ = "model.k", server_k_file_ = "model.k" };
            Assert.NotEqual(Response.OK, Call("add", new Request_SJ { login_ = "bob", job_ = outside }).res_);
            Assert.False(Directory.Exists(Path.Combine(Workdir, "escape")));
        }

        [Fact]
        public void Upload_saves_the_k_file_unchanged_beside_it_and_download_serves_it()
        {
            Login("carl");
            string deck = Deck("carl.k", 1.0);
            // A fixed UTC time with milliseconds checks that the .upload copy keeps the exact file
            // time.
            Util.Set_File_Time_UTC(deck, new DateTime(2020, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc).ToFileTimeUtc());
            // Turning the solver off keeps the upload as the .upload file instead of letting a run
            // use it; finally turns the solver back on.
            On(() => Window.solver_on_.Checked = false);
            try {
                var job = Run_Job("carl", deck);
                string upload = Path.ChangeExtension(Find("carl", job.uuid_).server_k_file_, ".upload");
                Assert.Equal(File.ReadAllBytes(deck), File.ReadAllBytes(upload));
                Assert.Equal(Util.Get_File_Time_UTC(deck), Util.Get_File_Time_UTC(upload));
                // A second upload of the same job is refused with JOB_IS_ALREADY_UPLOADED.
                var again = Call("upload", new Request_Upload { login_ = "carl", job_ = job }, deck);
                Assert.Equal(Response.JOB_IS_ALREADY_UPLOADED, again.msg_);

                // the k-file is still to be made from the .upload file: download serves that
                var jf = new JobFile { fname_ = Find("carl", job.uuid_).server_k_file_ };
                Assert.Equal(File.ReadAllBytes(deck), Read_File(Post("download", new Request_Download { login_ = "carl", job_ = job, jf_ = jf })));
                // A path outside the job answers 404.
                jf.fname_ = "/etc/hostname";
                Assert.Equal(404, Status(() => Post("download", new Request_Download { login_ = "carl", job_ = job, jf_ = jf })));
                Call("remove", new Request_MJ { login_ = "carl", job_list_ = new[] { job }.ToList() });
            }
            finally {
                On(() => Window.solver_on_.Checked = true);
            }
        }

        [Fact]
        public void Run_asks_for_the_upload_and_pause_kill_remove_flag_the_jobs()
        {
            Login("dora");
            var job = New_Job("dora", "a.k");
            // A run before any upload fails with JOB_NO_FILE followed by the job's k-file path.
            Assert.Equal(Response.JOB_NO_FILE + job.server_k_file_, Call("run", new Request_SJ { login_ = "dora", job_ = job }).msg_);
            // A non-zero client time makes restart ask for the upload, and it sets UPLOAD and
            // RESTART.
            job.client_k_utc_time_ = 1;
            var run = Call("restart", new Request_SJ { login_ = "dora", job_ = job });
            Assert.Equal(1, run.need_upload_);
            Assert.Equal(Job.FLAG_UPLOAD | Job.FLAG_RESTART, Find("dora", job.uuid_).server_flags_);

            var mj = new Request_MJ { login_ = "dora", job_list_ = new[] { job }.ToList() };
            // Pause swaps UPLOAD for PAUSE and keeps RESTART, and the run that follows brings
            // UPLOAD back.
            Call("pause", mj);
            Assert.Equal(Job.FLAG_PAUSE | Job.FLAG_RESTART, Find("dora", job.uuid_).server_flags_);
            Call("run", new Request_SJ { login_ = "dora", job_ = job });
            Assert.Equal(Job.FLAG_UPLOAD | Job.FLAG_RESTART, Find("dora", job.uuid_).server_flags_);

            var other = New_Job("dora", "b.k");
            Call("remove", mj);
            Call("kill", new Request_MJ { login_ = "dora", job_list_ = new[] { other }.ToList() });
            // Both jobs leave the list; the folder checks below show that remove keeps the folder
            // and kill deletes it.
            Assert.Null(Wait("dora", job.uuid_, j => j == null));
            Assert.Null(Wait("dora", other.uuid_, j => j == null));
            Assert.True(Directory.Exists(Path.GetDirectoryName(job.server_k_file_)));
            Assert.False(Directory.Exists(Path.GetDirectoryName(other.server_k_file_)));
        }

        [Fact]
        public void Rename_and_moves_change_the_job_and_its_order()
        {
            Login("eve");
            var a = New_Job("eve", "a.k");
            var b = New_Job("eve", "b.k");
            b.name_ = "beta";
            b.description_ = "second";
            // rename sends the changed description, and refresh returns it.
            Call("rename", new Request_SJ { login_ = "eve", job_ = b });
            Assert.Equal("second", Find("eve", b.uuid_).description_);

            Call("move_up", new Request_SJ { login_ = "eve", job_ = b });
            // move_up puts b just before a, and move_down puts it just after a.
            Assert.Equal(Find("eve", a.uuid_).server_order_ - 1, Find("eve", b.uuid_).server_order_);
            Call("move_down", new Request_SJ { login_ = "eve", job_ = b });
            Assert.Equal(Find("eve", a.uuid_).server_order_ + 1, Find("eve", b.uuid_).server_order_);
            // move_drop moves the job to the order the client gives, here 0.
            b.client_order_ = 0;
            Call("move_drop", new Request_SJ { login_ = "eve", job_ = b });
            Assert.Equal(0, Find("eve", b.uuid_).server_order_);
            // At order 0, b can move up no further, so the answer is JOB_IS_NOT_MOVABLE.
            Assert.Equal(Response.JOB_IS_NOT_MOVABLE, Call("move_up", new Request_SJ { login_ = "eve", job_ = b }).msg_);

            // another user's job moves only for the admin
            Login("fay");
            var f = new Request_SJ { login_ = "fay", job_ = a };
            Assert.Equal(Response.JOB_IS_NOT_MOVABLE, Call("move_up", f).msg_);
            f.password_ = "admin";
            // With the server's password, fay may move eve's job, and the empty message means
            // success.
            Assert.Equal("", Call("move_up", f).msg_);
        }

        [Fact]
        public void Queries_list_results_messages_and_the_k_file()
        {
            Login("gus");
            var job = New_Job("gus", "q.k");
            string dir = Path.GetDirectoryName(job.server_k_file_);
            // Each file holds its own name, so q.k is 3 bytes long.
            foreach (var f in new[] { "d3plot", "d3dump01", "messag", "q.rst", "q.k" })
                File.WriteAllText(Path.Combine(dir, f), f);
            var req = new Request_SJ { login_ = "gus", job_ = job };
            Func<string, string[]> names = cmd => Call(cmd, req).file_.Select(x => Path.GetFileName(x.fname_)).OrderBy(x => x).ToArray();
            // query lists the result files but leaves out d3dump01 and the k-file; query_messag
            // lists only messag.
            Assert.Equal(new[] { "d3plot", "messag", "q.rst" }, names("query"));
            Assert.Equal(new[] { "messag" }, names("query_messag"));
            // query_k answers the k-file alone, with its size and UTC time.
            var k = Call("query_k", req).file_.Single();
            Assert.Equal(job.server_k_file_, k.fname_);
            Assert.Equal(3, k.fsize_);
            Assert.Equal(Util.Get_File_Time_UTC(job.server_k_file_), k.ftime_);
        }

        [Fact]
        public void Test_upload_saves_in_the_user_folder_and_test_download_serves_inside_the_workdir_only()
        {
            string uid = Login("hal");
            string src = Path.Combine(Path.GetTempPath(), "probe.bin");
            // 3000 bytes cycling through 0 to 255 go through the xor-ed upload and must come back
            // unchanged.
            File.WriteAllBytes(src, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
            Assert.Equal(Response.OK, Call("test_upload", new Request_Debug { login_ = "hal", file_name_ = src }, src).res_);
            // The file is saved under its bare name in the login's uid folder.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(Path.Combine(Workdir, uid, "probe.bin")));

            var url = "http://127.0.0.1:" + Port + "/k-runner/test_download?file=";
            Func<string, System.Net.HttpWebResponse> get = f => (System.Net.HttpWebResponse)System.Net.WebRequest.Create(url + f).GetResponse();
            Assert.Equal(File.ReadAllBytes(src), Read_File(get(uid + "/probe.bin")));
            // ../probe.bin resolves to the source file in the temp folder above the work
            // directory; it exists, yet the answer is 404.
            Assert.Equal(404, Status(() => get("../probe.bin")));
        }

        [Fact]
        public void Jobs_survive_a_restart_and_reload_resets_runtime_values()
        {
            Login("ida");
            var a = New_Job("ida", "a.k");
            var b = New_Job("ida", "b.k");
            On(() => {
                // The jobs are changed in memory under the lock on item_ and saved, so the restart
                // reloads these values.
                lock (Web.job_.item_) {
                    var ja = Web.job_.find_("ida", a.uuid_);
                    ja.server_solver_state_ = Job.RUN;
                    ja.server_d3plot_count_ = 5;
                    Web.job_.find_("ida", b.uuid_).server_solver_state_ = Job.ERROR_T;
                    Web.job_.save_();
                }
                Window.stop_Server();
                Window.start_Server();
            });
            // After the reload a job left in RUN is back in WAIT with its plot count at 0, while
            // ERROR_T is kept.
            Assert.Equal(Job.WAIT, Find("ida", a.uuid_).server_solver_state_);
            Assert.Equal(0, Find("ida", a.uuid_).server_d3plot_count_);
            Assert.Equal(Job.ERROR_T, Find("ida", b.uuid_).server_solver_state_);
        }

        [Fact]
        public void A_user_that_does_not_exist_is_not_found_by_any_command()
        {
            var job = new Job { login_ = "nobody", uuid_ = "1" };
            // Each command answers USER_NOT_FOUND for a login that was never registered.
            foreach (var cmd in new[] { "kill", "remove", "pause" })
                Assert.Equal(Response.USER_NOT_FOUND, Call(cmd, new Request_MJ { login_ = "nobody", job_list_ = new[] { job }.ToList() }).msg_);
            // A Request_Upload is sent to every single-job command, so the same request also
            // serves upload.
            foreach (var cmd in new[] { "add", "run", "restart", "rename", "move_up", "move_down", "move_drop", "query", "query_messag", "query_k", "upload" })
                Assert.Equal(Response.USER_NOT_FOUND, Call(cmd, new Request_Upload { login_ = "nobody", job_ = job }).msg_);
            Assert.Equal(Response.USER_NOT_FOUND, Call("test_upload", new Request_Debug { login_ = "nobody", file_name_ = "x" }).msg_);
            // download answers an unknown user with HTTP 404 instead of a message.
            Assert.Equal(404, Status(() => Post("download", new Request_Download { login_ = "nobody", job_ = job, jf_ = new JobFile() })));
        }
    }
}
