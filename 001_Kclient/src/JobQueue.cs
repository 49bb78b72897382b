using System;
using System.Collections.Generic;
using System.IO;

namespace K_client
{
/////////////////////////////////////////////////////////////////////////
// Job queue

internal class JobQueue
{
	private int job_counter_ = 0;

	// add the job to our private queue, that is shown as list of jobs.
	// the job will not be transfered until its flags contains the right state; eg. 'job_to_send'
	internal common.Job add_Job(common.Job job)
	{
		update_Job_Client_Stat(job);

		// must be less than 30 bit, than we can add other flags
		job.server_k_file_ = job.k_file_;
		// Appended jobs get 1073741823 plus a counter, so their order is never below that value
		// and get_Order_Text shows "?" for them until a server sync replaces it; e.g. the third
		// job added gets 1073741825.
		job.server_order_ = 1073741823 + (job_counter_++);
		job.client_order_ = job.server_order_;
		job.client_flags_ = common.Job.FLAG_ADD; // job to send

		item_.Add(job);
		return job;
	}

	internal common.Job insert_Job(common.Job job, common.Job where)
	{
		int i = find_Index(where);
		// An unknown or null 'where' falls back to appending at the end.
		if(i < 0)
			return add_Job(job);

		update_Job_Client_Stat(job);

		// must be less than 30 bit, than we can add other flags
		job.server_k_file_ = job.k_file_;
		// The order is the list index of 'where', so the new job takes that position and 'where'
		// moves one place down.
		job.server_order_ = i;
		job.client_order_ = i;
		job.client_flags_ = common.Job.FLAG_ADD; // job to send

		item_.Insert(i, job);
		return job;
	}

	private int find_Index(common.Job job)
	{
		for(int i = 0; i<item_.Count; i++)
			if(item_[i] == job)
				return i;
		return -1;
	}

	public static void update_Job_Client_Stat(common.Job job)
	{
		// Both values are reset first, so a missing or unreadable file always leaves 0 and never
		// stale values.
		job.client_k_utc_time_ = 0;
		job.k_size_ = 0;

		if(!File.Exists(job.k_file_))
			return;

		try
		{
			job.client_k_utc_time_ = common.Util.Get_File_Time_UTC(job.k_file_);
			job.k_size_ = common.Util.Get_File_Size(job.k_file_);
		}
		catch(System.Exception)
		{
			// no access etc..
			job.client_k_utc_time_ = 0;
			job.k_size_ = 0;
		}
	}

	public string generate_Name(string login, string name)
	{
		// remove extension if present
		string orig_name = System.IO.Path.GetFileNameWithoutExtension(name);

		string new_name = orig_name;

		// maximal count of 10.000 instances
		for(int c = 2; c < 10000; c++)
		{
			bool exists = false;

			foreach(common.Job job in this.item_)
			{
				if(job.login_ != login)
					continue;

				if(job.name_ == new_name)
				{
					new_name = orig_name + "_" + c.ToString();
					exists = true;
					break;
				}
			}

			if(!exists)
				break;
		}
		return new_name;
	}

	internal static string get_Order_Text(common.Job job)
	{
		// skip no order (and hide the bad value)
		if(job.server_order_ < 1073741823)
			return job.server_order_.ToString();
		return "?";
	}

	internal common.Job find_Job_By_Local_Path(string login, string path)
	{
		foreach(common.Job job in this.item_)
		{
			if(job.login_ != login)
				continue;

			if(job.k_file_ == path)
				return job;
		}
		return null;
	}

	internal common.Job find(string login, string uuid)
	{
		foreach(common.Job job in this.item_)
		{
			if(job.login_ != login)
				continue;

			if(job.uuid_ == uuid)
				return job;
		}
		return null;
	}

	internal common.Job find_First(string login)
	{
		foreach(common.Job job in this.item_)
		{
			if(job.login_ != login)
				continue;
			return job;
		}
		return null;
	}

	// return reference to the job, that should be transfered to server now.
	// this function DO NOT remove flags
	internal common.Job get_Job_To(uint flag)
	{
		// FIFO!
		foreach(common.Job job in this.item_)
		{
			// Returns the first matching job in list order; the flag stays set, so repeated calls
			// return the same job.
			if((flag & job.client_flags_) != 0)
				return job;
		}
		return null;
	}

