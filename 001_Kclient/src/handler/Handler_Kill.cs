/*
 * When the response is OK, each job folder listed in the request is deleted recursively on a
 * thread-pool thread, so handle returns at once. Any other result only logs its message.
 */
using common;
using System;
using System.IO;
using System.Threading;
namespace K_client.handler {
	internal class Handler_Kill : Handler_Abstract {

		public override void handle(MyWebClient client, transaction.Transaction t) {
			Log("res=" + t.res_.res_);
			if (t.res_.res_ == Response.OK) {
				// убить локальные папки с задачами
				ThreadPool.QueueUserWorkItem(do_Kill, t.req_);
			} else {
				Log(t.res_.msg_);
			}
		}
		private void do_Kill(object param) {
			var request = param as Request_MJ;
			foreach(var j in request.job_list_) {
				kill_Job_Folder(j);
			}
		}
		private void kill_Job_Folder(Job job) {
			// Each failure is logged and swallowed here, so the remaining jobs in the list are
			// still deleted.
			try {
				var path = job.local_dir_;
				if(!Directory.Exists(path)) {
					return;
				}
				Log("delete: '" + path + "'");
				Directory.Delete(path, true);
			}
			catch(Exception e) {
				Log("EXCEPTION in kill job: " + e.Message);
			}
		}
	}
}
