/*
 * Adds a job sent by a client to the queue. The JSON body becomes a Request_SJ. An unknown login
 * gets an error response, and a job whose login and uuid are already queued is acknowledged
 * without change. A new job gets its own folder under the user's directory before it is queued.
 * Any exception becomes an EXCEPTION response carrying its message, and a response is written in
 * every case.
 */
namespace K_server.handler
{
    using System.IO;
    using System.Net;

    using Newtonsoft.Json;

    using common;

    class Handler_Add : Handler_Abstract {
        public override void handle(MyWebServer server, string cmd, string args, HttpListenerContext client)
        {
            string  body = read_Json(client);

            Response    r = new Response();
            try {
                Request_SJ req = JsonConvert.DeserializeObject<Request_SJ>(body);
                handle_Ex(server, req, client, r);
            }
            catch (System.Exception ex) {
                r.res_ = Response.EXCEPTION;
                r.msg_ = ex.Message;
            }

            write_Response(r, server, client);
        }

        private     void handle_Ex(MyWebServer server, Request_SJ req, HttpListenerContext client, Response res)
        {
            KUser   u = server.users_.find(req.login_);
            if (u == null) {
                res.res_ = Response.ERROR;
                res.msg_ = Response.USER_NOT_FOUND;
                return;
            }

            // Resubmitting the same login and uuid still returns OK and leaves the queue
            // unchanged.
            if (server.job_.have_Job(req.job_.login_, req.job_.uuid_)) {
                Log("dup: " + req.job_.name_);
                // ignore dup
            }
            else {
                init_Job(req.job_, server, req, client, u);

                server.job_.add(req.job_, req.job_.client_order_);
                K_server.Instance.pump();
            }

            res.res_ = Response.OK;
        }

        private void init_Job(Job job, MyWebServer server, Request_SJ req, HttpListenerContext client, KUser user)
        {
            string  k_file = Path.GetFileName(job.server_k_file_);
            string  jdir = Path.Combine(server.workdir_, user.uid_);
            string  folder = Path.ChangeExtension(k_file, job.uuid_);
            string  fp = Path.Combine(jdir, folder);
            // Rejects a folder that would not sit directly inside jdir, such as one produced by a
            // uuid containing separators or '..'.
            if (Path.GetDirectoryName(Path.GetFullPath(fp)) != Path.GetFullPath(jdir)) {
                throw new IOException("job folder '" + folder + "' is not in '" + jdir + "'");
            }
            if (!Directory.Exists(fp)) {
                Directory.CreateDirectory(fp);
            }

            // The LOCAL_TEST file is created only once, and its UTC time from
            // Util.Get_File_Time_UTC is stored in the job.
            string  test_fname = Path.Combine(fp, Job.LOCAL_TEST);
            if (!File.Exists(test_fname)) {
                using (File.Create(test_fname)) {
                }
            }
            job.server_test_time_ = Util.Get_File_Time_UTC(test_fname);

            // The paths are rewritten to server-side locations, and FLAG_UPLOAD and WAIT are set
            // before add, so the job enters the queue in that state.
            job.server_k_file_ = Path.Combine(fp, k_file);
            job.server_upload_file_ = Path.ChangeExtension(job.server_k_file_, ".upload");
            job.server_flags_ |= Job.FLAG_UPLOAD;
            job.server_solver_state_ = Job.WAIT;
        }
    };
};
