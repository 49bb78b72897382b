/*
 * Drives the K_client window through the Tests.Client helpers. On runs code on the window's
 * thread, Answer replies to a dialog, Until polls until a condition holds, and Jobs, Logged and
 * Use read or change client state. The tests cover login and registration, a server of another
 * version, adding k-files, and sorting the job grid. They also call a fresh K_client.JobQueue
 * directly, with no window, to check sync_Jobs and generate_Name.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using common;
using Xunit;
using static Tests.Client;

namespace Tests
{
    public class ClientTests
    {
        [Fact]
        public void A_new_login_is_registered_when_asked_and_a_wrong_password_is_no_admin()
        {
            // Settings are applied on the window's thread; the "Yes" answer that follows accepts
            // the prompt the test name describes, and Until waits for uid_ to show the login is
            // registered.
            On(() => Window.apply_Settings(Settings("newbie", "admin")));
            Answer("Yes");
            Until(() => Window.client_.uid_ == "newbie");
            // The second Settings argument matches the password the test server is saved with, so
            // the login is admin; after Use applies a different one, is_admin_ is false.
            Assert.True(Window.client_.is_admin_);

            Use(Settings("newbie", "wrong"));
            Assert.False(Window.client_.is_admin_);
        }

        [Fact]
        public void A_server_of_another_version_is_reported_and_no_login_follows()
        {
            Use(Settings("tess"));
            On(() => {
                // The transaction carries client version 1.5, and execute runs it against the test
                // server.
                var t = new K_client.transaction.Transaction(new Request_Login { name_ = "login", login_ = "tess", version_ = "1.5" });
                // Reflection puts the transaction into the private cur_trans_ field, so it runs as
                // the client's current transaction.
                typeof(K_client.MyWebClient).GetField("cur_trans_", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Window.client_, t);
                // Clearing uid_ first means that any login that still followed would show up as a
                // non-empty uid_.
                Window.client_.uid_ = "";
                t.execute();
            });
            Answer("OK");
            Assert.True(Window.client_.wrong_version_);
            // The pause gives a login that might follow the OK answer time to set uid_; uid_ still
            // being empty then shows that none followed.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("", Window.client_.uid_);
            Assert.True(Logged("server version: 1.6 != client version: 1.5"));
        }

        [Fact]
        public void Added_k_files_are_sent_uploaded_and_run_and_the_grid_shows_them_in_order()
        {
            string a = Server.Deck("adder.k", 0.3), b = Server.Deck("second.k", 0.3);
            Run_Jobs("adder", a);
            // The first adder job's row is selected before the files are added, and the expected
            // order puts both new jobs ahead of it.
            On(() => Window.table_.Items.Cast<System.Windows.Forms.ListViewItem>().First(i => ((XPTable.Models.Row)i.Tag).Tag == Jobs("adder")[0]).Selected = true);
            // Adding adder.k again gives a name adder_2, because the login already has a job named
            // adder.
            On(() => Window.add_Files(new[] { b, a }));
            Until(() => Jobs("adder").Length == 3 && Jobs("adder").All(j => j.server_solver_state_ == Job.NORMAL_T), 60);

            var jobs = Jobs("adder");
            Assert.Equal(new[] { "second", "adder_2", "adder" }, jobs.Select(j => j.name_));
            // Three distinct uuids show that adding the same file again makes a new job, not a
            // reuse of the old one.
            Assert.Equal(3, jobs.Select(j => j.uuid_).Distinct().Count());
            var row = On(() => Window.table_.TableModel.Rows.First(r => r.Tag == jobs[0]));
            // The first four cells hold the server order, the name, an empty third cell and the
            // state text.
            Assert.Equal(new[] { jobs[0].server_order_.ToString(), "second", "", "normal termination" }, row.Cells.Take(4).Select(c => c.Text));
        }

        [Fact]
        public void A_header_click_sorts_the_grid_by_its_column_and_the_next_click_reverses_it()
        {
            Run_Jobs("sorter", Server.Deck("s1.k", 0.1), Server.Deck("s2.k", 0.1));
            // Reads each displayed item's Row tag and takes its first cell's data, in on-screen
            // order.
            Func<int[]> orders = () => On(() => Window.table_.Items.Cast<System.Windows.Forms.ListViewItem>()
                .Select(i => (int)((XPTable.Models.Row)i.Tag).Cells[0].Data).ToArray());
            On(() => Window.sort_By(0));
            // Each result is compared with a sorted copy of itself: the first click sorts
            // ascending and the second click reverses it.
            Assert.Equal(orders().OrderBy(o => o), orders());
            On(() => Window.sort_By(0));
            Assert.Equal(orders().OrderByDescending(o => o), orders());
        }

        [Fact]
        public void Sync_keeps_updates_adds_and_drops_jobs_as_the_server_lists_them()
        {
            var q = new K_client.JobQueue();
            Func<string, Job> job = u => new Job { login_ = "syn", uuid_ = u, name_ = u, server_k_file_ = u + ".k" };
            Job unsent = q.add_Job(job("unsent")), kept = q.add_Job(job("kept")), renamed = q.add_Job(job("renamed")), gone = q.add_Job(job("gone"));
            // unsent keeps the flags add_Job gave it, and the other three are cleared.
            kept.client_flags_ = renamed.client_flags_ = gone.client_flags_ = 0;
            // With FLAG_RENAME set, renamed keeps its local name even though the server sends
            // another one.
            renamed.client_flags_ = Job.FLAG_RENAME;
            var server = new System.Collections.Generic.List<Job> { job("kept"), job("renamed"), job("new"), job("killed") };
            server[0].name_ = server[1].name_ = "server name";
            server[0].server_solver_state_ = Job.RUN;
            // killed carries FLAG_KILL, so sync must not add it although it is new to the client.
            server[3].server_flags_ = Job.FLAG_KILL;
            q.sync_Jobs(server, Client.Workdir, "syn");

            // gone is dropped because the server no longer lists it, and new is appended; unsent
            // stays although the server does not list it.
            Assert.Equal(new[] { "unsent", "kept", "renamed", "new" }, q.item_.Select(j => j.uuid_));
            // Assert.Same shows that sync updates the existing object in place instead of
            // replacing it.
            Assert.Same(kept, q.item_[1]);
            Assert.Equal("server name", kept.name_);
            Assert.Equal(Job.RUN, kept.server_solver_state_);
            Assert.Equal("renamed", renamed.name_);
            // The new job's folder is named name.uuid under the login's folder; here both parts
            // are "new".
            Assert.True(Directory.Exists(Path.Combine(Client.Workdir, "syn", "new.new")));
        }

        [Fact]
        public void Generate_name_numbers_a_name_that_the_login_already_has()
        {
            var q = new K_client.JobQueue();
            q.add_Job(new Job { login_ = "gen", name_ = "deck" });
            q.add_Job(new Job { login_ = "gen", name_ = "deck_2" });
            q.add_Job(new Job { login_ = "other", name_ = "plate" });
            // deck and deck_2 exist, so the next free number is 3; the .k extension is dropped.
            Assert.Equal("deck_3", q.generate_Name("gen", "deck.k"));
            // plate belongs to login other, so it does not clash for gen and comes back
            // unnumbered.
            Assert.Equal("plate", q.generate_Name("gen", "plate.k"));
        }
    }
}