	// return references to all jobs, that should be transfered to server now.
	// this function also removes the 'flag', that will allow the transfer.
	internal List<common.Job> get_Jobs_To(uint flag)
	{
		List<common.Job> list = new List<common.Job>();

		// FIFO!
		foreach(common.Job job in this.item_)
		{
			if((flag & job.client_flags_) != 0)
			{
				// Clearing the flag here means each job is handed out once per set flag.
				job.client_flags_ &= ~flag;
				list.Add(job);
			}
		}
		return list;
	}

	internal void sync_Jobs(List<common.Job> list, string workdir, string client_uid)
	{
		foreach(common.Job job in this.item_)
		{
			// do not remove this job when it is for transmission!
			if((job.client_flags_ & common.Job.FLAG_ADD) == 0)
			{
				// we want to remove this job
				job.mark_ = true;
			}
		}

		// All my active jobs at server (not xfered by me!)
		// After syncing I will remove all these jobs that are marked as .mark_ = true
		// the remaining jobs should be Jobs that I send alone .. to active jobs that I need also!
		int old_count = this.item_.Count;

		foreach(common.Job sjob in list)
		{
			// Server jobs that are to be killed or removed are skipped entirely: an existing client
			// copy stays marked and is removed, and no new entry is created.
			if((sjob.server_flags_ & (common.Job.FLAG_KILL | common.Job.FLAG_REMOVE)) == 0) // not killed or removed !
			{
				common.Job cjob = find(sjob.login_, sjob.uuid_);
				if(cjob != null) // existing
				{
					// Sync with information from Server ...

					// we must keep longer names (be able to fix bug with sync server)
					if((cjob.client_flags_ & common.Job.FLAG_RENAME) == 0)
					{
						cjob.name_ = sjob.name_;
						cjob.description_ = sjob.description_;
					}

					cjob.server_order_ = sjob.server_order_;
					cjob.server_k_file_ = sjob.server_k_file_;
					cjob.server_k_utc_time_ = sjob.server_k_utc_time_;
					cjob.server_k_size_ = sjob.server_k_size_;
					cjob.server_upload_file_ = sjob.server_upload_file_;
					cjob.server_flags_ = sjob.server_flags_;
					cjob.server_test_time_ = sjob.server_test_time_;

					// test for local solver
					if(cjob.local_server_test_ == 0)
						check_For_Local_Server(cjob);

					// test for results
					if(cjob.server_solver_state_ != sjob.server_solver_state_ ||
						cjob.server_d3plot_count_ != sjob.server_d3plot_count_)
					{
						cjob.server_solver_state_ = sjob.server_solver_state_;
						cjob.server_d3plot_count_ = sjob.server_d3plot_count_;

						// Note that a local solver can run, but there are no d3plot file yet
						// in case that we do not have a local solver, we assume a remote solver is running to create d3plots.
						if(cjob.local_server_test_ > 0)
							check_For_Results(cjob);
					}

					cjob.server_time_to_complete_ = sjob.server_time_to_complete_;
					cjob.server_last_error_ = sjob.server_last_error_;

					cjob.mark_ = false; // do no remove this job
				}
				else
				{
					// new job at server ... create new jobs
					setup_Local_Dir(sjob, workdir, client_uid, System.IO.Path.GetFileName(sjob.server_k_file_));
					update_Job_Client_Stat(sjob); // get client paths
					check_For_Local_Server(sjob);
					check_For_Results(sjob);
					item_.Add(sjob);
				}
			}
		}

		// remove, what we do not want
		for(int i = old_count - 1; i >= 0; i--)
		{
			common.Job job_now = this.item_[i];
			if(job_now.mark_)
			{
				Log("job removed: " + job_now.name_);
				this.item_.RemoveAt(i);
			}
		}
	}

