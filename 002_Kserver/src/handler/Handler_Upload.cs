/*
 * Receives a job's k-file as an LZ4 stream: a JSON header, then the file content. It works in
 * three steps. First, under the job lock, it checks that an upload is expected and clears the
 * recorded file info. Next, it writes the file without holding the lock. Last, under the lock
 * again, it records the new time and size and flags the job to restart with the uploaded file.
 * Exceptions become EXCEPTION results, and pump runs afterwards.
 */
using common;
using LZ4;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace K_server.handler {
	class Handler_Upload : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			Response resp = new Response();

			try {
				using (var in_s = client.Request.InputStream) {
					using (var lz4_s = new LZ4Stream(in_s, LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						var json_s = Util.read_String(lz4_s);
						Log("upload, json='" + json_s + "'");

						var req = JsonConvert.DeserializeObject<Request_Upload>(json_s);

						handle_Ex(server, req, client, lz4_s, resp);
					}
				}

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);

			K_server.Instance.pump();
		}

		private void handle_Ex(MyWebServer server, Request_Upload req, HttpListenerContext client, Stream in_stream, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			string fname;

			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				// Uploads are accepted only while FLAG_UPLOAD is set, for example after Run asked
				// for one; otherwise a warning is returned.
				if ((job_i.server_flags_ & Job.FLAG_UPLOAD) == 0) {
					res.res_ = Response.WARNING;
					res.msg_ = Response.JOB_IS_ALREADY_UPLOADED;

					return;
				}

				// The stored time, size and FLAG_USE_UPLOADED are cleared and saved before
				// writing. While the file is incomplete, the job does not describe it as present.
				job_i.server_k_utc_time_ = 0;
				job_i.server_k_size_     = 0;
				job_i.server_flags_     &= ~Job.FLAG_USE_UPLOADED;

				fname = job_i.server_upload_file_;

				server.job_.save_();
			}

			// The save runs outside the lock, so other handlers are not blocked during the
			// transfer.
			var fsize = MyWebServer.save_File(fname, in_stream);
			Log("file size=" + fsize);

			// The file's timestamp is set to the client's k-file time, which matches the
			// server_k_utc_time_ recorded below.
			Util.Set_File_Time_UTC(fname, req.k_utc_time_);

			lock (server.job_.item_) {
				// The job is looked up again because the lock was released during the save and the
				// job may no longer exist.
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				job_i.server_k_utc_time_ = req.k_utc_time_;
				job_i.server_k_size_     = fsize;
				// The upload is now complete: FLAG_UPLOAD is cleared, and FLAG_RESTART with
				// FLAG_USE_UPLOADED tells the job to run the new file.
				job_i.server_flags_     &= ~Job.FLAG_UPLOAD;
				job_i.server_flags_     |= Job.FLAG_USE_UPLOADED | Job.FLAG_RESTART;

				server.job_.save_();
			}

			res.res_ = Response.OK;
		}
	}
}
