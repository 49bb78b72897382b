/*
 * Applies a login response. On OK it stores the user id and admin flag on the client. Otherwise it
 * logs the message and may open the register dialog or the wrong-version dialog.
 */
namespace K_client.handler {
	internal class Handler_Login : Handler_Abstract {

		public override void handle(MyWebClient client, transaction.Transaction t) {
			Log("res=" + t.res_.res_);
			if (t.res_.res_ == common.Response.OK) {
				client.uid_ = t.res_.uid_;
				// Any nonzero is_admin_ value counts as admin.
				client.is_admin_ = t.res_.is_admin_ != 0;
				Log(client.uid_ + (client.is_admin_ ? " (admin)" : " (user)"));
			} else {
				Log(t.res_.msg_);
				if(t.res_.msg_ == common.Response.USER_NOT_FOUND) {
					K_client.Instance.show_Register_Dialog();
					return;
				}
				if(t.res_.res_ == common.Response.WRONG_VERSION) {
					K_client.Instance.show_Wrong_Version_Dialog(t.res_.msg_);
					return;
				}
			}
		}
	}
}
