/*
 * Runs real jobs on the server window's solver. Run_Job adds a deck, asks to run it and uploads
 * it. Wait then polls refresh until a condition holds or 30 seconds pass, and returns the last job
 * either way. Deck writes a plot every 0.1 of time, so an end time t gives t/0.1+1 plot files:
 * 15.0 gives 151, 5.0 gives 51 and 0.5 gives 6.
 */
using System.IO;
using System.Linq;
using common;
using Xunit;
using static Tests.Server;

namespace Tests
{
    /// <summary>The job runner of the server window, with the LS-DYNA stand-in as the solver.</summary>
    public class RunnerTests
    {
        /// <summary>
        /// Any state numerically above RUN counts as ended; the tests reach NORMAL_T, ERROR_T and
        /// ERROR this way.
        /// </summary>
        static bool Ended(Job j) { return j.server_solver_state_ > Job.RUN; }

        [Fact]
        public void Two_queued_jobs_run_one_after_the_other_to_normal_termination()
        {
            Login("run");
            // An end time of 15.0 keeps the first job running long enough for the second to be
            // seen waiting.
            var a = Run_Job("run", Deck("long.k", 15.0));
            // a job added with order 0 goes to the front, and the solver's start clears the boost
            // that a refresh not by the timer asks for: both wait until the first job runs
            Wait("run", a.uuid_, j => j.server_solver_state_ == Job.RUN);
            var b = Run_Job("run", Deck("short.k", 0.5));
            Call("refresh", new Request_Common { login_ = "run" });
            // A positive time to complete shows the solver has begun reporting progress for the
            // running job.
            var ja = Wait("run", a.uuid_, j => j.server_time_to_complete_ > 0);
            Assert.Equal(Job.RUN, ja.server_solver_state_);
            // Between 1 and 150 plots means the job is partway through its 151.
            Assert.InRange(ja.server_d3plot_count_, 1, 150);
            // The second job waits while the first one runs, because jobs run one at a time.
            Assert.Equal(Job.WAIT, Find("run", b.uuid_).server_solver_state_);
            ja = Wait("run", a.uuid_, Ended);
            Assert.Equal(Job.NORMAL_T, ja.server_solver_state_);
            Assert.Equal(151, ja.server_d3plot_count_);
            var jb = Wait("run", b.uuid_, Ended);
            Assert.Equal(Job.NORMAL_T, jb.server_solver_state_);
            Assert.Equal(6, jb.server_d3plot_count_);
            // After a normal end, none of the run, use-uploaded or restart flags stays set.
            Assert.Equal(0u, jb.server_flags_ & (Job.FLAG_RUN | Job.FLAG_USE_UPLOADED | Job.FLAG_RESTART));
        }

        [Fact]
        public void A_bad_deck_ends_in_error_termination_and_a_failed_start_in_an_error()
        {
            Login("bad");
            string bad = Path.Combine(Workdir, "bad.k");
            File.WriteAllText(bad, "not a keyword deck\n");
            // A file with no keyword content ends in ERROR_T, the solver's error termination.
            Assert.Equal(Job.ERROR_T, Wait("bad", Run_Job("bad", bad).uuid_, Ended).server_solver_state_);

            // The solver path is pointed at a file that does not exist; finally restores it so
            // that later tests still have a solver.
            string lsdyna = Window.settings_.lsdyna;
            On(() => Window.settings_.lsdyna = Path.Combine(Workdir, "no-solver"));
            try {
                var j = Wait("bad", Run_Job("bad", Deck("fine.k", 0.5)).uuid_, Ended);
                // ERROR, not ERROR_T, marks a start that failed, and server_last_error_ holds its
                // text.
                Assert.Equal(Job.ERROR, j.server_solver_state_);
                Assert.NotEqual("", j.server_last_error_);
            }
            finally {
                On(() => Window.settings_.lsdyna = lsdyna);
            }
        }

