/*
 * Handles a query response. When the result is OK and uid_ is not empty, it downloads the K file
 * for QUERY_K, or the result files for any other query name, for the request's job.
 */
using common;
namespace K_client.handler {
	// обработка отклика на запросы
	internal class Handler_Query : Handler_Abstract {

		public override void handle(MyWebClient client, transaction.Transaction t) {
			Log("res=" + t.res_.res_);
			if (t.res_.res_ == Response.OK) {
				if (client.uid_.Length <= 0) {
					return;
				}
				// res - Объект
				var request = t.req_ as Request_SJ;
				if(request.name_ == Request_Common.QUERY_K) {
					// - нужно скачать файл 
					client.download_K(request.job_, t.res_.file_);
				} else {
					// - нужно скачать файлы
					client.download_Results(request.job_, request.name_, t.res_.file_);
				}
			} else {
				Log(t.res_.msg_);
			}
		}
	}
}
