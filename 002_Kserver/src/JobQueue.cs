/*
 * Keeps the server's ordered job list in memory and persists it to job.xml in a folder derived
 * from Application.UserAppDataPath. reload rebuilds the list from that file, resets per-run state
 * through validate_ and renumbers; add and mark_Jobs change the list and write it back through
 * save_. Each job's server_order_ mirrors its list index, which renum_ rewrites after every reload
 * and before every save. reload, add, mark_Jobs and serialize_Response lock item_ themselves,
 * while the lookups, moves and queue scans do not.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.IO;

using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

using System.Windows.Forms;

using common;

namespace K_server
{
	class JobQueue
	{
		protected static void Log(string s) { K_server.Instance.Log(s); }

		internal void reload()
		{
			lock (item_)
			{
				item_.Clear();

				String appDir = Util.Remove_Dir_Version(Application.UserAppDataPath);
				String fileName = Path.Combine(appDir, "job.xml");
				if (File.Exists(fileName))
				{
					XmlSerializer x_list = new XmlSerializer( typeof( List<Job> ) );
					// A "solver_state_" element matches no Job member, so this handler copies its
					// text into server_solver_state_.
					x_list.UnknownElement += (o,e)=>
					{
						Job job = e.ObjectBeingDeserialized as Job;
						if ((job != null) && (e.Element.Name == "solver_state_"))
						{
							job.server_solver_state_ = UInt32.Parse(e.Element.InnerText);
						}
					};
					try
					{
						using (XmlTextReader xr = new XmlTextReader(fileName))
						{
							// With a null resolver, external DTDs and entities in the file are not
							// fetched.
							xr.XmlResolver = null;
							// Filled in place: the other threads lock this same list.
							item_.AddRange((List<Job>)x_list.Deserialize(xr) ?? new List<Job>());
						}
					}
					catch(Exception ex)
					{
						Log("ERROR: unable to read '"+fileName+"', msg="+ex);
						// save_ replaces job.xml, so the jobs that could not be read are kept here.
						File.Copy(fileName, fileName + ".unread", true);
					}
				}

				validate_();

				renum_();
			}
		}

		internal void save_()
		{
			renum_();

			XmlSerializer x = new XmlSerializer( typeof( List<Job> ) );

			var appDir = Util.Remove_Dir_Version(Application.UserAppDataPath);
			String fileName = Path.Combine(appDir, "job.xml");
			String fileName_tmp = Path.Combine(appDir, "job.tmp.xml");
			String fileName_bak = Path.Combine(appDir, "job.xml.bak");
			// The list goes to a temporary file first, so an exception during serialization leaves
			// job.xml as it was.
			using (XmlTextWriter xw = new XmlTextWriter(fileName_tmp,Encoding.UTF8))
			{
				xw.Formatting = System.Xml.Formatting.Indented;
				x.Serialize( xw, item_ );
			}
			if (File.Exists(fileName))
			{
				// File.Replace needs an existing destination; it swaps in the new file and keeps
				// the previous one as job.xml.bak.
				File.Replace( fileName_tmp, fileName, fileName_bak );
			}
			else
			{
				File.Move( fileName_tmp, fileName );
			}
		}

		private void renum_()
		{
			for (int i=0; i<item_.Count; i++)
			{
				item_[i].server_order_ = i;
			}
		}

		public List<Job> item_ = new List<Job>();

		private void validate_()
		{
			// Only WAIT and the finished states NORMAL_T to ERROR survive a reload. Unsigned
			// wraparound turns RUN into a huge value, 1-2u = 4294967295, so a job that was running
			// is also reset to WAIT.
			for (int i=item_.Count-1; i>=0; i--)
			{
				var job = item_[i];

				uint uState = job.server_solver_state_;
				if ((uState != Job.WAIT) &&
					((uState-Job.NORMAL_T) > (Job.ERROR-Job.NORMAL_T)))
				{
					job.server_solver_state_ = Job.WAIT;
				}

				// These per-run values are cleared on every reload, whatever the job's state.
				job.server_time_to_complete_ = -1;

				job.server_d3plot_count_ = 0;

				// Refreshes the input file's time and size, which the run and queue scans rely on.
				update_Job_Server_Info_(job);
			}
		}

		/// <summary>
		/// Reads the uploaded file when FLAG_USE_UPLOADED is set, otherwise server_k_file_; a
		/// missing file or any exception gives time and size 0, and get_Job_To_Run_ and
		/// get_Queue_Length_ skip jobs whose time is 0.
		/// </summary>
		public static void update_Job_Server_Info_(Job job)
		{
			try
			{
				if ((job.server_flags_ & Job.FLAG_USE_UPLOADED) != 0)
				{
					if (!File.Exists(job.server_upload_file_))
					{
						job.server_k_utc_time_ = 0;
						job.server_k_size_ = 0;
					}
					else
					{
						job.server_k_utc_time_ = Util.Get_File_Time_UTC(job.server_upload_file_);
						job.server_k_size_ = Util.Get_File_Size(job.server_upload_file_);
					}
				}
				else
				{
					if (!File.Exists(job.server_k_file_))
					{
						job.server_k_utc_time_ = 0;
						job.server_k_size_ = 0;
					}
					else
					{
						job.server_k_utc_time_ = Util.Get_File_Time_UTC(job.server_k_file_);
						job.server_k_size_ = Util.Get_File_Size(job.server_k_file_);
					}
				}
			}
			catch(Exception)
			{
				job.server_k_utc_time_ = 0;
				job.server_k_size_ = 0;
			}
		}

		internal void add( Job job, int order )
		{
			lock (item_)
			{
				// An order outside 0..Count-1 appends; for example, order 5 with 3 jobs adds the
				// job at index 3.
				if ((order >= 0) && (order < item_.Count))
				{
					item_.Insert(order,job);
				}
				else
				{
					item_.Add(job);
				}
				save_();
			}
		}

		/// <summary>
		/// Returns the first job that has any bit of uFlag set and clears every bit of uFlag on it,
		/// so a flag hands out each job once; the change is not saved here.
		/// </summary>
		internal Job get_Job_To_( uint uFlag )
		{
			foreach (var job in item_)
			{
				if ((uFlag & job.server_flags_) != 0)
				{
					job.server_flags_ &= ~uFlag;
					return job;
				}
			}
			return null;
		}

		/// <summary>
		/// Scans in queue order: the first job that is not paused and has a readable input file,
		/// and is either in WAIT or carries FLAG_RUN, is picked.
		/// </summary>
		internal Job get_Job_To_Run_()
		{
			foreach (var job in item_)
			{
				if ((Job.FLAG_PAUSE & job.server_flags_) == 0)
				{
					if (job.server_k_utc_time_ != 0)
					{
						if (job.server_solver_state_ == Job.WAIT)
						{
							return job;
						}
						else if ((job.server_flags_ & Job.FLAG_RUN) != 0)
						{
							return job;
						}
					}
				}
			}
			return null;
		}

		internal Job find_( String login, String uuid )
		{
			foreach (var job in item_)
			{
				if ((job.login_ == login) && (job.uuid_ == uuid))
				{
					return job;
				}
			}
			return null;
		}

		internal Job find_( String k_file )
		{
			foreach (var job in item_)
			{
				if (job.server_k_file_ == k_file)
				{
					return job;
				}
			}
			return null;
		}

		internal bool have_Job( String login, String uuid )
		{
			foreach (var job in item_)
			{
				if ((job.login_ == login) && (job.uuid_ == uuid))
				{
					return true;
				}
			}
			return false;
		}

		internal string serialize_Response(Response res)
		{
			string s = "";
			lock (item_)
			{
				// The live list is attached only while locked and detached afterwards, so the
				// Response does not keep a reference to it.
				res.job_ = item_;
				s = JsonConvert.SerializeObject(res);
			}
			res.job_ = null;
			return s;
		}

		internal void mark_Jobs(KUser u, bool is_admin, List<Job> jobs, uint uFlagsToSet, uint uFlagsToClear)
		{
			lock (item_)
			{
				for (int i=item_.Count-1; i>=0; i--)
				{
					var j = item_[i];
					foreach (var j2 in jobs)
					{
						if ((j.login_ == j2.login_) && (j.uuid_ == j2.uuid_))
						{
							if (is_admin || (u.login_ == j.login_))
							{
								// Clearing comes before setting, so a bit in both masks ends up
								// set: flags 101 with clear 001 and set 001 stay 101.
								j.server_flags_ &= ~uFlagsToClear;
								j.server_flags_ |= uFlagsToSet;
							}
							break;
						}
					}
				}
				// Saves even when nothing matched or the user owned none of the jobs.
				save_();
			}
		}

		public int get_Queue_Length_()
		{
			int iLen = 0;
			foreach (var job in item_)
			{
				if ((Job.FLAG_PAUSE & job.server_flags_) == 0)
				{
					if (job.server_k_utc_time_ != 0)
					{
						// RUN counts as queued here, but validate_ resets it to WAIT on
						// reload.
						if ((Job.RUN == job.server_solver_state_)
							|| (job.server_solver_state_ == Job.WAIT)
							|| ((job.server_flags_ & Job.FLAG_RUN) != 0))
						{
							iLen++;
						}
					}
				}
			}
			return iLen;
		}

		internal bool move_Up_( KUser u, bool is_admin, Job job )
		{
			// Starts at 1 because the first job cannot move up; false means not found, already at
			// the top or not permitted. None of the moves save or renumber, so server_order_
			// catches up at the next save_.
			for (int i=1; i<item_.Count; i++)
			{
				if (item_[i] == job)
				{
					if (is_admin || (job.login_ == u.login_))
					{
						var job_before = item_[i-1];
						item_[i-1] = job;
						item_[i] = job_before;
						return true;
					}
					break;
				}
			}
			return false;
		}

		internal bool move_Down_( KUser u, bool is_admin, Job job )
		{
			for (int i=0; i<(item_.Count-1); i++)
			{
				if (item_[i] == job)
				{
					if (is_admin || (job.login_ == u.login_))
					{
						var job_after = item_[i+1];
						item_[i+1] = job;
						item_[i] = job_after;
						return true;
					}
					break;
				}
			}
			return false;
		}

		internal bool move_( KUser u, bool is_admin, Job job, int newOrder )
		{
			int n = newOrder;
			if (n < 0) n = 0;
			// Clamps the target; for example, newOrder 10 with 4 jobs becomes 3. With an empty
			// list n becomes -1, the loop does not run and false is returned.
			if (n >= item_.Count) n = item_.Count-1;

			for (int i=0; i<item_.Count; i++)
			{
				if (item_[i] == job)
				{
					if (is_admin || (job.login_ == u.login_))
					{
						if (i != n)
						{
							Log("move job "+i.ToString()+" => "+n.ToString());
							item_.RemoveAt(i);
							item_.Insert(n, job);
						}
						else
						{
							Log("WARNING: move job "+i.ToString()+" == "+n.ToString());
						}
						// True is returned even when the job is already at the target, which only
						// logs a warning.
						return true;
					}
					break;
				}
			}
			return false;
		}
	}
}