        [Fact]
        public void Pause_stops_the_running_job_and_run_resumes_it_from_its_dump()
        {
            Login("pau");
            var job = Run_Job("pau", Deck("pause.k", 5.0));
            var mj = new Request_MJ { login_ = "pau", job_list_ = new[] { job }.ToList() };
            // Waiting for three plots lets the run get far enough to leave a dump to resume from.
            Wait("pau", job.uuid_, j => j.server_d3plot_count_ >= 3);
            Call("pause", mj);
            var paused = Wait("pau", job.uuid_, Ended);
            // FLAG_RUN stays set after the pause, which keeps the job marked to run again.
            Assert.NotEqual(0u, paused.server_flags_ & Job.FLAG_RUN);
            Assert.InRange(paused.server_d3plot_count_, 3, 50);
            string dir = Path.GetDirectoryName(paused.server_k_file_);
            Assert.True(File.Exists(Path.Combine(dir, "d3dump01")));
            // The first plot file's write time is kept: after resuming it must be unchanged, which
            // shows the run continued from d3dump01 instead of starting over.
            var first = File.GetLastWriteTimeUtc(Path.Combine(dir, "d3plot"));

            Call("run", new Request_SJ { login_ = "pau", job_ = job });
            // The wait needs all 51 plots and FLAG_RUN cleared, so it ends only once the resumed
            // run is fully done.
            var done = Wait("pau", job.uuid_, j => j.server_d3plot_count_ == 51 && (j.server_flags_ & Job.FLAG_RUN) == 0);
            Assert.Equal(Job.NORMAL_T, done.server_solver_state_);
            Assert.Equal(first, File.GetLastWriteTimeUtc(Path.Combine(dir, "d3plot")));
        }

        [Fact]
        public void Restart_runs_the_job_again_from_the_start()
        {
            Login("rst");
            var job = Wait("rst", Run_Job("rst", Deck("again.k", 0.5)).uuid_, Ended);
            string dir = Path.GetDirectoryName(job.server_k_file_);
            // A planted d3dump01 must be gone after the restart, which shows the old outputs were
            // cleared instead of resumed from.
            File.WriteAllText(Path.Combine(dir, "d3dump01"), "99");
            // With the client time equal to the server's, the k-file counts as current, so restart
            // asks for no upload.
            job.client_k_utc_time_ = job.server_k_utc_time_;
            Assert.Equal(0, Call("restart", new Request_SJ { login_ = "rst", job_ = job }).need_upload_);
            job = Wait("rst", job.uuid_, j => Ended(j) && !File.Exists(Path.Combine(dir, "d3dump01")));
            Assert.Equal(Job.NORMAL_T, job.server_solver_state_);
            // A run from the start with end time 0.5 again yields 6 plots.
            Assert.Equal(6, job.server_d3plot_count_);
        }

        [Fact]
        public void Kill_and_remove_stop_the_running_job_and_take_it_out()
        {
            Login("kil");
            foreach (var cmd in new[] { "kill", "remove" }) {
                // An end time of 30.0 keeps the job running while the command arrives.
                var job = Run_Job("kil", Deck(cmd + ".k", 30.0));
                Wait("kil", job.uuid_, j => j.server_d3plot_count_ > 0);
                Call(cmd, new Request_MJ { login_ = "kil", job_list_ = new[] { job }.ToList() });
                Assert.Null(Wait("kil", job.uuid_, j => j == null));
                // No solver process is left after either command.
                Assert.Null(Web.solver_.process_);
                // kill deletes the job folder and remove leaves it on disk.
                Assert.Equal(cmd == "remove", Directory.Exists(Path.GetDirectoryName(job.server_k_file_)));
            }
        }

        [Fact]
        public void Solver_off_starts_nothing_until_it_is_on_again()
        {
            Login("off");
            On(() => Window.solver_on_.Checked = false);
            var job = Run_Job("off", Deck("off.k", 0.5));
            // The 1.5 second sleep gives the runner time in which it could have started the job;
            // it must still be waiting.
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(Job.WAIT, Find("off", job.uuid_).server_solver_state_);
            On(() => Window.solver_on_.Checked = true);
            Assert.Equal(Job.NORMAL_T, Wait("off", job.uuid_, Ended).server_solver_state_);
        }
    }
}
