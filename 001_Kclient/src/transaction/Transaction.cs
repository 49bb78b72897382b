/*
 * Runs one client request against the server over HTTP on a thread-pool thread. execute serializes
 * the request to JSON once and decides whether a file must follow it. upload_Request posts the
 * LZ4-compressed JSON, or hands off to upload_File, and read_Response decodes the reply into res_.
 * Each outcome goes to K_client through on_Request_Complete or on_Request_Error, which can use
 * can_Retry and do_Retry. stop sets a volatile flag that the worker checks between steps, and
 * in_thread_ tells whether a worker may still be running.
 */
using common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using SharedLib;
namespace K_client.transaction {
	// транза для одного запроса клиента
	public class Transaction {
		// максимальное кол-во попыток повторить запрос
		public static int MAX_RETRIES = 4;
		// параметры
		private string host_;
		private ushort port_;
		// запрос
		public Request_Common req_;
		/// <summary>
		/// Built once in execute and sent unchanged by every retry, so later changes to req_, such
		/// as retries_ in do_Retry, are not sent.
		/// </summary>
		private string json_;	// req -> string
		// имя файла для загрузки, если надо
		private string file_to_upload_;	
		// ответ
		public Response res_;
		// пауза после ошибки
		public bool wait_retry_;
		// останов
		private volatile int stop_signal_;
		// идёт выполнение
		private bool in_thread_;

		// get name - имя запроса
		public string get_Name() { return req_.name_; }

