/*
 * Handles login. It checks the client interface version, looks up the user and can register an
 * unknown user on request. It reports the user's uid and whether the password grants admin rights.
 * The outcome is written back as a Response.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Net;

namespace K_server.handler {
	class Handler_Login : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			var req = JsonConvert.DeserializeObject<Request_Login>(json_s);

			var resp = new Response();

			try {
				handle_Ex(server, req, client, resp);

			} catch (Exception ex) {
				resp.res_ = Response.EXCEPTION;
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, Request_Login req, HttpListenerContext client, Response res) {
			// A version mismatch stops here, before any user lookup. The message joins the server
			// label, the server version, the client label and the client's version.
			if (req.version_ != Response.INTERFACE_VERSION) {
				res.res_ = Response.WRONG_VERSION;
				res.msg_ = Response.SERVER_VERSION + Response.INTERFACE_VERSION + Response.CLIENT_VERSION + req.version_;

				return;
			}

			var user_i = server.users_.find(req.login_);

			// A missing user is registered only when register_new_ is non-zero.
			if (user_i == null && req.register_new_ != 0) {
				user_i = server.users_.register(req.login_);
			}

			if (user_i != null) {
				res.res_ = Response.OK;
				res.uid_ = user_i.uid_;
				res.is_admin_ = req.password_ == server.admin_password_ ? 1 : 0;

			} else if (req.register_new_ == 0) {
				res.res_ = Response.WARNING;
				res.msg_ = Response.USER_NOT_FOUND;

			} else {
				res.res_ = Response.ERROR;
				res.msg_ = Response.REGISTER_USER_FAILED;
			}
		}

	}
}
