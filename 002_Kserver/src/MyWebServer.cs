/*
 * Runs an HTTP command server. start checks its arguments, reloads the user list and job queue,
 * and launches a listener thread, then blocks on ready_event_ until that thread has either started
 * the HttpListener or set is_error_. Each accepted request goes to the thread pool, where
 * handle_Connection maps the path after /k-runner/ to a handler type in handler_ and runs a new
 * instance of it. users_, job_ and solver_ are public so handlers can reach them through the
 * server object passed in. stop sends 'sw1' to a running solver, shuts the listener, then waits
 * for the solver or kills it.
 */
namespace K_server
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Threading;

    using LZ4;

    using global::K_server.handler;
    using common;

    internal class MyWebServer {
        HttpListener    listener_;
        Thread          listen_thread_;
        public KUserList    users_ = new KUserList();
        public JobQueue     job_ = new JobQueue();
        public Solver       solver_ = new Solver();

        string          uri_;

        public string   admin_password_;
        public string   workdir_;

        /// <summary>
        /// Several commands share one handler type, for example KILL and REMOVE both map to
        /// Handler_Kill; handle is also given the command name.
        /// </summary>
        public MyWebServer()
        {
            handler_.Add(Request_Common.LOGIN, typeof(Handler_Login));
            handler_.Add(Request_Common.REFRESH, typeof(Handler_Refresh));
            handler_.Add(Request_Common.KILL, typeof(Handler_Kill));
            handler_.Add(Request_Common.REMOVE, typeof(Handler_Kill));
            handler_.Add(Request_Common.PAUSE, typeof(Handler_Pause));
            handler_.Add(Request_Common.ADD, typeof(Handler_Add));
            handler_.Add(Request_Common.UPLOAD, typeof(Handler_Upload));
            handler_.Add(Request_Common.RENAME, typeof(Handler_Rename));
            handler_.Add(Request_Common.MOVE_UP, typeof(Handler_Move));
            handler_.Add(Request_Common.MOVE_DOWN, typeof(Handler_Move));
            handler_.Add(Request_Common.MOVE_DROP, typeof(Handler_Move));
            handler_.Add(Request_Common.RUN, typeof(Handler_Run));
            handler_.Add(Request_Common.RESTART, typeof(Handler_Run));
            handler_.Add(Request_Common.QUERY, typeof(Handler_Query));
            handler_.Add(Request_Common.QUERY_MESSAG, typeof(Handler_Query));
            handler_.Add(Request_Common.QUERY_K, typeof(Handler_Query));
            handler_.Add(Request_Common.DOWNLOAD, typeof(Handler_Download));
            handler_.Add(Request_Common.TEST_UPLOAD, typeof(Handler_TestUpload));
            handler_.Add(Request_Common.TEST_DOWNLOAD, typeof(Handler_TestDownload));
        }

        /// <summary>
        /// Returns silently if the server is already running or if ip is empty, port is zero or
        /// workdir is empty; callers can check is_Running or is_Error afterwards.
        /// </summary>
        internal void  start(string ip, ushort port, string password, string workdir)
        {
            if (is_Running())
                return;
            if (ip.Length <= 0)
                return;
            if (port == 0)
                return;
            if (workdir.Length <= 0)
                return;

            is_error_ = false;

            uri_ = "http://" + ip + ":" + port.ToString() + k_runner;

            admin_password_ = password;

            workdir_ = workdir;

            users_.reload();

            job_.reload();

            // The event is reset before the thread starts, so WaitOne below cannot pass on a
            // signal left over from an earlier start.
            ready_event_.Reset();

            listen_thread_ = new Thread(new ThreadStart(listen_For_Clients));
            listen_thread_.Name = "K-listen";
            listen_thread_.Start();

            // The listener thread sets the event on both the success and the failure path, so
            // is_Error is accurate once start returns.
            ready_event_.WaitOne();
        }

        private void  listen_For_Clients()
        {
            try {
                listener_ = new HttpListener();
                listener_.Prefixes.Add(uri_);
                listener_.Start();
            }
            catch (System.Exception ex) {
                is_error_ = true;
                ready_event_.Set();
                Log("ERROR: unable to create listener " + uri_ + ", " + ex);
                return;
            }
            ready_event_.Set();

            Log("start server on " + uri_);

            K_server.Instance.pump();

            // GetContext blocks until a request arrives and throws once stop calls listener_.Stop;
            // that exception is what ends this loop.
            for (;;) {
                try {
                    HttpListenerContext client = listener_.GetContext();
                    // Requests run concurrently on pool threads, so handlers can run in parallel
                    // with one another.
                    ThreadPool.QueueUserWorkItem(handle_Connection, client);
                }
                catch (System.Exception ex) {
                    Log("EXCEPTION in listen: " + ex);
                    break;
                }
            }
            Log("stop listen");
        }

        internal void  stop()
        {
            if (!is_Running())
                return;

            bool    stop_ok = false;

            // 'sw1' is sent only if the solver is running and has set process_ready_; stop_ok
            // records whether the control file was written.
            if (solver_.is_Running_() && solver_.process_ready_) {
                stop_ok = solver_.sw_("sw1");
            }

            listener_.Stop();
            // After Stop, the listen loop gets up to 15 s to exit before its thread is aborted.
            listen_thread_.Join(15000);
            if (listen_thread_.IsAlive) 
                listen_thread_.Abort();
            listen_thread_ = null;

            // If 'sw1' was written, the solver gets up to 15 s to exit by itself before the Kill
            // below.
            if (stop_ok)
                solver_.wait_For_Exit_(15000);

            if (solver_.is_Running_())
                solver_.abort_();

            // reset_ runs only once the process is gone, so a process that survives Kill keeps its
            // tracked state.
            if (!solver_.is_Running_())
                solver_.reset_();

            Log("stop server");
        }

        internal bool  is_Running()
        {
            // Needs both no start error and a live listener thread. After a listener failure the
            // thread has ended, and is_error_ stays true until the next start.
            return !is_error_ && listen_thread_ != null && listen_thread_.IsAlive;
        }

        internal bool  is_Error()
        {
            return is_error_;
        }

        private    void handle_Connection(object param)
        {
            HttpListenerContext client = (HttpListenerContext)param;
            try { 
                // The status defaults to 500, so an exception that escapes the handler is reported
                // as a server error. The finally block closes the response whether or not the
                // handler throws.
                client.Response.StatusCode = 500;
                handle_Connection_Impl(client);
            }
            finally {
                client.Response.Close();
                if (client.Response.StatusCode != 200)
                    Log("http close, status="+client.Response.StatusCode);
            }
        }

        private    void handle_Connection_Impl(HttpListenerContext client)
        {
            string  url = client.Request.RawUrl;
            // Any path outside /k-runner/ gets 403.
            if (!url.StartsWith(k_runner)) { 
                client.Response.StatusCode = 403;
                return;
            }
            string  cmd = url.Substring(k_runner.Length);
            string  args = "";
            // Example: /k-runner/cmd?x=1 gives cmd 'cmd' and args 'x=1'. A '?' at index 0 is not
            // split off and stays in cmd.
            int idx = cmd.IndexOf('?');
            if (idx > 0) {
                args = cmd.Substring(idx+1);
                cmd = cmd.Substring(0, idx);
            }

            Log("handle: " + cmd);

            Handler_Abstract    h;

            try {
                // An unknown command makes the dictionary indexer throw, which is answered with
                // 501. Each request gets a new handler instance, so no handler object is shared
                // between requests.
                h = (Handler_Abstract)Activator.CreateInstance(handler_[cmd]);
            }
            catch (System.Exception ex) {
                Log("EXCEPTION: type " + cmd + " not found, " + ex);
                client.Response.StatusCode = 501;
                return;
            }

            try {
                h.handle(this, cmd, args, client);
            }
            catch (System.Exception ex) {
                Log("EXCEPTION: crash in " + cmd + ", " + ex);
                client.Response.StatusCode = 500;
            }
        }

        public static   long save_File(string dst, Stream in_stream)
        {
            string  dst_dir = Path.GetDirectoryName(dst);
            if (!Directory.Exists(dst_dir)) {
                Directory.CreateDirectory(dst_dir);
            }

            // Reads the length prefix with Util.read_Long, then copies the rest of the stream into
            // dst. Each byte is XOR-ed with one byte of the token, chosen by the byte's file
            // offset modulo 8 and counted from the least significant byte; for example, offset 9
            // uses bits 8 to 15. If the prefix is zero or less, no file is written and the prefix
            // is returned.
            long    file_size = Util.read_Long(in_stream);
            if (file_size > 0) {
                ulong   token = K_server.Instance.token_;
                int     count;
                long    file_pos = 0;
                byte[]  buf = new byte[1024 * 1024];
                using (FileStream fs = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.Read)) {
                    while ((count = in_stream.Read(buf, 0, buf.Length)) > 0) {
                        //xor crypt
                        for (int n = 0; n < count; ++n) {
                            byte    b = (byte)((token >> ((int)((file_pos + n) & 7) * 8)) & 0xff);
                            buf[n] = (byte)(buf[n] ^ b);
                        }

                        fs.Write(buf, 0, count);
                        file_pos += count;
                    }
                }

                // The check runs after the whole stream has been read, so any difference between
                // the bytes received and the prefix throws.
                if (file_size != file_pos)
                    throw new System.Exception("Bad file size "+file_pos+", expected "+file_size);
            }
            return file_size;
        }

        // called in worker thread while handling download
        public static void upload_File_LZ4(string fname, HttpListenerResponse response)
        {
            // The share flags let other processes keep writing, renaming or deleting the file
            // while it is sent. The length sent is the length read when the file was opened.
            using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read|FileShare.Write|FileShare.Delete)) {
                long    fs_length = fs.Length;

                response.StatusCode = 200;
                response.ContentType = "binary";
                using (Stream output = response.OutputStream) {
                    // IsolateInnerStream leaves the response stream open when the compressor is
                    // disposed; the outer using closes the response stream instead.
                    using (LZ4Stream compressor = new LZ4Stream(output, LZ4StreamMode.Compress, LZ4StreamFlags.IsolateInnerStream, 4 * 1024 * 1024)) {
                        // The length prefix is written inside the compressed stream, ahead of the
                        // file data.
                        Util.write_Long(compressor, fs_length);
                        if (fs_length > 0) {
                            byte[]  ba = new byte[4 * 1024 * 1024];
                            int     n = 0;
                            while ((n = fs.Read(ba, 0, ba.Length)) != 0) {
                                compressor.Write(ba, 0, n);
                            }
                        }
                    }
                }
            }
        }
        
        private    void         Log(string s)
        {
            K_server.Instance.Log(s);
        }

        /// <summary>
        /// This value must start and end with '/'. It is both the end of the listener prefix and
        /// the RawUrl prefix that is stripped to get the command.
        /// </summary>
        const string        k_runner = "/k-runner/";

        Dictionary<string, System.Type>   handler_ = new Dictionary<string, System.Type>();

        /// <summary>
        /// The listener thread writes this flag and the caller's thread reads it in start and
        /// is_Running, which is why it is volatile.
        /// </summary>
        volatile bool           is_error_;
        ManualResetEvent        ready_event_ = new ManualResetEvent(false);

    };
    
};