		/// <summary>
		/// Host and port are copied from settings here, so changing the settings later does not
		/// affect this transaction.
		/// </summary>
		public Transaction(Request_Common req) {
			host_ = K_client.Instance.settings_.host;
            port_ = K_client.Instance.settings_.port;
			req_ = req;
		}
		// запуск выполнения
		public void execute() {
			json_ = JsonConvert.SerializeObject(req_);
			file_to_upload_ = null;
			var ru = req_ as Request_Upload;
			if (null != ru) {
				var job = ru.job_;
				file_to_upload_ = job.k_file_; // from request
				// This puts retries_ at MAX_RETRIES, so can_Retry refuses to retry uploads. It
				// happens after serialization, so the sent JSON keeps the earlier value.
				ru.retries_ = MAX_RETRIES;
			}
			var rd = req_ as Request_Debug;
			if (null != rd) {
				rd.retries_ = MAX_RETRIES;
				if (rd.name_ == Request_Common.TEST_UPLOAD) {
					file_to_upload_ = rd.file_name_; // from request
				}
			}
			// можно останаливать
			in_thread_ = true;
			// in_thread_ is set before queuing, so a stop that comes right after execute sets the
			// flag instead of reporting the transaction as finished.
			ThreadPool.QueueUserWorkItem(upload_Request, this);
		}
		private void upload_Request(object param) {
			// Requests that carry a file skip this path. upload_File sends the JSON and the file
			// in one body.
			if (null != file_to_upload_) {
				upload_File();
				return;
			}
			var name = get_Name();
			var url = "http://" + host_ + ":" + port_.ToString() + "/k-runner/" + name;
			try {
				var web_request = WebRequest.Create(url);
				web_request.Method = "POST";
				web_request.ContentType = "binary";
				// Disposing the LZ4 stream flushes the compressed JSON before the request stream
				// closes and the response is read.
				using (var ws = web_request.GetRequestStream()) {
					using (var cs = new LZ4.LZ4Stream(ws, LZ4.LZ4StreamMode.Compress, LZ4.LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						Util.write_String(cs, json_);
					}
				}
				test_Aborted();
				read_Response(web_request);
			}
			catch (WebException e) {
				var response = e.Response as HttpWebResponse;
				// The HTTP status, or 0 when no response came back, lets can_Retry refuse codes
				// 500 and 501.
				K_client.Instance.on_Request_Error(this, "EXCEPTION in " + name + ": " + e.Message, response != null ? (int)response.StatusCode : 0);
				return;
			}
			catch (Exception e) {
				K_client.Instance.on_Request_Error(this, "EXCEPTION in " + name + ": " + e.Message, 0);
				return;
			}
			// Reached only after read_Response succeeded, so res_ holds the decoded server reply.
			K_client.Instance.on_Request_Complete(this, Response.OK, 0);
		}
		private void upload_File() {
			var name = get_Name();
			var url = "http://" + host_ + ":" + port_.ToString() + "/k-runner/" + name;
			var key_token = Util.Get_Token();
			try {
				var web_request = (HttpWebRequest)WebRequest.Create(url);
				web_request.Method = "POST";
				web_request.ContentType = "binary";
				// Reading and writing the stream may take up to 4 hours (4*3600*1000 ms). Getting
				// the stream or the response may take up to 10 minutes.
				web_request.ReadWriteTimeout = 4 * 3600 * 1000;
				web_request.Timeout = 600 * 1000;
				web_request.Proxy = null; // avoid about 20 second delay on start query
				using (var ws = web_request.GetRequestStream()) {
					using (var cs = new LZ4.LZ4Stream(ws, LZ4.LZ4StreamMode.Compress, LZ4.LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						Util.write_String(cs, json_);
						test_Aborted();
						// Body layout inside one LZ4 stream: the JSON string, then the file length
						// as a long, then the file bytes.
						using (FileStream fs = new FileStream(file_to_upload_, FileMode.Open, FileAccess.Read, FileShare.Read)) {
							var length = fs.Length;
							Log("file size=" + length.ToString());
							// The length goes first so the server knows how many bytes follow. A
							// zero-length file sends only this header.
							Util.write_Long(cs, length);
							if (0 < length) {
								var percent = 0;
								long pos = 0;
								var data = new byte[1024 * 1024];
								int n;
								while (0 < (n = fs.Read(data, 0, data.Length))) {
									// xor - шифруем файл
									for (int k = 0; k < n; k++) {
										// Each byte is XORed with one byte of key_token, chosen by
										// its file offset modulo 8, lowest byte first. For
										// example, offset 10 gives 10&7=2, a shift of 16, so the
										// third byte of the token is used.
										byte t = (byte)(key_token >> (int)((pos + k) & 7) * 8 & 255U);
										data[k] ^= t;
									}
									cs.Write(data, 0, n);
									pos += n;
									test_Aborted();
									// Percent is pos*100/length. For example, 3 MiB sent of 10 MiB
									// gives 30. Progress is reported only when this integer
									// changes.
									int p = (int)(pos * 100 / length);
									if (p != percent) {
										percent = p;
										K_client.Instance.update_Upload_Progress(percent);
									}
								}
							}
						}
					}
				}
				read_Response(web_request);
			}
			catch (WebException e) {
				var response = e.Response as HttpWebResponse;
				K_client.Instance.on_Request_Error(this, "EXCEPTION in " + name + ": " + e.Message, response != null ? (int)response.StatusCode : 0);
				return;
			}
			catch (Exception e) {
				K_client.Instance.on_Request_Error(this, "EXCEPTION in " + name + ": " + e.Message, 0);
				return;
			}
			K_client.Instance.on_Request_Complete(this, Response.OK, 0);
		}
		private void test_Aborted() {
			if (stop_signal_ != 0) {
				throw new Exception("stop");
			}
		}

		private void read_Response(WebRequest web_request) {
			using (HttpWebResponse response = (HttpWebResponse)web_request.GetResponse()) {
				// GetResponse already throws WebException for error codes, so this rejects the
				// remaining non-200 statuses, such as 204.
				if(response.StatusCode != HttpStatusCode.OK) {
					throw new Exception("response status = " + response.StatusCode.ToString());
				}
				using (var rs = response.GetResponseStream()) {
					using (var cs = new LZ4.LZ4Stream(rs, LZ4.LZ4StreamMode.Decompress, LZ4.LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						var json = Util.read_String(cs);
						Log("recv: '" + make_Short(json) + "'");
						res_ = JsonConvert.DeserializeObject<Response>(json);
					}
				}
			}
		}
		/// <summary>
		/// Keeps log lines short. A 300-character reply logs its first 256 characters followed by
		/// "...".
		/// </summary>
		private static string make_Short(string s) {
			if(s.Length <= 256) {
				return s;
			}
			return s.Substring(0, 256) + "...";
		}
		private static string read_Text(Stream inStream) {
			using (var r = new StreamReader(inStream, Encoding.UTF8)) {
				return r.ReadToEnd();
			}
		}

		protected void Log(string s) { K_client.Instance.Log(s); }
		// сделать повтор запроса
		public void do_Retry() {
			wait_retry_ = false;
			// retries_ grows by one per retry, and can_Retry stops once it reaches MAX_RETRIES. A
			// request starting at 0 gets at most 4 retries.
			req_.retries_++;
			// max_retries повышается, если удачное выполнение запроса
			Log(req_.retries_.ToString() + " retry transaction #" + req_.id_.ToString());
			// можно останаливать
			in_thread_ = true;
			ThreadPool.QueueUserWorkItem(upload_Request, this);
		}
		// можно ли повторять запрос при данной ошибке и на данном кол-ве попыток
		internal bool can_Retry(int code) {
			if (500 == code || 501 == code) {
				// внутренняя ошибка сервера - не повторять
				return false;
			}
			// A stop request also blocks retries, even when retries remain.
			return (req_.retries_ < MAX_RETRIES) && !is_Aborted();
		}
		// запросить останов
		internal bool stop() {
			// Returns true only when no worker is running, so the caller can treat the transaction
			// as finished. Otherwise it sets the flag and the worker stops at its next
			// test_Aborted check.
			if (in_thread_) {
				// первоначальный запуск или повтор
				stop_signal_ = 1;
				return false;
			} else {
				// выполнение закончилось
				return true;
			}
		}
		// выполнение закончилось
		internal void on_Finish() {
			// After this, stop returns true at once instead of setting the flag.
			in_thread_= false;
		}
		internal bool is_Aborted() {
			return stop_signal_ != 0;
		}
	}
}
