using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using LZ4;
using Newtonsoft.Json;
using common;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One K_server window for the whole run, started from its settings.xml as the program
    /// starts, with its web server on a free port and the LS-DYNA stand-in as its solver; and a
    /// caller that speaks the client's format (LZ4-framed JSON, uploads xor-ed).
    /// </summary>
    static class Server
    {
        public static readonly K_server.K_server Window;
        public static readonly string Workdir = Path.Combine(Path.GetTempPath(), "k-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port;
        public static readonly string Root;

        static Server()
        {
            Root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Root, "stubs")))
                Root = Path.GetDirectoryName(Root.TrimEnd('/'));
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Directory.CreateDirectory(Workdir);
            new K_server.MySettings {
                ip = "127.0.0.1", port = (ushort)Port, workdir = Workdir, password = "admin",
                lsdyna = Path.Combine(Root, "stubs", "ls-dyna", "ls-dyna"),
            }.save();
            var ready = new ManualResetEvent(false);
            var t = new Thread(() => {
                var w = new K_server.K_server();
                w.Shown += (s, e) => ready.Set();
                Application.Run(w);
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.WaitOne();
            // the window's thread must not wait for this static constructor: it reads no field
            var window = K_server.K_server.Instance;
            window.Invoke(new Action(window.start_Server));
            Window = window;
            // at the end of the run the windows close as a user quits them, so that unloading the
            // test domain aborts no window thread in the middle of its work
            AppDomain.CurrentDomain.DomainUnload += (s, e) => On(() => {
                if (K_client.K_client.Instance != null)
                    K_client.K_client.Instance.Close();
                Window.Close();
            });
        }

        public static void On(Action a) { Window.Invoke(a); }

        public static K_server.MyWebServer Web { get { return Window.server_; } }

        public static HttpWebResponse Post(string cmd, object req, string upload = null)
        {
            var wr = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/k-runner/" + cmd);
            wr.Method = "POST";
            wr.Proxy = null;
            using (var ws = wr.GetRequestStream())
            using (var cs = new LZ4Stream(ws, LZ4StreamMode.Compress, LZ4StreamFlags.IsolateInnerStream, 1 << 20)) {
                Util.write_String(cs, JsonConvert.SerializeObject(req));
                if (upload != null) {
                    byte[] data = File.ReadAllBytes(upload);
                    ulong token = Util.Get_Token();
                    for (int n = 0; n < data.Length; n++)
                        data[n] ^= (byte)(token >> (n & 7) * 8);
                    Util.write_Long(cs, data.Length);
                    cs.Write(data, 0, data.Length);
                }
            }
            return (HttpWebResponse)wr.GetResponse();
        }

        public static Response Call(string cmd, object req, string upload = null)
        {
            using (var r = Post(cmd, req, upload))
            using (var cs = new LZ4Stream(r.GetResponseStream(), LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1 << 20))
                return JsonConvert.DeserializeObject<Response>(Util.read_String(cs));
        }

        /// <summary>The file a download answers with: its size, then its bytes.</summary>
        public static byte[] Read_File(HttpWebResponse r)
        {
            using (r)
            using (var cs = new LZ4Stream(r.GetResponseStream(), LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1 << 20)) {
                var ms = new MemoryStream();
                long size = Util.read_Long(cs);
                cs.CopyTo(ms);
                Xunit.Assert.Equal(size, ms.Length);
                return ms.ToArray();
            }
        }

        public static int Status(Func<HttpWebResponse> f)
        {
            try {
                using (var r = f())
                    return (int)r.StatusCode;
            }
            catch (WebException e) {
                return (int)((HttpWebResponse)e.Response).StatusCode;
            }
        }

        /// <summary>Logs in, registering the login, and answers its uid.</summary>
        public static string Login(string login, string password = null)
        {
            var r = Call("login", new Request_Login { login_ = login, password_ = password, register_new_ = 1, version_ = Response.INTERFACE_VERSION });
            Xunit.Assert.Equal(Response.OK, r.res_);
            return r.uid_;
        }

        public static Job New_Job(string login, string k_name)
        {
            var job = new Job { login_ = login, uuid_ = Guid.NewGuid().ToString("N"), name_ = k_name, server_k_file_ = k_name };
            Xunit.Assert.Equal(Response.OK, Call("add", new Request_SJ { login_ = login, job_ = job }).res_);
            return Find(login, job.uuid_);
        }

        /// <summary>The job as the server lists it in a refresh.</summary>
        public static Job Find(string login, string uuid)
        {
            var r = Call("refresh", new Request_Common { login_ = login, by_timer_ = 1 });
            return r.job_.Find(j => j.login_ == login && j.uuid_ == uuid);
        }

        public static string Deck(string name, double endtim)
        {
            string f = Path.Combine(Workdir, name);
            File.WriteAllText(f, "*KEYWORD\n*CONTROL_TERMINATION\n" + endtim + "\n*DATABASE_BINARY_D3PLOT\n0.1\n*END\n");
            return f;
        }

        /// <summary>Adds the deck as a job, asks to run it and uploads it as the client does.</summary>
        public static Job Run_Job(string login, string deck)
        {
            var job = New_Job(login, Path.GetFileName(deck));
            job.client_k_utc_time_ = Util.Get_File_Time_UTC(deck);
            Xunit.Assert.Equal(1, Call("run", new Request_SJ { login_ = login, job_ = job }).need_upload_);
            Xunit.Assert.Equal(Response.OK, Call("upload", new Request_Upload { login_ = login, job_ = job, k_utc_time_ = job.client_k_utc_time_ }, deck).res_);
            return job;
        }

        public static Job Wait(string login, string uuid, Func<Job, bool> until, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(100)) {
                var job = Find(login, uuid);
                if (until(job) || DateTime.Now > end)
                    return job;
            }
        }
    }
}
