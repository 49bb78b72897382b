/*
 * When the run response is OK and the server sets need_upload_, the job gets FLAG_UPLOAD. Failures
 * only log the message.
 */
using common;
namespace K_client.handler {
	internal class Handler_Run :Handler_Abstract {

		public override void handle(MyWebClient client, transaction.Transaction t) {
			Log("res=" + t.res_.res_);
			if (t.res_.res_ == Response.OK) {
				var request = t.req_ as Request_SJ;
				if (0!= t.res_.need_upload_) {
					// при upload in_queue
					request.job_.client_flags_ |= Job.FLAG_UPLOAD;
				}
			} else {
				Log(t.res_.msg_);
			}
		}
	}
}