	public common.Job alloc_Job(string name, string desc, string workdir, string login, string client_uid)
	{
		common.Job job = new common.Job();

		job.login_ = login;
		// The uuid is a timestamp in seconds; a second that a job of this login already holds
		// gives way to the next free one, so two jobs allocated within the same second differ.
		long uuid = common.Util.Convert_To_Unix_Timestamp(DateTime.Now);
		while(find(login, uuid.ToString()) != null)
			uuid++;
		job.uuid_ = uuid.ToString();

		// make new unique job name
		job.name_ = generate_Name(job.login_, name);
		job.description_ = desc;

		string file_ext = System.IO.Path.GetExtension(name);
		if(file_ext.StartsWith(".")) 
			file_ext = file_ext.Substring(1);
		file_ext = common.Util.Make_Safe_Filename(file_ext);

		// limit to 24 chars for now
		string file_name = job.name_;
		// The name is cut to 24 chars before the extension is added; e.g. a 30-char name keeps
		// only its first 24 chars.
		if(file_name.Length > 24) 
			file_name = file_name.Substring(0, 24);
		file_name = common.Util.Make_Safe_Filename(file_name);

		// make local path and create new job on server (or confirm local job)
		file_name = Path.ChangeExtension(file_name, file_ext);
		setup_Local_Dir(job, workdir, client_uid, file_name);
		return job;
	}

	private void setup_Local_Dir(common.Job job, string workdir, string client_uid, string fname)
	{
		// make local path and create new job on server (or confirm local job)
		string local_for_user = Path.ChangeExtension(fname, job.uuid_);
		local_for_user = Path.Combine(client_uid, local_for_user);
		string local_dir = Path.Combine(workdir, local_for_user);
		string local_file = Path.Combine(local_dir, fname);

		job.k_file_ = local_file;
		job.local_dir_ = local_dir;

		// Note: We could remove sub_dir_ ... but any old run will then run in a empty dir!
		job.sub_dir_ = local_for_user;

		// A failing directory creation is ignored; the paths are still set, so later file checks
		// simply find nothing.
		try
		{
			// create user dir if not exists ... 
			if(!System.IO.Directory.Exists(local_dir))
				System.IO.Directory.CreateDirectory(local_dir);
		}
		catch(System.Exception)
		{
		}
	}

	private void check_For_Local_Server(common.Job job)
	{
		job.local_server_test_ = -1; // not found
		try
		{
			string local_test_path = Path.Combine(job.local_dir_, common.Job.LOCAL_TEST);
			if(!File.Exists(local_test_path))
				return;
			// The local solver only counts as found when the test file's time equals the server
			// test time exactly; any mismatch or error leaves -1.
			if(common.Util.Get_File_Time_UTC(local_test_path) == job.server_test_time_)
				job.local_server_test_ = 1; // found
		}
		catch(System.Exception)
		{
		}
	}

	// after file transfer, or setting d3plot count we will call this function
	// to check if there are results available
	public static void check_For_Results(common.Job job)
	{
		string local_dir = job.local_dir_;
		job.has_d3plot_ = job.has_messag_ = false;
		try
		{
			string d3plot = Path.Combine(local_dir, "d3plot");
			job.has_d3plot_ = File.Exists(d3plot);
		}
		catch(System.Exception)
		{
			// e.g. no access
			job.has_d3plot_ = false;
		}
						
		try
		{
			string messag = Path.Combine(local_dir, "messag");
			job.has_messag_ = File.Exists(messag);

			// also "mes0000"
			if(!job.has_messag_)
			{
				messag = Path.Combine(local_dir, "mes0000");
				job.has_messag_ = File.Exists(messag);
			}
		}
		catch(System.Exception)
		{
			// e.g. no access
			job.has_messag_ = false;
		}
	}

	// inside lock ...
	internal bool have_Job_With_State(uint flag)
	{
		foreach(common.Job job in this.item_)
		{
			if((job.client_flags_ & flag) != 0)
				return true;
		}
		return false;
	}

	// inside lock ...
	internal void cancel_Jobs_Transfer()
	{
		// uncheck all that may continue in sending
		foreach(common.Job job in this.item_)
			job.client_flags_ &= ~(common.Job.FLAG_UPLOAD | common.Job.FLAG_QUERY | common.Job.FLAG_QUERY_MESSAG | common.Job.FLAG_QUERY_K);
	}

	// clear and do NOT call this any more (must re-login)
	internal void clear()
	{
		item_.Clear();
	}

	protected static void Log(string s)
	{
		K_client.Instance.Log(s);
	}

	internal List<common.Job> item_ = new List<common.Job>();
}

}
