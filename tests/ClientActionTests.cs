/*
 * End-to-end tests that drive the shared K_client window against the test server. Each test uses
 * its own login (mover, actor, loader, sharer, tester, ruler), so its Jobs view never holds
 * another test's jobs. A test calls the window's own methods on its UI thread through On, then
 * polls with Until until one of three things reaches the expected state: the client's job list,
 * the files on the server or in local_dir_, or the window's log text. Run_Jobs waits for submitted
 * decks to finish. Wait_Download waits until no transfer or request is still open.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using common;
using Xunit;
using static Tests.Client;

namespace Tests
{
    public class ClientActionTests
    {
        /// <summary>
        /// Job names in server_order_, the order Jobs returns, so the move steps can compare whole
        /// sequences.
        /// </summary>
        static string[] Names(string login) { return Jobs(login).Select(j => j.name_).ToArray(); }

        static void Wait_Download()
        {
            // Files in local_dir_ are compared only after this, so no transfer is still writing
            // them.
            Until(() => !Window.client_.has_Download() && !Window.client_.is_Busy() && Window.jobs_.get_Job_To(0xE00u) == null);
        }

        [Fact]
        public void Moves_and_rename_act_on_two_jobs_and_a_move_that_does_not_fit_is_answered()
        {
            var j = Run_Jobs("mover", Server.Deck("m1.k", 0.1), Server.Deck("m2.k", 0.1), Server.Deck("m3.k", 0.1));
            // Moving m2 and m3 up by one moves them as a block past m1: m1,m2,m3 becomes m2,m3,m1.
            On(() => Window.set_Flag(new List<Job> { j[1], j[2] }, Job.FLAG_MOVE_UP));
            Until(() => Names("mover").SequenceEqual(new[] { "m2", "m3", "m1" }));
            // m1 is already last and cannot go down, which the server reports as "job is not
            // movable" in the log. m2 still swaps with m3, giving m3,m2,m1.
            On(() => Window.set_Flag(new List<Job> { j[0], j[1] }, Job.FLAG_MOVE_DOWN));
            Until(() => Names("mover").SequenceEqual(new[] { "m3", "m2", "m1" }));
            Assert.True(Logged("\"msg_\":\"job is not movable\""));
            // The wait also checks server_order_ on the Job object itself, so the shared object
            // must have been refreshed as well as the list order.
            On(() => Window.move_Job(j[0], 0));
            Until(() => Names("mover").SequenceEqual(new[] { "m1", "m3", "m2" }) && j[0].server_order_ == 0);

            // Both renames are made in one UI-thread call. Seeing the second name on the server,
            // then the first description, shows both were applied.
            On(() => { Window.rename_Job(j[0], "one", "first"); Window.rename_Job(j[1], "two", "second"); });
            Until(() => Server.Find("mover", j[1].uuid_).name_ == "two");
            Assert.Equal("first", Server.Find("mover", j[0].uuid_).description_);
        }

        [Fact]
        public void Pause_run_restart_kill_and_remove_act_on_two_jobs()
        {
            Server.Login("actor");
            Use(Settings("actor"));
            On(() => Window.add_Files(new[] { Server.Deck("p1.k", 2), Server.Deck("p2.k", 2) }));
            // The wait ends as soon as the first job runs. The second is still queued, which the
            // later WAIT assertion relies on.
            Until(() => Jobs("actor").Length == 2 && Jobs("actor")[0].server_solver_state_ == Job.RUN);
            var j = Jobs("actor");
            On(() => Window.set_Flag(j.ToList(), Job.FLAG_PAUSE));
            // Pausing the running job ends its solver in NORMAL_T and leaves d3dump01 in its
            // server folder. The queued job only shows as paused.
            Until(() => j.All(x => K_client.K_client.state_Text(x) == "paused") && j[0].server_solver_state_ == Job.NORMAL_T);
            Assert.Equal(Job.WAIT, j[1].server_solver_state_);
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(j[0].server_k_file_), "d3dump01")));

            On(() => Window.set_Flag(j.ToList(), Job.FLAG_RUN));
            // Running both again must take each to 21 d3plot files, so the paused job carried on
            // to the full count.
            Until(() => j.All(x => x.server_solver_state_ == Job.NORMAL_T && x.server_d3plot_count_ == 21), 60);

            var messag = j.Select(x => Path.Combine(Path.GetDirectoryName(x.server_k_file_), "messag")).ToArray();
            // The state is NORMAL_T both before and after a restart, so newer messag write times
            // are what show that a new run ended.
            var ended = messag.Select(File.GetLastWriteTimeUtc).ToArray();
            // Changing the local deck checks that a restart uploads it again; the server copy must
            // then have the new size.
            File.AppendAllText(j[0].k_file_, "$ changed\n");
            On(() => Window.set_Flag(j.ToList(), Job.FLAG_RESTART));
            Until(() => j.All(x => x.server_solver_state_ == Job.NORMAL_T) && File.GetLastWriteTimeUtc(messag[0]) > ended[0] && File.GetLastWriteTimeUtc(messag[1]) > ended[1], 60);
            Assert.Equal(new FileInfo(j[0].k_file_).Length, new FileInfo(j[0].server_k_file_).Length);

            On(() => Window.set_Flag(j.ToList(), Job.FLAG_KILL));
            // Kill drops the jobs from the list and deletes both the client's local folder and the
            // server's job folder.
            Until(() => Jobs("actor").Length == 0 && !Directory.Exists(j[1].local_dir_));
            Assert.False(Directory.Exists(Path.GetDirectoryName(j[0].server_k_file_)));

            // Jobs made directly on the server reach the client's list with no client action.
            Server.New_Job("actor", "r1.k");
            Server.New_Job("actor", "r2.k");
            Until(() => Jobs("actor").Length == 2);
            On(() => Window.set_Flag(Jobs("actor").ToList(), Job.FLAG_REMOVE));
            Until(() => Jobs("actor").Length == 0);
            // j[0] was killed earlier, so the server no longer knows its uuid.
            Assert.Null(Server.Find("actor", j[0].uuid_));
        }

        [Fact]
        public void Results_messages_and_k_file_download_over_http_and_open_with_the_programs_of_the_settings()
        {
            var job = Run_Jobs("loader", Server.Deck("load.k", 0.3))[0];
            // QUERY with QUERY_MESSAG fetches the d3plot files and messag, each of which must
            // match the server's bytes.
            On(() => Window.set_Flag(new List<Job> { job }, Job.FLAG_QUERY | Job.FLAG_QUERY_MESSAG));
            Wait_Download();
            foreach (var f in new[] { "d3plot", "d3plot01", "d3plot02", "d3plot03", "messag" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(job.server_k_file_), f)), File.ReadAllBytes(Path.Combine(job.local_dir_, f)));
            Assert.True(job.has_d3plot_ && job.has_messag_);

            // The job's client state is updated after the deck is deleted, and before QUERY_K
            // fetches the deck back.
            File.Delete(job.k_file_);
            K_client.JobQueue.update_Job_Client_Stat(job);
            On(() => Window.set_Flag(new List<Job> { job }, Job.FLAG_QUERY_K));
            Wait_Download();
            Assert.Equal(File.ReadAllText(job.server_k_file_), File.ReadAllText(job.k_file_));

            string opened = Path.Combine(Workdir, "opened"), program = Path.Combine(Workdir, "open.sh");
            // The script appends its first argument to "opened" and is set as both prepost and
            // text editor, so each open leaves one line naming the file it got.
            File.WriteAllText(program, "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
            System.Diagnostics.Process.Start("chmod", "+x " + program).WaitForExit();
            var s = Settings("loader");
            s.prepost = s.text_editor = program;
            Use(s);
            job = Jobs("loader")[0];
            On(() => { Window.open_Results(job); Window.open_Messag(job); Window.open_File(s.text_editor, job.k_file_); });
            Until(() => File.Exists(opened) && File.ReadAllLines(opened).Length == 3);
            // Three opens give three lines, which sorted by file name are d3plot, load.k and
            // messag.
            Assert.Equal(new[] { "d3plot", "load.k", "messag" }, File.ReadAllLines(opened).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Downloads_and_the_test_download_go_through_net_path_when_it_is_reachable()
        {
            var job = Run_Jobs("sharer", Server.Deck("share.k", 0.2))[0];
            var s = Settings("sharer");
            // With net_path set to the server's work folder the files are copied from there, and
            // the log names each src path.
            s.net_path = Server.Workdir;
            Use(s);
            Until(() => Jobs("sharer").Length == 1);
            // After the new settings the job is read again from the list instead of reusing the
            // earlier object.
            job = Jobs("sharer")[0];
            File.Delete(job.k_file_);
            K_client.JobQueue.update_Job_Client_Stat(job);
            On(() => Window.set_Flag(new List<Job> { job }, Job.FLAG_QUERY | Job.FLAG_QUERY_MESSAG | Job.FLAG_QUERY_K));
            Wait_Download();
            string server_dir = Path.GetDirectoryName(job.server_k_file_);
            foreach (var f in new[] { "d3plot", "d3plot02", "messag", "share.k" }) {
                Assert.Equal(File.ReadAllBytes(Path.Combine(server_dir, f)), File.ReadAllBytes(Path.Combine(job.local_dir_, f)));
                Assert.True(Logged("src=" + Path.Combine(server_dir, f)));
            }

            On(() => Window.test_Download(job));
            Wait_Download();
            Assert.Equal(File.ReadAllBytes(job.server_k_file_), File.ReadAllBytes(Path.Combine(Workdir, "test_download", "share.k")));
        }

        [Fact]
        public void Test_upload_sends_the_chosen_file_to_the_login_folder_of_the_server()
        {
            Server.Login("tester");
            Use(Settings("tester"));
            string deck = Server.Deck("tested.k", 0.1);
            // Setting test_upload_ alone starts the upload, and the file lands in the login's
            // folder on the server.
            On(() => Window.test_upload_ = deck);
            Until(() => File.Exists(Path.Combine(Server.Workdir, "tester", "tested.k")) && !Window.client_.is_Busy());
            Assert.Equal(File.ReadAllBytes(deck), File.ReadAllBytes(Path.Combine(Server.Workdir, "tester", "tested.k")));
        }

        [Fact]
        public void A_download_keeps_unchanged_files_replaces_stale_ones_drops_strays_and_skips_missing_ones()
        {
            var job = Run_Jobs("ruler", Server.Deck("rule.k", 0.2))[0];
            // The server's own file list for the job is passed straight to download_Results, with
            // one extra entry for a file that does not exist.
            var files = Server.Call("query", new Request_SJ { login_ = "ruler", job_ = job }).file_;
            string server_dir = Path.GetDirectoryName(job.server_k_file_), kept = Path.Combine(job.local_dir_, "d3plot");
            // A zeroed file with the server's size and whole-millisecond time must stay untouched,
            // so only size and time decide a match, not the content.
            var same_size = new byte[new FileInfo(Path.Combine(server_dir, "d3plot")).Length];
            File.WriteAllBytes(kept, same_size);
            common.Util.Set_File_Time_UTC(kept, common.Util.Get_File_Time_UTC(Path.Combine(server_dir, "d3plot")));
            // d3plot01 differs and must be replaced. d3plot09 is not on the list and must be
            // deleted. d3plot77 is listed but missing, so it is only logged as a warning.
            File.WriteAllText(Path.Combine(job.local_dir_, "d3plot01"), "stale");
            File.WriteAllText(Path.Combine(job.local_dir_, "d3plot09"), "stray");
            files.Add(new JobFile { fname_ = Path.Combine(server_dir, "d3plot77"), fsize_ = 10 });

            On(() => Window.client_.download_Results(job, "query", files));
            Wait_Download();
            Assert.Equal(same_size, File.ReadAllBytes(kept));
            Assert.Equal(File.ReadAllBytes(Path.Combine(server_dir, "d3plot01")), File.ReadAllBytes(Path.Combine(job.local_dir_, "d3plot01")));
            Assert.False(File.Exists(Path.Combine(job.local_dir_, "d3plot09")));
            Assert.True(Logged("WARNING: file not found '" + Path.Combine(server_dir, "d3plot77")));
            Assert.True(Logged("query 'rule': OK"));
        }
    }
}
