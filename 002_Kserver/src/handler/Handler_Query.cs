/*
 * Answers a query about one job's files with a list of name, UTC time and size entries. QUERY_K
 * returns the job's k-file itself, after refreshing the job's server info. The other commands list
 * files in the k-file's directory: message files for QUERY_MESSAG and result files otherwise. The
 * job is read under the job lock, but the directory scan runs after the lock is released.
 */
using common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace K_server.handler {
	class Handler_Query : Handler_Abstract {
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

			// dir_path stays null for QUERY_K, and that is what skips the directory scan below.
			string dir_path = null;

			lock (server.job_.item_) {
				var job_i = server.job_.find_(req.job_.login_, req.job_.uuid_);
				if (job_i == null) {
					res.res_ = Response.ERROR;
					res.msg_ = Response.JOB_NOT_FOUND;

					return;
				}

				res.file_ = new List<JobFile>();

				if (Request_Common.QUERY_K == cmd) {
					JobFile f = new JobFile();

					// The job's server-side k-file info is refreshed first, so the name, time and
					// size copied below are current.
					JobQueue.update_Job_Server_Info_(job_i);

					f.fname_ = job_i.server_k_file_;
					f.ftime_ = job_i.server_k_utc_time_;
					f.fsize_ = job_i.server_k_size_;

					res.file_.Add(f);

				} else {
					// Only the directory path leaves the lock; the listing needs nothing else from
					// the job.
					dir_path = Path.GetDirectoryName(job_i.server_k_file_);
				}
			}
			if (dir_path != null) {
				if (Request_Common.QUERY_MESSAG == cmd) {
					build_Messag_List(dir_path, res);
				} else {
					build_Result_List(dir_path, res);
				}

				// Sorts by ascending size. Math.Sign reduces the size difference to -1, 0 or 1;
				// for sizes 10 and 3 it gives 1, so the 3-byte file comes first.
				res.file_.Sort((JobFile x, JobFile y) => Math.Sign(x.fsize_ - y.fsize_));
			}

			res.res_ = Response.OK;
		}

		private void build_Messag_List(string dir, Response res) {
			// Lists only the files in dir that match the mes*. pattern; each gets its time and
			// size from Util.
			var fnames = Directory.GetFiles(dir, "mes*.");

			foreach (var fname in fnames) {
				JobFile f = new JobFile();

				f.fname_ = fname;
				f.ftime_ = Util.Get_File_Time_UTC(fname);
				f.fsize_ = Util.Get_File_Size(fname);

				res.file_.Add(f);
			}
		}

		/// <summary>
		/// Builds the result list from two scans of dir: files matching the *. pattern, then every
		/// *.rst file, appended in that order.
		/// </summary>
		private void build_Result_List(string dir, Response res) {
			var fnames = Directory.GetFiles(dir, "*.");

			foreach (var fname in fnames) {
				// The d3dump check lowercases the name first, so the prefix is excluded in any
				// letter case.
				if (!Path.GetFileName(fname).ToLowerInvariant().StartsWith("d3dump")) {
					JobFile f = new JobFile();

					f.fname_ = fname;
					f.ftime_ = Util.Get_File_Time_UTC(fname);
					f.fsize_ = Util.Get_File_Size(fname);

					res.file_.Add(f);
				}
			}

			fnames = Directory.GetFiles(dir, "*.rst");

			foreach (var fname in fnames) {
				JobFile f = new JobFile();

				f.fname_ = fname;
				f.ftime_ = Util.Get_File_Time_UTC(fname);
				f.fsize_ = Util.Get_File_Size(fname);

				res.file_.Add(f);
			}
		}
	}
}
