/*
 * Renames a job: it copies the request's name and description onto the stored job and saves the
 * queue. Both user and job must exist; otherwise an ERROR result is returned.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace K_server.handler {
	class Handler_Rename : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			Response resp = new Response();

			try {
				var req = JsonConvert.DeserializeObject<Request_SJ>(json_s);
				handle_Ex(server, req, client, resp);

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, Request_SJ req, HttpListenerContext client, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			// The lookup, the field updates and save_ share one lock, so the saved queue contains
			// both new values together.
			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				// Both fields are overwritten with whatever the request holds, including empty
				// values; there is no partial update.
				job_i.name_ = req.job_.name_;
				job_i.description_ = req.job_.description_;

				server.job_.save_();
			}

			res.res_ = Response.OK;
		}
	}
}
