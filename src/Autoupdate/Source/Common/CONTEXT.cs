/*
 * Carries one update run's inputs, taken from configuration and arguments, together with shared
 * events and the download's progress and results.
 */
using System;
using System.Collections;
using System.Net;
using System.Threading;

namespace LANDETRO.Common.AutoUpdate
{
	public class VERSION
	{
		public int c3version;
		public int vendorversionnumberoffset;
	}

	public class CONTEXT
	{
		/// <summary>
		/// Holds loosely typed options and results: Program stores the two resume settings here and
		/// reads DOWNLOADFINALSTATE and DOWNLOADFINALSTATEERROR back.
		/// </summary>
		public Hashtable parm = new Hashtable();
		public ArrayList accepted_content_type = new ArrayList();
		/// <summary>
		/// Setting stopevent before Run ends the download early; allDone is shared with each
		/// RequestState, which resets it.
		/// </summary>
		public ManualResetEvent stopevent = new ManualResetEvent(false);
		public ManualResetEvent allDone = new ManualResetEvent(false);

		/// <summary>
		/// In the tests, local 1 and remote 3 fetch 12avv.gem and 23avv.gem, while equal versions
		/// fetch nothing.
		/// </summary>
		public VERSION local_version = new VERSION();
		public VERSION remote_version = new VERSION();

		public string engine_upd_directory;
		public string engine_temp_directory;
		public string unzipped_inner_dir;

		public string current_server;
		public string remotepath;
		public string licensekey;
		public string administratoremail;
		public string prodcode;
		public string prodver;
		public string build;
		public string installID;
		public string user;
		public string password;

		public bool proxyenabled;
		public string proxyeserver;
		public int proxyport;
		public bool proxyauthenabled;
		public string proxyuser;
		public string proxypw;

		public string postdata;
		public string remoteurl;
		public string localdownloadpath;
		public string unzip_source_file;
		public string unzip_target_dir;
		public string unzipped_dir;

		public bool internal_use_http_resume;
		public bool download_first_part;
		public long bytes_received_total;
		public long bytes_received_in_last_request;
		public long content_length;
		public string content_range;
		public string content_uri;
		public HttpStatusCode http_status_code;
		public DateTime last_modified_first_part;
		public DateTime last_modified_last_part;
	}
}
