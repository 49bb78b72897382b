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
				resp.res_ = "EXCEPTION";
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);
		}

		private void handle_Ex(MyWebServer server, Request_Login req, HttpListenerContext client, Response res) {
			if (req.version_ != "1.6") {
				res.res_ = "WRONG_VERSION";
				res.msg_ = "server version: 1.6 != client version: " + req.version_;

				return;
			}

			var user_i = server.users_.find(req.login_);

			if (user_i == null && req.register_new_ != 0) {
				user_i = server.users_.register(req.login_);
			}

			if (user_i != null) {
				res.res_ = "OK";
				res.uid_ = user_i.uid_;
				res.is_admin_ = req.password_ == server.admin_password_ ? 1 : 0;

			} else if (req.register_new_ == 0) {
				res.res_ = "WARNING";
				res.msg_ = "user not found";

			} else {
				res.res_ = "ERROR";
				res.msg_ = "register user failed";
			}
		}

	}
}
