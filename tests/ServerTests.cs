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
        static Request_Login Login_Req(string login, int register, string version = Response.INTERFACE_VERSION)
        {
            return new Request_Login { login_ = login, register_new_ = register, version_ = version };
        }

        [Fact]
        public void Login_registers_users_with_unique_uids_that_survive_a_restart()
        {
            var wrong = Call("login", Login_Req("ann", 1, "1.0"));
            Assert.Equal(Response.WRONG_VERSION, wrong.res_);
            var unknown = Call("login", Login_Req("ann", 0));
            Assert.Equal(Response.WARNING, unknown.res_);
            Assert.Equal(Response.USER_NOT_FOUND, unknown.msg_);

            Assert.Equal("ann", Login("ann"));
            Assert.Equal("a_b", Login("a/b"));
            Assert.Equal("a_b_1", Login("a:b"));
            Assert.Equal("a_b_2", Login("a*b"));

            On(() => { Window.stop_Server(); Window.start_Server(); });
            var again = Call("login", Login_Req("a:b", 0));
            Assert.Equal("a_b_1", again.uid_);
            Assert.Equal(0, again.is_admin_);
            Assert.Equal(1, Call("login", new Request_Login { login_ = "a:b", password_ = "admin", version_ = Response.INTERFACE_VERSION }).is_admin_);
        }
    }
}
