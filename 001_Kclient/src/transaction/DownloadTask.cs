using common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
namespace K_client.transaction {
	// Запрос на загрузку файлов задачи
	public class DownloadTask {
		// команда скачивания: Query, Query_K, Query_Messag
		public string cmd_;
		// локальный путь к каталогу в kdir
		public string dst_dir_;
		// относительный путь к каталогу задачи от корня директории
		public string sub_dir_;
		// задача
		public Job job_;
		// Список файлов на сервере, которые надо загрузить
		public List<JobFile> file_;
		// параметры
		private string host_;
		private ushort port_;
		private string server_share_;
		// запрос
		private Request_Download req_;
		// останов
		private volatile int stop_signal_;
		// идёт выполнение
		private bool in_thread_;
		// прогресс
		private long total_size_;
		private long download_size_;
		private long copy_size_;
		private int percent_;
		// для K-задач путь к K-файлу на сервере
		private string server_k_file_;
		// для K-задач путь к K-файлу у клиента
		private string client_k_file_;
		/// <summary>
		/// Host, port and share path are copied from the settings at creation, so later settings
		/// changes do not affect this task.
		/// </summary>
		public DownloadTask(Job job, string cmd, List<JobFile> file) {
			var settings = K_client.Instance.settings_;
			host_ = settings.host;
			port_ = settings.port;
			server_share_ = settings.net_path;
			// задача
			job_ = job;
			// команда
			cmd_ = cmd;
			// path -> key-dir
			dst_dir_ = job.local_dir_;
			sub_dir_ = job.sub_dir_;
			// для K-задач
			server_k_file_ = job.server_k_file_;
			client_k_file_ = job.k_file_;
			req_ = new Request_Download();
			req_.name_ = Request_Common.DOWNLOAD;
			req_.job_ = job;
			req_.login_ = settings.login;
			// файлы задачи, которые надо скачать
			file_ = file;
		}
		protected void Log(string s) { K_client.Instance.Log(s); }
		// запросить останов
		internal bool stop() {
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
			in_thread_ = false;
		}
		// запуск выполнения
		internal void execute() {
			// можно останаливать
			in_thread_ = true;
			ThreadPool.QueueUserWorkItem(download_Files, this);
		}
		/// <summary>
		/// Order matters. Stale local files are removed and up-to-date ones marked first, then the
		/// total is computed from unmarked files, then each file is fetched. Any exception ends the
		/// whole task and reports the failing file.
		/// </summary>
		private void download_Files(object param) {
			Log("task::start download '" + job_.name_+ "'");
			var sw = Stopwatch.StartNew();
			// Query может быть нескольких файлов
			switch(cmd_) {
			case Request_Common.QUERY: prepare_Results(); break;
			case Request_Common.QUERY_MESSAG: prepare_Messag(); break;
			}
			prepare_Progress();
			// Checked once per task. When the share is empty or unreachable, every file goes
			// through HTTP.
			var can_use_net = server_share_.Length > 0 && Directory.Exists(server_share_);
			foreach (var f in file_) {
				try {
					if (f.mark_) {
						// перед запуском обработка удалила старый результат
						continue;
					}
					test_Aborted();
					// может скопировать файл ?
					bool ok = can_use_net && net_Copy_File2(f);
					if (!ok) {
						// ... нет файла на сервере или пустой server_share
						web_Load_File(f);
					}
				} catch(Exception e) {
					K_client.Instance.on_Download_Finish(this, "EXCEPTION in download: " + e.Message, f);
					return;
				}
				
			}
			K_client.Instance.on_Download_Finish(this, Response.OK, null);
			Log("task::finish download '" + job_.name_ + "', in " + (sw.ElapsedMilliseconds * 0.001).ToString() + "s");
		}
		private void prepare_Results() {
			// "*." takes files with no extension; .rst files are handled by the second pass.
			var f1 = Directory.GetFiles(dst_dir_, "*.");
			prepare_File_List(f1);
			var f2 = Directory.GetFiles(dst_dir_, "*.rst");
			prepare_File_List(f2);
		}
		private void prepare_Messag() {
			var f2 = Directory.GetFiles(dst_dir_, "mes*.");
			prepare_File_List(f2);
		}
		/// <summary>
		/// Local files missing from the server list are deleted. Files matching in both UTC time
		/// and size are marked and skipped; the rest are deleted and fetched again. An error on one
		/// file is ignored so the others are still checked.
		/// </summary>
		private void prepare_File_List(string[] file_list) {
			foreach(var f1 in file_list) {
				try {
					var jf = find_File(f1);
					if(null == jf) {
						File.Delete(f1);
						continue;
					}
					if (jf.ftime_ == Util.Get_File_Time_UTC(f1) &&
						jf.fsize_ == Util.Get_File_Size(f1)) {
						// ok ... не надо загружать
						jf.mark_ = true;
					} else {
						// удалить обрабатываемый или остаток plan
						File.Delete(f1);
					}
				}
				catch(Exception) {
				}
			}
		}
		/// <summary>
		/// Only base names are compared, ignoring case. The first match wins, and null means the
		/// server does not list the file.
		/// </summary>
		private JobFile find_File(string file) {
			foreach (var j in file_) {
				if (Path.GetFileName(j.fname_).ToLowerInvariant() ==
					Path.GetFileName(file).ToLowerInvariant()) {
					return j;
				}
			}
			return null;
		} 
		/// <summary>
		/// Marked files are excluded, so the percentage covers only bytes actually transferred.
		/// </summary>
		private void prepare_Progress() {
			total_size_ = 0;
			foreach(var f in file_) {
				if (!f.mark_) {
					total_size_ += f.fsize_;
				}
			}
		}
		// загрузка http - POST request
		private void web_Load_File(JobFile jf) {
			var sw = Stopwatch.StartNew();
			var url = "http://" + host_ + ":" + port_.ToString() + "/k-runner/" + req_.name_;
			req_.jf_ = jf;
			var json = Newtonsoft.Json.JsonConvert.SerializeObject(req_);
			Log(url);
			var web_request = (HttpWebRequest)WebRequest.Create(url);
			web_request.Method = "POST";
			web_request.ContentType = "binary";
			web_request.ReadWriteTimeout = 86400 * 1000;
			web_request.Timeout = 600 * 1000;
			web_request.Proxy = null; // avoid about 20 second delay on start query
			// старт выгрузки
			using (var ws = web_request.GetRequestStream()) {
				using (var cs = new LZ4.LZ4Stream(ws, LZ4.LZ4StreamMode.Compress, LZ4.LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
					Util.write_String(cs, json);
				}
			}
			var base_name = Path.GetFileName(jf.fname_);
			var dst = Path.Combine(dst_dir_, base_name);
			var tmp = Path.ChangeExtension(dst, "temp");
			try {
				web_Read_File_LZ4(web_request, jf, dst, tmp);
			} 
			catch(WebException e) {
				var response = e.Response as HttpWebResponse;
				if (null != response && HttpStatusCode.NotFound == response.StatusCode) {
					file_Not_Found(jf);
					return;
				}
				if (File.Exists(tmp)) {
					File.Delete(tmp);
				}
				throw;

			}
			catch(Exception) {
				if (File.Exists(tmp)) {
					File.Delete(tmp);
				}
				throw;
			}
			Log("load " + dst + " in " + (sw.ElapsedMilliseconds * 0.001).ToString() + "s");
		}
		private void file_Not_Found(JobFile jf) {
			test_Aborted();
			Log("WARNING: file not found '" + jf.fname_ + "'");
			total_size_ -= jf.fsize_;
			update_Progress();
		}
		/// <summary>
		/// The stream starts with a long holding the file size. If it differs from the listed size,
		/// the total is corrected; for example, listed 100 and sent 150 makes the total grow by 50.
		/// The byte count actually read corrects it again afterwards.
		/// </summary>
		private void web_Read_File_LZ4(HttpWebRequest web_request, JobFile jf, string dst, string tmp) {
			using (var response = (HttpWebResponse)web_request.GetResponse()) {
				if (response.StatusCode != HttpStatusCode.OK) {
					if (HttpStatusCode.NotFound == response.StatusCode) {
						file_Not_Found(jf);
						return;
					}
					throw new Exception("respose status = " + response.StatusCode.ToString());
				}
				using (var rs = response.GetResponseStream()) {
					using (var cs = new LZ4.LZ4Stream(rs, LZ4.LZ4StreamMode.Decompress, LZ4.LZ4StreamFlags.IsolateInnerStream, 1024 * 1024)) {
						// размер загружаемого файла
						var sz = Util.read_Long(cs);
						if(sz != jf.fsize_) {
							// скорректировать общий размер - файл может страто или уменьшился
							total_size_ += sz;
							total_size_ -= jf.fsize_;
							jf.fsize_ = sz;
						}
						// файл может уменьшиться
						long len = 0;
						using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read)) {
							var data = new byte[4 * 1024 * 1024];
							int n;
							while (0 < (n = cs.Read(data, 0, data.Length))) {
								fs.Write(data, 0, n);
								// прогресс
								len += n;
								download_size_ += n;
								test_Aborted();
								update_Progress();
							}
						}
						// проверить размер файла
						if(len != jf.fsize_) {
							// размер изменился
							total_size_ += len;
							total_size_ -= jf.fsize_;
							jf.fsize_ = len;
						}
					}
				}
			}
			// если файл уже загружался, то он блокирован
			if (File.Exists(dst)) {
				File.Delete(dst);
			}
			File.Move(tmp, dst);
			// Setting the server time lets the next prepare_File_List find a match and skip this
			// file.
			Util.Set_File_Time_UTC(dst, jf.ftime_);
		}
		private bool net_Copy_File(JobFile jf) {
			// return true - файл скопирован
			// return false - файла нет на сервере
			var base_name = Path.GetFileName(jf.fname_);
			var dst = Path.Combine(dst_dir_, base_name);
			var tmp = Path.ChangeExtension(dst, "temp");
			var src = Path.Combine(server_share_, sub_dir_);
			src = Path.Combine(src, base_name);
			// есть ли такой файл на гластном сервере ?
			if(! File.Exists(src)) {
				return false;
			}
			Log("src=" + src + " => dst=" + dst);
			using(var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
				long len = 0;
				try {
					using (var fd = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.Read)) {
						var data = new byte[4 * 1024 * 1024];
						int n;
						while (0 < (n = fs.Read(data, 0, data.Length))) {
							fd.Write(data, 0, n);
							// прогресс
							len += n;
							download_size_ += n;
							test_Aborted();
							update_Progress();
						}
					}
				}
				catch(Exception) {
					if (File.Exists(tmp)) {
						File.Delete(tmp);
					}
					throw;
				}
				// проверить размер файла
				if (len != jf.fsize_) {
					// размер изменился
					total_size_ += len;
					total_size_ -= jf.fsize_;
					jf.fsize_ = len;
				}
			}
			// если файл уже загружался, то он может быть блокирован
			if (File.Exists(dst)) {
				File.Delete(dst);
			}
			File.Move(tmp, dst);
			Util.Set_File_Time_UTC(dst, jf.ftime_);
			return true;
		}
		/// <summary>
		/// CopyFileEx writes to .temp, then it is renamed like an HTTP download. Returns false only
		/// when the source is absent from the share.
		/// </summary>
		private bool net_Copy_File2(JobFile jf) {
			// copy with CopyProgressRoutine
			var base_name = Path.GetFileName(jf.fname_);
			var dst = Path.Combine(dst_dir_, base_name);
			var tmp = Path.ChangeExtension(dst, "temp");
			var src = Path.Combine(server_share_, sub_dir_);
			src = Path.Combine(src, base_name);
			// есть ли такой файл на гластном сервере ?
			if (!File.Exists(src)) {
				return false;
			}
			Log("src=" + src + " => dst=" + dst);
			copy_size_ = 0;
			// The last Win32 error is read right after the call, before File.Exists or File.Delete
			// can replace it. A cancel from CopyProgressHandler also makes the call fail and ends
			// up here.
			if (! SharedLib.WinApi.CopyFileEx(src, tmp, CopyProgressHandler, IntPtr.Zero, IntPtr.Zero, 0)) {
				// error
				var error = Marshal.GetLastWin32Error();
				if (File.Exists(tmp)) {
					File.Delete(tmp);
				}
				throw new Win32Exception(error);
			}
			// проверить размер файла
			if (copy_size_ != jf.fsize_) {
				// размер изменился
				total_size_ += copy_size_;
				total_size_ -= jf.fsize_;
				jf.fsize_ = copy_size_;
			}
			// копирование файла закончено
			download_size_ += copy_size_;
			copy_size_ = 0;

			// если файл уже загружался, то он может быть блокирован
			if (File.Exists(dst)) {
				File.Delete(dst);
			}
			File.Move(tmp, dst);
			Util.Set_File_Time_UTC(dst, jf.ftime_);
			return true;
		}
		// копирование CopyFileEx ...
		// вызвается после копирования каждого блока.
		// Можно остановить копирование
		private SharedLib.WinApi.CopyProgressResult CopyProgressHandler(long total, long transferred,
			long streamSize, long StreamByteTrans, uint dwStreamNumber,
			SharedLib.WinApi.CopyProgressCallbackReason reason,
			IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData) {
			if (stop_signal_ != 0) {
				return SharedLib.WinApi.CopyProgressResult.PROGRESS_CANCEL;
			}
			// скопирован очередной блок
			if (reason == SharedLib.WinApi.CopyProgressCallbackReason.CALLBACK_CHUNK_FINISHED) {
				copy_size_ = transferred;
				update_Progress();
			}
			return SharedLib.WinApi.CopyProgressResult.PROGRESS_CONTINUE;
		}

		private void update_Progress() {
			// Skipped when nothing is left to transfer, which avoids dividing by zero. Example: 30
			// MB downloaded plus 20 MB copying out of 200 MB gives 25%. Only a change in the whole
			// percent is reported.
			if (total_size_ <= 0) {
				return;
			}
			var p = (int)(((download_size_ + copy_size_) * 100) / total_size_);
			if (p != percent_) {
				percent_ = p;
				K_client.Instance.update_Download_Progress(percent_);
			}
		}

		/// <summary>
		/// Throwing unwinds the copy loops. download_Files catches it and reports "stop".
		/// </summary>
		private void test_Aborted() {
			if (stop_signal_ != 0) {
				throw new Exception("stop");
			}
		}
		// для K-задач 
		internal void update_K() {
			// Requires file_ to hold at least one entry; for a K task the K file is taken as the
			// first.
			var jf = file_[0];
			job_.client_k_utc_time_ = jf.ftime_;
			job_.k_size_ = jf.fsize_;
		}
		// подправить флаги наличия результатов
		internal void update_Results() {
			JobQueue.check_For_Results(job_);
		}
	}
}
