/*
 * Checks the rules that the server's commands rest on. K_server.JobQueue.move_ is called directly
 * to test clamping and ownership. A pause command sent through the server shows who may set flags
 * on another user's job. Util's find_Last_File and its string and long framing over an LZ4 stream
 * are tested on their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using common;
using LZ4;
using Xunit;
using static Tests.Server;

namespace Tests
{
    /// <summary>The rules that the commands rest on.</summary>
    public class RulesTests
    {
        [Fact]
        public void Move_clamps_the_new_order_and_moves_only_own_jobs_unless_admin()
        {
            // Reading Window runs Server's static constructor, which starts the server window
            // before the queue is built.
            Assert.NotNull(Window);
            var q = new K_server.JobQueue();
            var u = new K_server.KUser { login_ = "u" };
            q.item_.AddRange(new[] { "a", "b", "c" }.Select(n => new Job { login_ = n == "c" ? "v" : "u", name_ = n }));
            // An order of -5 clamps to 0: abc becomes bac.
            Assert.True(q.move_(u, false, q.item_[1], -5));
            Assert.Equal("bac", string.Concat(q.item_.Select(j => j.name_)));
            // An order of 10 clamps to the last place: b moves from the front and bac becomes acb.
            Assert.True(q.move_(u, false, q.item_[0], 10));
            Assert.Equal("acb", string.Concat(q.item_.Select(j => j.name_)));
            // item_[1] is c, owned by v, so u cannot move it without the admin flag and the order
            // stays unchanged.
            Assert.False(q.move_(u, false, q.item_[1], 0));
            // With admin set the move succeeds and c goes to the front: acb becomes cab.
            Assert.True(q.move_(u, true, q.item_[1], 0));
            Assert.Equal("cab", string.Concat(q.item_.Select(j => j.name_)));
        }

        [Fact]
        public void Flags_are_set_on_another_users_job_only_by_the_admin()
        {
            Login("jon");
            Login("kim");
            var job = New_Job("jon", "j.k");
            var req = new Request_MJ { login_ = "kim", job_list_ = new List<Job> { job } };
            Call("pause", req);
            // kim's pause has no effect, and the job keeps FLAG_UPLOAD, the flag a new job starts
            // with.
            Assert.Equal(Job.FLAG_UPLOAD, Find("jon", job.uuid_).server_flags_);
            req.password_ = "admin";
            Call("pause", req);
            // With the server's password the pause applies and replaces FLAG_UPLOAD with
            // FLAG_PAUSE.
            Assert.Equal(Job.FLAG_PAUSE, Find("jon", job.uuid_).server_flags_);
        }

        [Fact]
        public void Find_last_file_takes_the_highest_trailing_number()
        {
            long max_id;
            // The index of d3dump02 is 1, and max_id gets its number, 2.
            Assert.Equal(1, Util.find_Last_File(new[] { "/w/d3dump01", "/w/d3dump02" }, out max_id));
            Assert.Equal(2, max_id);
            // mes0010 wins over mes0009 because 10 > 9, and messag has no trailing number.
            Assert.Equal(0, Util.find_Last_File(new[] { "/w/mes0010", "/w/mes0009", "/w/messag" }, out max_id));
            Assert.Equal(0, Util.find_Last_File(new[] { "/w/messag" }, out max_id));
            // An empty list yields -1.
            Assert.Equal(-1, Util.find_Last_File(new string[0], out max_id));
        }

        [Fact]
        public void A_string_reads_back_exactly_and_leaves_the_long_after_it()
        {
            var ms = new MemoryStream();
            // IsolateInnerStream keeps ms open after the compressor is disposed, so it can be
            // rewound and read back.
            using (var cs = new LZ4Stream(ms, LZ4StreamMode.Compress, LZ4StreamFlags.IsolateInnerStream, 1 << 20)) {
                Util.write_String(cs, "{\"name_\":\"Ωmega\"}");
                Util.write_Long(cs, 1234567890123L);
            }
            ms.Position = 0;
            using (var cs = new LZ4Stream(ms, LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1 << 20)) {
                // The string has quotes and a non-ASCII character, and read_String must stop
                // exactly at its end so that read_Long gets the value after it.
                Assert.Equal("{\"name_\":\"Ωmega\"}", Util.read_String(cs));
                Assert.Equal(1234567890123L, Util.read_Long(cs));
            }
        }
    }
}
