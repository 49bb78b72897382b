/*
 * Starts or restarts a job. It clears the job's pause flag and decides whether the client must
 * upload the k-file first. If so, it sets FLAG_UPLOAD and FLAG_RESTART and returns need_upload_ =
 * 1. The state is saved under the job lock, then pump is called.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace K_server.handler {
	class Handler_Run : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			Response resp = new Response();

			try {
				var req = JsonConvert.DeserializeObject<Request_SJ>(json_s);
				handle_Ex(server, cmd, req, client, resp);

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, string cmd, Request_SJ req, HttpListenerContext client, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				// A zero time on both sides means neither the client nor the server has a k-file,
				// so there is nothing to run.
				if (req.job_.client_k_utc_time_ == 0 && job_i.server_k_utc_time_ == 0) {
					Log("no k-file: " + job_i.server_k_file_);

					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NO_FILE + job_i.server_k_file_;

					return;
				}

				// Both run and restart resume a paused job.
				job_i.server_flags_ &= ~Job.FLAG_PAUSE;

				if (Request_Common.RESTART == cmd) {
					job_i.server_solver_state_ = Job.WAIT;
					
					// The client's copy is newer; for example, server time 100 against client time
					// 200 asks for an upload. Zeroing the server time marks the stored file as
					// absent until the new one arrives.
					if (job_i.server_k_utc_time_ < req.job_.client_k_utc_time_) {
						Log("restart, need upload: " + req.job_.name_);

						// the old k-file is not run while the newer one is on its way
						job_i.server_k_utc_time_ = 0;
						job_i.server_flags_ |= Job.FLAG_RESTART | Job.FLAG_UPLOAD;
						res.need_upload_ = 1;
					} else {
						Log("restart: " + req.job_.name_);

						job_i.server_flags_ |= Job.FLAG_RESTART;
					}

				} else {
					// A plain run with no server copy works like a restart that needs an upload.
					if (job_i.server_k_utc_time_ == 0) {
						Log("run, need upload: " + req.job_.name_);

						job_i.server_solver_state_ = Job.WAIT;

						job_i.server_flags_ |= Job.FLAG_RESTART | Job.FLAG_UPLOAD;
						res.need_upload_ = 1;
					} else if (job_i.server_solver_state_ == Job.WAIT) {
						Log("ready to run: " + req.job_.name_);
					}
				}

				server.job_.save_();
			}

			// pump runs after the lock is released, so it sees the saved state.
			K_server.Instance.pump();
			res.res_ = Response.OK;
		}
	}
}
