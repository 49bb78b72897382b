using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using common;

namespace Tests
{
    /// <summary>
    /// One K_client window for the whole run, talking to the test server. Its instance id is the
    /// runner's first argument, so its settings.xml lies apart from the server's.
    /// </summary>
    static class Client
    {
        public static readonly K_client.K_client Window;
        public static readonly string Workdir = Path.Combine(Server.Workdir, "client");

        static Client()
        {
            Settings("tess").save(K_client.K_client.get_Instance_Id());
            Server.Login("tess");
            // on the server window's thread: Mono's X11 driver loses events between two UI threads
            Server.On(() => new K_client.K_client().Show());
            Window = K_client.K_client.Instance;
        }

        public static K_client.MySettings Settings(string login, string password = "")
        {
            return new K_client.MySettings { host = "127.0.0.1", port = (ushort)Server.Port, workdir = Workdir, login = login, password = password };
        }

        public static void On(Action a) { Window.Invoke(a); }

        public static T On<T>(Func<T> f) { return (T)Window.Invoke(f); }

        /// <summary>Logs in as the settings dialog does, and waits for the uid.</summary>
        public static void Use(K_client.MySettings s)
        {
            On(() => Window.apply_Settings(s));
            Until(() => Window.client_.uid_.Length > 0);
        }

        public static void Until(Func<bool> f, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); !On(f); Thread.Sleep(100))
                Assert.True(DateTime.Now < end, "timed out");
        }

        /// <summary>Presses the button of the message box that the window shows.</summary>
        public static void Answer(string button)
        {
            Until(() => {
                foreach (Form f in Application.OpenForms)
                    foreach (Control c in f.Controls)
                        if (f != Window && c is Button && c.Text.Replace("&", "") == button) {
                            ((Button)c).PerformClick();
                            return true;
                        }
                return false;
            });
        }

        /// <summary>Logs in as a new login, adds the decks as the File menu does and waits for their end.</summary>
        public static Job[] Run_Jobs(string login, params string[] decks)
        {
            Server.Login(login);
            Use(Settings(login));
            On(() => Window.add_Files(decks));
            Until(() => Jobs(login).Length == decks.Length && Jobs(login).All(j => j.server_solver_state_ == Job.NORMAL_T), 60);
            return Jobs(login);
        }

        /// <summary>The login's jobs in the client's queue, in the server's order.</summary>
        public static Job[] Jobs(string login)
        {
            return On(() => Window.jobs_.item_.Where(j => j.login_ == login).OrderBy(j => j.server_order_).ToArray());
        }

        public static bool Logged(string text)
        {
            return On(() => Window.Controls.OfType<TextBox>().Any(b => b.Text.Contains(text)));
        }
    }
}
