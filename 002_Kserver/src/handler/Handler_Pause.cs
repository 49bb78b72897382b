/*
 * Pauses the jobs listed in a JSON request by passing FLAG_PAUSE and FLAG_UPLOAD to mark_Jobs for
 * the found user. It then calls pump and answers OK. Exceptions become EXCEPTION results.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace K_server.handler {
	class Handler_Pause : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			Response resp = new Response();

			try {
				var req = JsonConvert.DeserializeObject<Request_MJ>(json_s);
				handle_Ex(server, req, client, resp);

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, Request_MJ req, HttpListenerContext client, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			// Admin rights come from matching the request password against the server admin
			// password.
			server.job_.mark_Jobs(user_i, req.password_ == server.admin_password_, req.job_list_, Job.FLAG_PAUSE, Job.FLAG_UPLOAD);

			K_server.Instance.pump();
			res.res_ = Response.OK;
		}
	}
}
