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
				resp.res_ = "EXCEPTION";
				resp.msg_ = ex.Message;
			}

			write_Response(resp, server, client);

			K_server.Instance.pump();
		}

		private void handle_Ex(MyWebServer server, Request_Upload req, HttpListenerContext client, Stream in_stream, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = "ERROR";
				res.msg_ = "user not found";

				return;
			}

			string fname;

			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = "ERROR";
					res.msg_ = "job not found";

					return;
				}

				if ((job_i.server_flags_ & 256u) == 0) {
					res.res_ = "WARNING";
					res.msg_ = "job is already uploaded";

					return;
				}

				job_i.server_k_utc_time_ = 0;
				job_i.server_k_size_     = 0;
				job_i.server_flags_     &= ~16u;

				fname = job_i.server_upload_file_;

				server.job_.save_();
			}

			var fsize = MyWebServer.save_File(fname, in_stream);
			Log("file size=" + fsize);

			Util.Set_File_Time_UTC(fname, req.k_utc_time_);

			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = "ERROR";
					res.msg_ = "job not found";

					return;
				}

				job_i.server_k_utc_time_ = req.k_utc_time_;
				job_i.server_k_size_     = fsize;
				job_i.server_flags_     &= ~256u;
				job_i.server_flags_     |= 16u | 8u;

				server.job_.save_();
			}

			res.res_ = "OK";
		}
	}
}
