/*
 * Plain data classes exchanged as JSON and XML: Job and JobFile describe work items and files, the
 * request classes all derive from Request_Common, and Response returns a result with optional job
 * and file lists. Public instance fields are written by both XmlSerializer and Json.NET by
 * default, so the XmlIgnore and JsonIgnore attributes alone decide what each format includes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace common
{
    public class Job
    {
        /// <summary>
        /// Five state codes, 0 to 4, kept as uint constants so they compare directly with uint
        /// fields without casts.
        /// </summary>
        public const uint WAIT = 0;
        public const uint RUN = 1;
        public const uint NORMAL_T = 2;
        public const uint ERROR_T = 3;
        public const uint ERROR = 4;

        /// <summary>
        /// Each flag is a distinct power of two, so several fit in one uint such as server_flags_
        /// and are tested with &amp;; for example FLAG_ADD | FLAG_UPLOAD gives 0x101.
        /// </summary>
        public const uint FLAG_ADD = 0x00000001;
        public const uint FLAG_RUN = 0x00000002;
        public const uint FLAG_PAUSE = 0x00000004;
        public const uint FLAG_RESTART = 0x00000008;
        public const uint FLAG_USE_UPLOADED = 0x00000010;
        public const uint FLAG_KILL = 0x00000020;
        public const uint FLAG_REMOVE = 0x00000040;
        public const uint FLAG_RENAME = 0x00000080;
        public const uint FLAG_UPLOAD = 0x00000100;
        public const uint FLAG_QUERY = 0x00000200;
        public const uint FLAG_QUERY_MESSAG = 0x00000400;
        public const uint FLAG_QUERY_K = 0x00000800;
        public const uint FLAG_MOVE_UP = 0x00001000;
        public const uint FLAG_MOVE_DOWN = 0x00002000;
        public const uint FLAG_MOVE_DROP = 0x00004000;

        public const string LOCAL_TEST = "k_local.test";

        /// <summary>
        /// Fields up to server_d3plot_count_ have no ignore attribute and appear in both JSON and
        /// XML.
        /// </summary>
        public string login_ = null;
        public string uuid_ = null;
        public string name_ = null;
        public string description_ = "";
        public int server_order_ = 0;
        public int server_archive_ = 0;
        public string server_k_file_ = "";
        public long server_k_utc_time_ = 0;
        public long server_k_size_ = 0;
        public uint server_flags_ = 0;
        public string server_upload_file_ = "";
        public string server_last_error_ = "";
        public long server_test_time_ = 0;
        public uint server_solver_state_ = 0;
        public int server_time_to_complete_ = -1;
        public int server_d3plot_count_ = 0;

        /// <summary>
        /// The next three fields are dropped from XML only; Json.NET still writes them.
        /// </summary>
        [XmlIgnore]
        public long client_k_utc_time_ = 0;
        [XmlIgnore]
        public int client_order_ = 0;
        [XmlIgnore]
        public int client_archive_ = 0;
        /// <summary>
        /// From client_flags_ on, every field is excluded from both formats and exists only in
        /// memory.
        /// </summary>
        [JsonIgnore]
        [XmlIgnore]
        public uint client_flags_ = 0;
        [JsonIgnore]
        [XmlIgnore]
        public bool mark_ = false;
        [JsonIgnore]
        [XmlIgnore]
        public long k_size_ = 0;
        [JsonIgnore]
        [XmlIgnore]
        public int local_server_test_ = 0;
        [JsonIgnore]
        [XmlIgnore]
        public string local_dir_ = "";
        [JsonIgnore]
        [XmlIgnore]
        public string sub_dir_ = "";
        [JsonIgnore]
        [XmlIgnore]
        public string k_file_ = "";
        [JsonIgnore]
        [XmlIgnore]
        public bool has_d3plot_ = false;
        [JsonIgnore]
        [XmlIgnore]
        public bool has_messag_ = false;
    }

    /// <summary>
    /// mark_ carries JsonIgnore but no XmlIgnore, so XmlSerializer still writes it.
    /// </summary>
    public class JobFile
    {
        public string fname_ = "";
        public long ftime_ = 0;
        public long fsize_ = 0;
        [JsonIgnore]
        public bool mark_ = false;
    }

    /// <summary>
    /// The string constants are static and so never serialized; only id_ through by_timer_ travel
    /// with a request.
    /// </summary>
    public class Request_Common
    {
        public int id_ = 0;
        public int retries_ = 0;
        public string login_ = null; // current login
        public string password_ = null;
        public string name_ = null;
        public int by_timer_ = 0;

        public const string LOGIN = "login";
        public const string REFRESH = "refresh";
        public const string KILL = "kill";
        public const string REMOVE = "remove";
        public const string PAUSE = "pause";
        public const string ADD = "add";
        public const string RUN = "run";
        public const string RESTART = "restart";
        public const string RENAME = "rename";
        public const string UPLOAD = "upload";
        public const string QUERY = "query";
        public const string QUERY_MESSAG = "query_messag";
        public const string QUERY_K = "query_k";
        public const string DOWNLOAD = "download";
        public const string MOVE_UP = "move_up";
        public const string MOVE_DOWN = "move_down";
        public const string MOVE_DROP = "move_drop";
        public const string TEST_UPLOAD = "test_upload";
        public const string TEST_DOWNLOAD = "test_download";
    }

    /// <summary>
    /// Through Request_SJ it carries one job plus the common fields, and adds a single JobFile.
    /// </summary>
    public class Request_Download : Request_SJ
    {
        public JobFile jf_ = null;
    }

    public class Request_Login : Request_Common
    {
        public int register_new_ = 0;
        public string version_ = null;
    }

    /// <summary>
    /// Holds a list of jobs where Request_SJ holds one; the list is null until assigned.
    /// </summary>
    public class Request_MJ : Request_Common
    {
        public List<Job> job_list_ = null;
    }

    public class Request_Debug : Request_Common
    {
        public string file_name_ = null;
    }

    public class Request_SJ : Request_Common
    {
        public Job job_ = null;
    }

    public class Request_Upload : Request_SJ
    {
        public long k_utc_time_ = 0;
    }

    public class Response
    {
        public string res_ = "";
        public string msg_ = "";
        public string uid_ = "";
        public int is_admin_ = 0;
        public int need_upload_ = 0;
        /// <summary>
        /// A list despite the singular name; it and file_ start as null, so readers must handle
        /// absence as well as emptiness.
        /// </summary>
        public List<Job> job_ = null;
        public List<JobFile> file_ = null;

        public const string OK = "OK";
        public const string WARNING = "WARNING";
        public const string ERROR = "ERROR";
        public const string EXCEPTION = "EXCEPTION";
        public const string WRONG_VERSION = "WRONG_VERSION";
        /// <summary>
        /// The spacing of these two lets them join into a message such as "server version: 1.6 !=
        /// client version: 1.5".
        /// </summary>
        public const string SERVER_VERSION = "server version: ";
        public const string CLIENT_VERSION = " != client version: ";
        public const string USER_NOT_FOUND = "user not found";
        public const string REGISTER_USER_FAILED = "register user failed";
        public const string JOB_NOT_FOUND = "job not found";
        /// <summary>
        /// Ends with a colon and space so a file name can be appended directly.
        /// </summary>
        public const string JOB_NO_FILE = "job k-file missing on server: ";
        public const string JOB_IS_ALREADY_UPLOADED = "job is already uploaded";
        public const string JOB_IS_NOT_MOVABLE = "job is not movable";

        public const string INTERFACE_VERSION = "1.6";
    }
}
