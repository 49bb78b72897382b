/*
 * Answers a refresh request with OK at once; only a request not sent by a timer sets the solver's
 * boost_refresh_ flag.
 */
using common;
using Newtonsoft.Json;
using System.Net;

namespace K_server.handler {
	class Handler_Refresh : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			string json_s = read_Json(client);
			var req = JsonConvert.DeserializeObject<Request_Common>(json_s);

			var resp = new Response();
			resp.res_ = Response.OK;

			write_Response(resp, server, client);

			// The flag is set after the response is written, so the client does not wait on it.
			if (req.by_timer_ == 0) {
				server.solver_.boost_refresh_ = true;
			}
		}
	}
}
