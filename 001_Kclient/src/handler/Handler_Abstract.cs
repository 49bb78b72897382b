/*
 * Base response handler that logs the result code and, when the result is not OK, the server
 * message.
 */
namespace K_client.handler {
	internal class Handler_Abstract {
		public virtual void handle(MyWebClient client, transaction.Transaction t) {
			Log("res=" + t.res_.res_);
			if (t.res_.res_ == common.Response.OK) {
			} else {
				Log(t.res_.msg_);
			}
		}
		protected void Log(string s) { K_client.Instance.Log(s); }
	}
}
