/*
 * Sends a job file back to the client, LZ4-compressed. It answers 404 for an unknown user or job,
 * for a path outside the work directory, for a missing file, or when any exception occurs. The job
 * lookup, and the copy of the uploaded file when the job uses one, happen under a lock on
 * job_.item_. The transfer itself runs after that lock is released.
 */
namespace K_server.handler
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;

    using Newtonsoft.Json;

    using common;

    class Handler_Download : Handler_Abstract {
        public override void handle(MyWebServer server, string cmd, string args, HttpListenerContext client)
        {
            string  body = read_Json(client);

            try {
                Request_Download req = JsonConvert.DeserializeObject<Request_Download>(body);
                handle_Ex(server, req, client);
            }
            catch (System.Exception ex) {
                Log("EXCEPTION in Handler_Download: " + ex);
                client.Response.StatusCode = 404;
            }
        }

        private void    handle_Ex(MyWebServer server, Request_Download req, HttpListenerContext client)
        {
            KUser   u = server.users_.find(req.login_);
            if (u == null) {
                client.Response.StatusCode = 404;
                return;
            }

            string  fname = req.jf_.fname_;
            lock (server.job_.item_) {
                Job     job = server.job_.find_(req.job_.login_, req.job_.uuid_);
                if (job == null) {
                    client.Response.StatusCode = 404;
                    return;
                }

                // If the job is flagged to use its uploaded file and the requested name is its
                // input file, a copy of the upload with a .temp extension is sent instead.
                if (0 != (job.server_flags_ & Job.FLAG_USE_UPLOADED) &&
                    fname == job.server_k_file_
                ) {
                    // generated file must exist, download temp one...
                    fname = Path.ChangeExtension(job.server_k_file_, "temp");
                    File.Copy(job.server_upload_file_, fname, true);
                }
            }

            // The check comes after that substitution, so the path that is validated is the one
            // actually sent.
            if (!is_Inside_Dir(server.workdir_, fname)) {
                client.Response.StatusCode = 404;
                return;
            }

            if (!File.Exists(fname)) {
                client.Response.StatusCode = 404;
                return;
            }

            Stopwatch       sw = Stopwatch.StartNew();

            MyWebServer.upload_File_LZ4(fname, client.Response);

            Log("write "+fname+" in "+(sw.ElapsedMilliseconds * 0.001)+"s");
        }

        private static bool is_Inside_Dir(string dir, string fname)
        {
            // Adding a trailing separator keeps a sibling such as C:\work2 from matching the base
            // C:\work; the comparison ignores case.
            string  base_dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string  full = Path.GetFullPath(fname);
            return full.StartsWith(base_dir, StringComparison.OrdinalIgnoreCase);
        }
    };
};
