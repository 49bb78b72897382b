/*
 * Serves a file from the server work directory, LZ4-compressed, for a query string such as
 * file=sub/x.k. A name that resolves outside the work directory, or to no file, gets a 404. Errors
 * are only logged, and pump is called in every case.
 */
using LZ4;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace K_server.handler {
	class Handler_TestDownload : Handler_Abstract {
		override public void handle(MyWebServer server, string cmd, string args, HttpListenerContext client) {
			try {
				Log("test download, args=" + args);

				handle_Ex(server, client, args);
			} catch (Exception ex) {
				Log("ERROR: " + ex.Message);
			}

			K_server.Instance.pump();
		}

		private void handle_Ex(MyWebServer server, HttpListenerContext client, string args) {
			// Only the first file=value pair counts. A pair with more than one '=' is skipped.
			// With no such pair, fname stays empty, Path.Combine yields the directory itself, and
			// File.Exists rejects it.
			var strs = args.Split('&');
			string fname = "";

			foreach (string str in strs) {
				var s2 = str.Split('=');

				if (s2.Length == 2 && s2[0] == "file") {
					fname = s2[1];
					break;
				}
			}

			fname = Path.Combine(server.workdir_, fname);
			Log("fname='" + fname + "'");

			if (!is_Inside(server.workdir_, fname) || !File.Exists(fname)) {
				client.Response.StatusCode = 404;
				return;
			}

			var st = Stopwatch.StartNew();

			MyWebServer.upload_File_LZ4(fname, client.Response);

			Log("write " + fname + " in " + (st.ElapsedMilliseconds * 0.001) + "s");
		}

		/// <summary>
		/// A trailing separator is added so that a sibling folder does not pass as inside. For
		/// example, the base C:\work\ does not prefix C:\work2\a. The comparison ignores case, and
		/// ".." parts are resolved by GetFullPath before the check.
		/// </summary>
		private static bool is_Inside(string dir, string path) {
			var base_full = Path.GetFullPath(Path.Combine(dir, "."))
					.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			var full = Path.GetFullPath(path);

			return full.StartsWith(base_full, StringComparison.OrdinalIgnoreCase);
		}
	}
}
