/*
 * Accepts an LZ4-compressed upload: a JSON header followed by file bytes. It saves the bytes under
 * the user's uid folder in the work directory. No job is involved; only the user must exist.
 */
using common;
using LZ4;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;

namespace K_server.handler {
	class Handler_TestUpload : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			Response resp = new Response();

			try {
				using (var in_s = client.Request.InputStream) {

					// The body is decompressed with a 1 MiB buffer. IsolateInnerStream is set
					// because the outer using already disposes the request stream.
					using (var lz4_s = new LZ4Stream(in_s, LZ4StreamMode.Decompress, LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						var json_s = Util.read_String(lz4_s);
						Log("test upload, json=" + json_s);

						var req = JsonConvert.DeserializeObject<Request_Debug>(json_s);

						// The JSON header has been read from lz4_s, so the rest of that stream is
						// what save_File writes.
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

		private void handle_Ex(MyWebServer server, Request_Debug req, HttpListenerContext client, Stream in_stream, Response res) {
			var user_i = server.users_.find(req.login_);
			if (user_i == null) {
				res.res_ = Response.ERROR;
				res.msg_ = Response.USER_NOT_FOUND;

				return;
			}

			var fname = Path.Combine(server.workdir_, user_i.uid_);
				   // GetFileName keeps only the last part of the client's name, so a path such as
				   // a/b/c.k becomes c.k in the uid folder.
				   fname = Path.Combine(fname, Path.GetFileName(req.file_name_));

			Log("save file to '" + fname + "'");


			var fsize = MyWebServer.save_File(fname, in_stream);

			Log("file size=" + fsize);

			res.res_ = Response.OK;
		}
	}
}
