/*
 * Downloads a run of incremental signature update archives over HTTP, merges them with an external
 * program and then deletes them. DoWork turns the local and remote version numbers into the
 * vendor's own numbering and calls download_version once per step. If any download fails, it stops
 * before the merge and the cleanup. Each download writes the URL, POST body, target path and
 * accepted content types into the shared CONTEXT. DownloadFilePost and its helpers read those
 * fields and write progress, response metadata and error states back into the same CONTEXT and its
 * parm table. With HTTP resume on, the first part is fetched by POST and any later parts by ranged
 * GET against the URI the first response came from.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Diagnostics;
using System.Threading;
using LANDETRO.Common.AutoUpdate;
using LANDETRO.Common.AutoUpdate.Base;

namespace ContentSecurity.AutoUpdate.MCAFEE
{
	/// <summary>
	/// Vendor updater that derives from MarshalByRefObject, so it can be called across application
	/// domain boundaries by reference. All of its per-run state lives in the CONTEXT passed to
	/// DoWork, not in fields of the class.
	/// </summary>
	public class Mcafee : MarshalByRefObject, LANDETRO.Common.AutoUpdate.IVendorUpdater
	{
		/// <summary>
		/// Trace category used for every log line this class writes.
		/// </summary>
		const string CATEGORY = "AutoUpdate";

		public Mcafee()
		{
		}

		/// <summary>
		/// Entry point for one update run. It downloads the archives between the local and remote
		/// versions, merges them, removes the archives and reports SUCCESS_UPDATED only when the
		/// merge succeeded. Results go back through ctx.parm; the method itself returns nothing.
		/// </summary>
		public void DoWork(ref CONTEXT ctx)
		{
			Trace.WriteLine("ContentSecurity.AutoUpdate.MCAFEE.Mcafee.DoWork()", CATEGORY);
			
			int vendorversion_old_version;
			int vendorversion_new_version;
			bool has_merged;						

			// Both values move from the product's version numbers onto the vendor's numbering by
			// subtracting the remote offset. The +1 makes old the first version still missing
			// locally. Example: local 105, remote 108, offset 100 gives old = 6 and new = 8, so
			// versions 6, 7 and 8 are fetched.
			vendorversion_old_version = 1 + ctx.local_version.c3version - ctx.remote_version.vendorversionnumberoffset;
			vendorversion_new_version = ctx.remote_version.c3version - ctx.remote_version.vendorversionnumberoffset;

			Trace.WriteLine("vendor_old_version: " + vendorversion_old_version, CATEGORY);
			Trace.WriteLine("vendor_new_version: " + vendorversion_new_version, CATEGORY);

			// When local already equals remote, old is new + 1: nothing is downloaded, but merge
			// below is still called with r1 greater than r2.
			if (vendorversion_new_version >= vendorversion_old_version)
			{
				// download

				for (int i = vendorversion_old_version ; i <= vendorversion_new_version ; i++)
				{
					// A failed download returns at once, which skips the merge and the cleanup.
					// DOWNLOADFINALSTATE then keeps whatever the download path wrote.
					if (!download_version(ref ctx, i))
					{
						// something went wrong download failed ...
						return; 
					}
				}
			}

			// The merge runs on every path that gets here, including the case where nothing was
			// downloaded.
			has_merged = merge(ref ctx, vendorversion_old_version, vendorversion_new_version);

			// cleanup all downloaded files
			if (vendorversion_new_version >= vendorversion_old_version)
			{
				// Deletes the same version range that was downloaded, whatever the merge result.
				for (int i=vendorversion_old_version ; i <= vendorversion_new_version ; i++)
				{
					delete_version(ref ctx, i);
				}
			}

			// If the merge failed, DOWNLOADFINALSTATE is left unchanged here.
			if (has_merged)
			{
				ctx.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.SUCCESS_UPDATED;
			}
			
		}

		/// <summary>
		/// Needs no setup and always reports success.
		/// </summary>
		public bool Init()
		{
			return true;
		}

		public void Uninit()
		{
		}

		/// <summary>
		/// Runs the external merge executable from the engine update directory and waits for it to
		/// finish. It returns true only for exit code 0, and false when the process cannot be
		/// started or any exception occurs.
		/// </summary>
		private bool merge(ref LANDETRO.Common.AutoUpdate.CONTEXT context, int r1, int r2)
		{
			Process p = null;

			try
			{
				string exe;
				string parm;
				exe = context.engine_upd_directory + "\\updmcafee.exe";
				// Arguments are the quoted temp directory, the quoted inner unzip directory, then
				// r1 and r2 unquoted. Example: "C:\tmp" "C:\tmp\inner" 6 8.
				parm = "\"" + context.engine_temp_directory + "\" \"" + context.unzipped_inner_dir + "\" " + r1 + " " + r2;
				Trace.WriteLine("updmcafee exe: " + exe, CATEGORY);
				Trace.WriteLine("updmcafee parm: " + parm, CATEGORY);

				ProcessStartInfo info = new ProcessStartInfo();
				info.FileName = exe;
				info.Arguments = parm;
				info.WindowStyle = ProcessWindowStyle.Hidden;
				p = Process.Start(info);
				// Waits with no timeout, so DoWork blocks for as long as the merge program runs.
				p.WaitForExit();

				Trace.WriteLine("updmcafee returned: " + p.ExitCode, CATEGORY);

				return (p.ExitCode == 0);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: calling updmcafee exception: " + ex.Message, CATEGORY);		
				return false;
			}
			finally
			{
				// Releases the Process handle on every path, including failures after Start.
				if (p != null)
					p.Close();
			}
		}
		/// <summary>
		/// Deletes the archive of one version, using the same name rule as download_version. A
		/// failure is only logged and never stops the cleanup loop.
		/// </summary>
		private void delete_version(ref LANDETRO.Common.AutoUpdate.CONTEXT context, int version)
		{
			// Example: version 7 in C:\tmp gives C:\tmp\67avv.gem.
			string gemfile = context.engine_temp_directory + "\\" + (version - 1) + version + "avv.gem";

			try
			{
				// File.Delete does not throw when the file is already gone, so versions that were
				// never written are harmless here.
				File.Delete(gemfile);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: failed to delete: " + gemfile + " " + ex.Message, CATEGORY);
			}
		}			
		/// <summary>
		/// Prepares the CONTEXT for downloading one version archive, then hands it to
		/// DownloadFilePost. It returns that method's result unchanged.
		/// </summary>
		private bool download_version(ref LANDETRO.Common.AutoUpdate.CONTEXT context, int version)
		{
			Trace.WriteLine("AuDownload::download_version(" + version + ")", CATEGORY);	

			string gemfile;
			// The name joins the previous version number and this one. Example: 7 gives
			// "67avv.gem" and 10 gives "910avv.gem".
			gemfile = Convert.ToString(version - 1) + version.ToString() + "avv.gem";

			context.parm["AUUPDATEDDIFF"] = false;

			// Cleared first so that types from an earlier download do not carry over. Only these
			// three types are accepted when the response is written to disk.
			context.accepted_content_type.Clear();

			context.accepted_content_type.Add("application/zip");
			context.accepted_content_type.Add("application/x-zip-compressed");
			context.accepted_content_type.Add("text/plain");
			
			// The archive is requested through a POST to a license endpoint, with the license key,
			// a path under /c4/ naming the archive, and product identification as form fields.
			// None of the values are URL-encoded here.
			context.postdata = "license=" + context.licensekey + "&path=" + context.remotepath + "/c4/" + gemfile + "&email=" + context.administratoremail + "&prodcode=" + context.prodcode +
				"&prodver=" + context.prodver + "&build=" + context.build + "&InstallID=" + context.installID;

			context.remoteurl = context.current_server + "/license/landetro.key";

			// The download target lies in the temp directory. For example, version 7 is saved to
			// C:\tmp\67avv.gem and unzipped into C:\tmp\67avv.gem.unzipped.
			context.localdownloadpath = context.engine_temp_directory + "\\" + gemfile;

			context.unzip_source_file = context.localdownloadpath;
			context.unzip_target_dir = context.unzip_source_file + ".unzipped";

			// Cuts off the "license=<key>" prefix by its length and replaces it with asterisks, so
			// the key itself never reaches the trace.
			Trace.WriteLine("postdata: license=***" + context.postdata.Substring(("license=" + context.licensekey).Length), CATEGORY);
			Trace.WriteLine("remoteurl: " + context.remoteurl, CATEGORY);
			Trace.WriteLine("localdownloadpath: " + context.localdownloadpath, CATEGORY);			
			Trace.WriteLine("unzip_source_file: " + context.unzip_source_file, CATEGORY);			
			Trace.WriteLine("unzip_target_dir: " + context.unzip_target_dir, CATEGORY);			

			context.unzipped_dir = context.unzip_target_dir;

			// The unboxing cast needs this parm entry to hold a bool, and this line is outside any
			// try block.
			context.internal_use_http_resume = (bool)context.parm["USEHTTPRESUMEDIFFUPDATE"];

			// Passes false, so AUDOWNLOADSIZE is not increased for these downloads.
			return DownloadFilePost(ref context, false); // don't update download count			
		}
		/// <summary>
		/// Runs one download, as a single request or as a resume loop. It starts each download with
		/// bytes_received_total at 0 and download_first_part set, and later requests rely on both.
		/// </summary>
		private bool DownloadFilePost(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
		{
			context.bytes_received_total = 0;
			context.download_first_part = true;

			if (!context.internal_use_http_resume)
			{
				// Without resume, one POST must deliver the whole file.
				return DownloadFilePost2(ref context, update_downloadcount);
			}
			else
			{
				bool finished = false;
				bool result = false;

				// Resume loop. The first pass POSTs; later passes send a ranged GET that continues
				// from bytes_received_total. Example: the total is 2000 and the first pass gets
				// 1200 bytes, so the next GET asks from byte 1200 and the loop ends when the total
				// reaches 2000.
				while (!finished)
				{			
					// A pass that returned false still loops again if it received bytes and the
					// total is short, so a broken connection is resumed instead of failing.
					if (context.download_first_part)
					{
						result = DownloadFilePost2(ref context, update_downloadcount);
					}
					else
					{
						result = DownloadFileDirect(ref context, update_downloadcount);
					}

					// we have everything OR we don't know a total size to check
					if ((context.content_length == -1) || (context.content_length == context.bytes_received_total))
					{
						// content_length comes only from the first response. A value of -1 means
						// the server sent no length, and then the last result is returned as it
						// is.
						break;
					}

					// too dangerous, or stop requested
					if (context.bytes_received_in_last_request == 0 || context.stopevent.WaitOne(0, false))
					{
						// A pass that added no bytes could repeat forever, so it ends the download
						// as a failure, and so does a set stop event.
						result = false;
						break;
					}

					context.download_first_part = false;
				}

				return result;
			}
		}
		/// <summary>
		/// POSTs the request in context.remoteurl through an asynchronous request-stream write and
		/// writes the response body to localdownloadpath. It checks resume consistency against the
		/// earlier part and maps failures onto DOWNLOADFINALSTATE and DOWNLOADFINALSTATEERROR. It
		/// returns true only when the whole body was written.
		/// </summary>
		private bool DownloadFilePost2(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
		{
			Trace.WriteLine("AuDownload::DownloadFilePost()", CATEGORY);

			// Reset on each call, so DownloadFilePost can see whether this request made progress.
			context.bytes_received_in_last_request = 0;

			BinaryWriter bw = null;
			BinaryReader b = null;
			HttpWebResponse r = null;

			try
			{
				string maincuri = context.current_server;

				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(context.remoteurl);

				// Basic credentials are registered for both the request URL and the server base
				// URI, so a challenge under either prefix gets the same user and password.
				CredentialCache mycache = new CredentialCache();
				mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
				mycache.Add(new Uri(maincuri), "Basic", new NetworkCredential(context.user, context.password));
				req.Credentials = mycache;
				// PreAuthenticate sends the Basic header without waiting for a 401 first.
				req.PreAuthenticate = !context.proxyauthenabled; // under Mono a pre-authenticated request answers no proxy challenge

				if (context.proxyenabled)
				{				
					// The proxy address is built as "server:port" from the configured parts.
					WebProxy p = new WebProxy(context.proxyeserver + ":" + context.proxyport);
					
					if (context.proxyauthenabled)
					{
						NetworkCredential c = new NetworkCredential(context.proxyuser, context.proxypw, "");
						p.Credentials = c;
					}
					else
					{
						// Without explicit proxy credentials, the process's default credentials
						// are offered to the proxy.
						p.Credentials = CredentialCache.DefaultCredentials;
					}

					req.Proxy = p;
				}
				else
				{
					// An empty proxy makes the request go direct even when the system has a
					// default proxy set.
					req.Proxy = GlobalProxySelection.GetEmptyWebProxy();
				}
						
				// Carries the request and POST body to ReadCallback, which runs on another thread.
				RequestState rs = new RequestState(ref context);

				rs.Request = req;

				req.ContentType = "application/x-www-form-urlencoded";
					
				rs.PostData = context.postdata;
					
				rs.Request.Method = "POST";

				rs.Request.ContentType = "application/x-www-form-urlencoded";

				#region Http Resume
					
				// On later parts this adds "Range: bytes=N-", where N is the number of bytes
				// already on disk.
				if (context.internal_use_http_resume && !context.download_first_part)
				{
					req.AddRange(Convert.ToInt32(context.bytes_received_total));
				}
					
				#endregion
					
				Trace.WriteLine("Starting async request", CATEGORY);
				// Get the response asynchronously.
				// This gets the request stream asynchronously
				req.BeginGetRequestStream(new AsyncCallback(ReadCallback), rs);

				Trace.WriteLine("async request started, getting response", CATEGORY);
				// Blocks until ReadCallback has written and closed the request body; GetResponse
				// must not run before the body is complete.
				rs.allDone.WaitOne();
				// This gets the response, which in turn uses the response stream, asynchronously
				r = (HttpWebResponse)req.GetResponse();
				Trace.WriteLine("got reponse", CATEGORY);

				context.http_status_code = r.StatusCode;

				Trace.WriteLine("StatusCode: " + r.StatusCode, CATEGORY);
				Trace.WriteLine("Last modified: " + r.LastModified.ToString(), CATEGORY);

				#region Http Resume

				
				// The first part records the server's Last-Modified time. Later parts compare
				// theirs against it, so they are not appended to a file that changed on the server
				// in between.
				if (context.download_first_part)
				{
					context.last_modified_first_part = r.LastModified;
				}
				else
				{
					context.last_modified_last_part = r.LastModified;
					
					TimeSpan time_diff = context.last_modified_last_part.Subtract(context.last_modified_first_part);

					// The gap is rounded to whole seconds and compared with the configured
					// threshold. Example: 10:00:00 and 10:02:00 differ by 120 s, which fails with
					// a threshold of 60.
					if (Math.Abs(Convert.ToInt32(time_diff.TotalSeconds)) > (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"]) // to many seconds away!
					{
						Trace.WriteLine("time difference too large (" + Math.Abs(Convert.ToInt32(time_diff.TotalSeconds)) + " seconds)", CATEGORY);

						return false;
					}
				}
				
				#endregion

				#region Http Resume

				// Reset so that a Content-Range from an earlier request cannot be mistaken for one
				// in this response.
				context.content_range = "";

				foreach (string i in r.Headers.Keys)
				{
					if (i == "Content-Range")
					{
						context.content_range = r.Headers[i];

						Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

						long current_start;
						long current_end;
						long total;
						
						// A continuation must match what is already on disk. Example: with 1200
						// bytes stored and a total of 2000, "bytes 1200-1999/2000" passes and
						// "bytes 0-1999/2000" fails. A header that cannot be parsed also fails the
						// request.
						if (parse_content_range(context.content_range, out current_start, out current_end, out total))
						{
							if (total != context.content_length)
							{
								Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
								return false;
							}
							if (current_start != context.bytes_received_total)
							{
								Trace.WriteLine("warning: range position mismatch, got " + current_start + ", expected " + context.bytes_received_total, CATEGORY);
								return false;
							}
						}
						else
						{
							return false;
						}

						break;
					}
				}
				
				#endregion 

				Trace.WriteLine("response URI: " + r.ResponseUri, CATEGORY);
				// Stores the final URI after any redirects. DownloadFileDirect sends its ranged
				// GETs there.
				context.content_uri = r.ResponseUri.ToString();

				// Only the first part's length is the file's total; later responses report just
				// the remaining range.
				if (context.download_first_part)
				{	
					context.content_length = r.ContentLength; // get total length
				}

				// Parameters such as "text/plain; charset=utf-8" are cut off so the value can
				// match the accepted list exactly.
				string content_type = r.ContentType;
								
				Trace.WriteLine("Content-Length: " + r.ContentLength, CATEGORY);
					
				// normalize content type
				if (content_type.StartsWith("text/plain"))
					content_type = "text/plain";

				if (context.accepted_content_type.Contains(content_type))
				{
					b = new BinaryReader(r.GetResponseStream());
					
					FileStream f = null;
					
					// Continuations append to the partial file; a first part creates the file or
					// truncates an existing one.
					if (context.internal_use_http_resume && !context.download_first_part)
					{
						f = new FileStream(context.localdownloadpath, FileMode.Append); // append from here
						bw = new BinaryWriter(f);
					}
					else
					{
						f = new FileStream(context.localdownloadpath, FileMode.Create); // override existing
						bw = new BinaryWriter(f);
					}

					// Copies the body in 8192-byte blocks. A read of 0 marks the end of the
					// stream.
					byte[] buffer = new byte[8192];

					int count = b.Read(buffer,0,8192);

					while (count > 0)
					{
						bw.Write(buffer,0,count);

						// Both counters grow with each block: the total drives the Range offset of
						// the next part, and the per-request count tells the resume loop whether
						// progress was made.
						context.bytes_received_total = context.bytes_received_total + count; // needed for resume
						context.bytes_received_in_last_request = context.bytes_received_in_last_request + count;
						if (update_downloadcount)
						{
							long c = (long)context.parm["AUDOWNLOADSIZE"];						
							c = c + Convert.ToInt64(count);
							context.parm["AUDOWNLOADSIZE"] = c;
						}

						count = b.Read(buffer,0,8192);

						// Polls the stop event without blocking after each block. When it is set,
						// the call returns false and leaves a partial file on disk.
						if (context.stopevent.WaitOne(0, false))
						{
							Trace.WriteLine("Stop requested", CATEGORY);
							return false;
						}
					}

					// Need to wait for callback completed 
					context.allDone.WaitOne();		
				
					r.Close();

					return true;
				}
				else
				{
					// A response in any other content type is not written to disk. Its status and
					// type are stored as the final error state instead.
					Trace.WriteLine("error: unexpected ContentType: " + r.ContentType, CATEGORY);
					Trace.WriteLine("error: StatusCode: " + (int)r.StatusCode, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_CONNECTION_UNEXPECTED_CONTENTTYPE;
					context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " + (int)r.StatusCode + " ContentType: " + r.ContentType;
				
					return false;
				}				
			}
			catch (WebException we)
			{
				// HTTP 417 comes back when the server or a proxy rejects the "Expect:
				// 100-continue" header that HttpWebRequest adds to POSTs. That one case is retried
				// without the header, and every other web error is recorded and fails the call.
				if (we.Response == null || ((HttpWebResponse)we.Response).StatusCode != HttpStatusCode.ExpectationFailed)
				{
					Trace.WriteLine("error: Web request error", CATEGORY);

					// ProtocolError means the server answered with an error status, which is
					// stored with its description. Other statuses, such as timeouts or name
					// resolution failures, store the exception message instead.
					if (we.Status == WebExceptionStatus.ProtocolError)
					{
						Trace.WriteLine("error: Protocol error", CATEGORY);
						Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)we.Response).StatusCode, CATEGORY);
						if (((HttpWebResponse)we.Response).StatusDescription != null)
						{
							Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)we.Response).StatusDescription, CATEGORY);
						}
						
						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_HTTP_STATUS_NIT_OK;
						context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)we.Response).StatusCode
							+ " " + (((HttpWebResponse)we.Response).StatusDescription != null ? ((HttpWebResponse)we.Response).StatusDescription : "");
					}
					else
					{
						Trace.WriteLine("error: Status: " + we.Status, CATEGORY);
						Trace.WriteLine("error: Message: " + we.Message, CATEGORY);

						context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_INTERNAL;
						context.parm["DOWNLOADFINALSTATEERROR"] = we.Message;
					}

					return false;
				}
				else
				{
					Trace.WriteLine("expectation failed", CATEGORY);
					return DownloadFilePost2_NoExpect100Continue(ref context, update_downloadcount);
				}
			}
			catch (Exception ex)
			{
				// Anything that is not a WebException, such as a file error or an unboxing failure
				// in parm, is reported as a local error.
				Trace.WriteLine("error: DownloadFilePost2() exception: " + ex.ToString(), CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_LOCAL;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				// Closes the writer, reader and response on every exit path, including the early
				// returns inside the try.
				if (bw != null) bw.Close();
				if (b != null) b.Close();				
				if (r != null) r.Close();
			}
		}
		/// <summary>
		/// Same download as DownloadFilePost2, but without the 100-continue handshake. It writes
		/// the POST body synchronously, and is used only after a 417 response. Unlike
		/// DownloadFilePost2, it does not retry again on web errors.
		/// </summary>
		private bool DownloadFilePost2_NoExpect100Continue(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
		{
			Trace.WriteLine("AuDownload::DownloadFilePost2_NoExpect100Continue()", CATEGORY);

			context.bytes_received_in_last_request = 0;

			BinaryWriter bw = null;
			BinaryReader b = null;
			HttpWebResponse r = null;

			try
			{
				string maincuri = context.current_server;

				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(context.remoteurl);

				CredentialCache mycache = new CredentialCache();
				mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
				mycache.Add(new Uri(maincuri), "Basic", new NetworkCredential(context.user, context.password));
				req.Credentials = mycache;
				req.PreAuthenticate = !context.proxyauthenabled;

				if (context.proxyenabled)
				{				
					WebProxy p = new WebProxy(context.proxyeserver + ":" + context.proxyport);
					
					if (context.proxyauthenabled)
					{
						NetworkCredential c = new NetworkCredential(context.proxyuser, context.proxypw, "");
						p.Credentials = c;
					}
					else
					{
						p.Credentials = CredentialCache.DefaultCredentials;
					}

					req.Proxy = p;
				}
				else
				{
					req.Proxy = GlobalProxySelection.GetEmptyWebProxy();
				}

				req.ContentType = "application/x-www-form-urlencoded";
								
				req.Method = "POST";

				req.ContentType = "application/x-www-form-urlencoded";

				// The Expect100Continue setting sits on the ServicePoint, which requests to the
				// same host share, so it also holds for later requests there.
				req.ServicePoint.Expect100Continue = false;

				// The body is written synchronously with the StreamWriter's default UTF-8
				// encoding, while ReadCallback uses ASCII.
				StreamWriter w = new StreamWriter(req.GetRequestStream());

				w.Write(context.postdata);

				w.Close();

				#region Http Resume
				
				if (context.internal_use_http_resume && !context.download_first_part)
				{
					req.AddRange(Convert.ToInt32(context.bytes_received_total));
				}
				
				#endregion
				
				r = (HttpWebResponse)req.GetResponse();
				
				Trace.WriteLine("got reponse", CATEGORY);

				context.http_status_code = r.StatusCode;

				Trace.WriteLine("StatusCode: " + r.StatusCode, CATEGORY);
				Trace.WriteLine("Last modified: " + r.LastModified.ToString(), CATEGORY);

				#region Http Resume			
				
				// The same Last-Modified and Content-Range checks as in DownloadFilePost2 keep
				// continuation parts consistent with the first one.
				if (context.download_first_part)
				{
					context.last_modified_first_part = r.LastModified;
				}
				else
				{
					context.last_modified_last_part = r.LastModified;
					
					TimeSpan time_diff = context.last_modified_last_part.Subtract(context.last_modified_first_part);

					if (Math.Abs(Convert.ToInt32(time_diff.TotalSeconds)) > (int)context.parm["HTTPRESUMETIMESTAMPTHRESHOLD"]) // to many seconds away!
					{
						Trace.WriteLine("time difference too large (" + Math.Abs(Convert.ToInt32(time_diff.TotalSeconds)) + " seconds)", CATEGORY);

						return false;
					}
				}
				
				#endregion

				#region Http Resume

				context.content_range = "";

				foreach (string i in r.Headers.Keys)
				{
					if (i == "Content-Range")
					{
						context.content_range = r.Headers[i];

						Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

						long current_start;
						long current_end;
						long total;
						
						if (parse_content_range(context.content_range, out current_start, out current_end, out total))
						{
							if (total != context.content_length)
							{
								Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);
								return false;
							}
							if (current_start != context.bytes_received_total)
							{
								Trace.WriteLine("warning: range position mismatch, got " + current_start + ", expected " + context.bytes_received_total, CATEGORY);
								return false;
							}
						}
						else
						{
							return false;
						}

						break;
					}
				}
				
				#endregion 

				Trace.WriteLine("response URI: " + r.ResponseUri, CATEGORY);
				context.content_uri = r.ResponseUri.ToString();

				if (context.download_first_part)
				{	
					context.content_length = r.ContentLength; // get total length
				}

				string content_type = r.ContentType;
								
				Trace.WriteLine("Content-Length: " + r.ContentLength, CATEGORY);
					
				// normalize content type
				if (content_type.StartsWith("text/plain"))
					content_type = "text/plain";

				// Only accepted content types are written; others are recorded as an error state,
				// as in DownloadFilePost2.
				if (context.accepted_content_type.Contains(content_type))
				{
					b = new BinaryReader(r.GetResponseStream());
					
					FileStream f = null;
					
					if (context.internal_use_http_resume && !context.download_first_part)
					{
						f = new FileStream(context.localdownloadpath, FileMode.Append); // append from here
						bw = new BinaryWriter(f);
					}
					else
					{
						f = new FileStream(context.localdownloadpath, FileMode.Create); // override existing
						bw = new BinaryWriter(f);
					}

					byte[] buffer = new byte[8192];

					int count = b.Read(buffer,0,8192);

					// Writes and counts each 8192-byte block and polls the stop event, in the same
					// way as DownloadFilePost2.
					while (count > 0)
					{
						bw.Write(buffer,0,count);

						context.bytes_received_total = context.bytes_received_total + count; // needed for resume
						context.bytes_received_in_last_request = context.bytes_received_in_last_request + count;
						if (update_downloadcount)
						{
							long c = (long)context.parm["AUDOWNLOADSIZE"];						
							c = c + Convert.ToInt64(count);
							context.parm["AUDOWNLOADSIZE"] = c;
						}

						count = b.Read(buffer,0,8192);

						if (context.stopevent.WaitOne(0, false))
						{
							Trace.WriteLine("Stop requested", CATEGORY);
							return false;
						}
					}

					// Need to wait for callback completed 
					context.allDone.WaitOne();		
				
					r.Close();

					return true;
				}
				else
				{
					Trace.WriteLine("error: unexpected ContentType: " + r.ContentType, CATEGORY);
					Trace.WriteLine("error: StatusCode: " + (int)r.StatusCode, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_CONNECTION_UNEXPECTED_CONTENTTYPE;
					context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " + (int)r.StatusCode + " ContentType: " + r.ContentType;
				
					return false;
				}				
			}
			catch (WebException we)
			{
				// Every web error, including 417, is recorded as a final state here and fails the
				// call.
				Trace.WriteLine("error: Web request error", CATEGORY);

				if (we.Status == WebExceptionStatus.ProtocolError)
				{
					Trace.WriteLine("error: Protocol error", CATEGORY);
					Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)we.Response).StatusCode, CATEGORY);
					if (((HttpWebResponse)we.Response).StatusDescription != null)
					{
						Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)we.Response).StatusDescription, CATEGORY);
					}

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_HTTP_STATUS_NIT_OK;
					context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)we.Response).StatusCode
						+ " " + (((HttpWebResponse)we.Response).StatusDescription != null ? ((HttpWebResponse)we.Response).StatusDescription : "");
				}
				else
				{
					Trace.WriteLine("error: Status: " + we.Status, CATEGORY);
					Trace.WriteLine("error: Message: " + we.Message, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_INTERNAL;
					context.parm["DOWNLOADFINALSTATEERROR"] = we.Message;
				}

				return false;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: DownloadFilePost2_NoExpect100Continue() exception: " + ex.ToString(), CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_LOCAL;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				if (bw != null) bw.Close();
				if (b != null) b.Close();				
				if (r != null) r.Close();
			}
		}

		/// <summary>
		/// Fetches a continuation part with a ranged GET to context.content_uri, the URI recorded
		/// by the first POST, so later parts skip the license POST. It applies the same consistency
		/// checks before appending to the partial file.
		/// </summary>
		private bool DownloadFileDirect(ref LANDETRO.Common.AutoUpdate.CONTEXT context, bool update_downloadcount)
		{
			Trace.WriteLine("AuDownload::DownloadFileDirect()", CATEGORY);

			context.bytes_received_in_last_request = 0;

			BinaryWriter bw = null;
			BinaryReader b = null;
			HttpWebResponse r = null;

			try
			{
				string maincuri = context.current_server;

				// A request to content_uri assumes an earlier POST has already set it.
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(context.content_uri);

				CredentialCache mycache = new CredentialCache();
				// The credential cache is still keyed on remoteurl and the server base URI, not on
				// content_uri.
				mycache.Add(new Uri(context.remoteurl), "Basic", new NetworkCredential(context.user, context.password));
				mycache.Add(new Uri(maincuri), "Basic", new NetworkCredential(context.user, context.password));
				req.Credentials = mycache;
				req.PreAuthenticate = !context.proxyauthenabled;

				if (context.proxyenabled)
				{				
					WebProxy p = new WebProxy(context.proxyeserver + ":" + context.proxyport);
					
					if (context.proxyauthenabled)
					{
						NetworkCredential c = new NetworkCredential(context.proxyuser, context.proxypw, "");
						p.Credentials = c;
					}
					else
					{
						p.Credentials = CredentialCache.DefaultCredentials;
					}

					req.Proxy = p;
				}
				else
				{
					req.Proxy = GlobalProxySelection.GetEmptyWebProxy();
				}

				#region Http Resume
				
				if (context.internal_use_http_resume && !context.download_first_part)
				{
					req.AddRange(Convert.ToInt32(context.bytes_received_total));
				}
				
				#endregion
				
				// A GET with no body, so no request stream or callback is involved.
				req.Method = "GET";

				r = (HttpWebResponse)req.GetResponse();
			
				Trace.WriteLine("got reponse", CATEGORY);

				context.http_status_code = r.StatusCode;

				Trace.WriteLine("StatusCode: " + r.StatusCode, CATEGORY);
				Trace.WriteLine("Last modified: " + r.LastModified.ToString(), CATEGORY);

				#region Http Resume			
				
				if (context.download_first_part)
				{
					context.last_modified_first_part = r.LastModified;
				}
				else
				{
					context.last_modified_last_part = r.LastModified;
					
					TimeSpan time_diff = context.last_modified_last_part.Subtract(context.last_modified_first_part);

					// TimeSpan.Hours is only the hours component of the difference: 1 day 2 hours
					// yields 2. The bound is a fixed 5 hours, not the configured seconds
					// threshold, so a 4 h 59 min gap passes and 6 h fails.
					if (Math.Abs(time_diff.Hours) > 5) // to many hours away!
					{
						Trace.WriteLine("time difference too large (" + Math.Abs(time_diff.Hours) + " hours)", CATEGORY);

						return false;
					}
				}
				
				#endregion

				#region Http Resume

				// Cleared so the check after the loop can tell whether this response carried a
				// Content-Range at all.
				context.content_range = "";

				foreach (string i in r.Headers.Keys)
				{
					if (i == "Content-Range")
					{
						context.content_range = r.Headers[i];

						Trace.WriteLine("Content-Range: " + context.content_range, CATEGORY);

						long current_start;
						long current_end;
						long total;
						
						if (parse_content_range(context.content_range, out current_start, out current_end, out total))
						{
							if (total != context.content_length)
							{
								Trace.WriteLine("warning: content length mismatch, got " + total + ", expetected " + context.content_length, CATEGORY);

								return false;
							}
							if (current_start != context.bytes_received_total)
							{
								Trace.WriteLine("warning: range position mismatch, got " + current_start + ", expected " + context.bytes_received_total, CATEGORY);

								return false;
							}
						}
						else
						{
							return false;
						}

						break;
					}
				}

				// A continuation without Content-Range means the server ignored the Range header.
				// Appending the full body would corrupt the file, so the part is refused.
				if (context.content_range == "" && !context.download_first_part)
				{
					Trace.WriteLine("warning: no Content-Range, the whole file came again", CATEGORY);
					return false;
				}
				
				#endregion 

				Trace.WriteLine("response URI: " + r.ResponseUri, CATEGORY);
				
				// This stays true only if DownloadFilePost calls this method with
				// download_first_part set, which it never does.
				if (context.download_first_part)
				{	
					context.content_length = r.ContentLength; // get total length
				}

				string content_type = r.ContentType;
								
				Trace.WriteLine("Content-Length: " + r.ContentLength, CATEGORY);

				// normalize content type
				if (content_type.StartsWith("text/plain"))
					content_type = "text/plain";

				// The content-type gate, block copy and stop polling match the POST variants.
				if (context.accepted_content_type.Contains(content_type))
				{
					b = new BinaryReader(r.GetResponseStream());
					
					FileStream f = null;
					
					if (context.internal_use_http_resume && !context.download_first_part)
					{
						f = new FileStream(context.localdownloadpath, FileMode.Append); // append from here
						bw = new BinaryWriter(f);
					}
					else
					{
						f = new FileStream(context.localdownloadpath, FileMode.Create); // override existing
						bw = new BinaryWriter(f);
					}

					byte[] buffer = new byte[8192];

					// Appends in 8192-byte blocks and advances both progress counters, as in the
					// POST variants.
					int count = b.Read(buffer,0,8192);

					while (count > 0)
					{
						bw.Write(buffer,0,count);

						context.bytes_received_total = context.bytes_received_total + count; // needed for resume
						context.bytes_received_in_last_request = context.bytes_received_in_last_request + count;
						if (update_downloadcount)
						{
							long c = (long)context.parm["AUDOWNLOADSIZE"];						
							c = c + Convert.ToInt64(count);
							context.parm["AUDOWNLOADSIZE"] = c;
						}

						count = b.Read(buffer, 0, 8192);

						if (context.stopevent.WaitOne(0, false))
						{
							Trace.WriteLine("Stop requested", CATEGORY);
							return false;
						}
					}

					// Need to wait for callback completed 
					context.allDone.WaitOne();		
				
					r.Close();

					return true;
				}
				else
				{
					Trace.WriteLine("error: unexpected ContentType: " + r.ContentType, CATEGORY);
					Trace.WriteLine("error: StatusCode: " + (int)r.StatusCode, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_CONNECTION_UNEXPECTED_CONTENTTYPE;
					context.parm["DOWNLOADFINALSTATEERROR"] = "Status: " + (int)r.StatusCode + " ContentType: " + r.ContentType;

					return false;
				}
				
			}
			catch (WebException we)
			{
				// Web errors are mapped in the same way as in
				// DownloadFilePost2_NoExpect100Continue, with no retry.
				Trace.WriteLine("error: Web request error", CATEGORY);

				if (we.Status == WebExceptionStatus.ProtocolError)
				{
					Trace.WriteLine("error: Protocol error", CATEGORY);
					Trace.WriteLine("error: Status: " + (int)((HttpWebResponse)we.Response).StatusCode, CATEGORY);
					if (((HttpWebResponse)we.Response).StatusDescription != null)
					{
						Trace.WriteLine("error: Status Description: " + ((HttpWebResponse)we.Response).StatusDescription, CATEGORY);
					}

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_HTTP_STATUS_NIT_OK;
					context.parm["DOWNLOADFINALSTATEERROR"] = "Server response: " + (int)((HttpWebResponse)we.Response).StatusCode
						+ " " + (((HttpWebResponse)we.Response).StatusDescription != null ? ((HttpWebResponse)we.Response).StatusDescription : "");
				}
				else
				{
					Trace.WriteLine("error: Status: " + we.Status, CATEGORY);
					Trace.WriteLine("error: Message: " + we.Message, CATEGORY);

					context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_INTERNAL;
					context.parm["DOWNLOADFINALSTATEERROR"] = we.Message;
				}

				return false;
			}
			catch (Exception ex)
			{
				// The trace names DownloadFilePost2 even though it is logged from this method.
				Trace.WriteLine("error: DownloadFilePost2() exception: " + ex.ToString(), CATEGORY);
				context.parm["DOWNLOADFINALSTATE"] = DOWNLOADFINALSTATE.NETWORK_ERROR_NET_LOCAL;
				context.parm["DOWNLOADFINALSTATEERROR"] = ex.Message;
				return false;
			}
			finally
			{
				if (bw != null) bw.Close();
				if (b != null) b.Close();				
				if (r != null) r.Close();
			}
		}		

		/// <summary>
		/// Completion callback for BeginGetRequestStream, run on a thread-pool thread. It writes
		/// the ASCII-encoded POST body, closes the stream and signals the RequestState event that
		/// DownloadFilePost2 waits on.
		/// </summary>
		private static void ReadCallback(IAsyncResult asynchronousResult)
		{
			Trace.WriteLine("ReadCallback()", CATEGORY);

			Stream io = null;
			ManualResetEvent allDone = null;
			// Get the RequestState object from the async result.
			try
			{
				// AsyncState is the RequestState passed to BeginGetRequestStream in
				// DownloadFilePost2.
				RequestState rs = (RequestState) asynchronousResult.AsyncState;

				// signal least async request for the stream completion
				allDone = rs.allDone;

				// Get the WebRequest.
				WebRequest myWebRequest1 = rs.Request;

				// End the Asynchronus request to get the request stream.
				io = myWebRequest1.EndGetRequestStream(asynchronousResult);

				// Gets the post data
				string Postdata = rs.PostData;

				// Convert the post data to a ASCIIEncoding encoded string.
				ASCIIEncoding encoding = new ASCIIEncoding();
				// ASCIIEncoding turns each character outside ASCII into '?', so the byte count
				// equals Postdata.Length.
				byte[] ByteArray = encoding.GetBytes(Postdata);

				// Write the post data into the Request Stream
				io.Write(ByteArray, 0, Postdata.Length);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("error: ReadCallback exception:" + ex.Message, CATEGORY);
			}
			finally
			{
				// Closing the request stream completes the body; GetResponse in the waiting thread
				// depends on that.
				if (io != null)
				{
					io.Close();
				}
				// Signalled in finally, so the wait in DownloadFilePost2 is released even when
				// ending the request or writing the body throws.
				if (allDone != null)
				{
					// Signal complete to calling thread
					allDone.Set();
				}
			}
		}
		
		/// <summary>
		/// Parses a Content-Range value such as "bytes 500-999/2000" into start 500, end 999 and
		/// total 2000. It returns false, with all three values set to 0, when the value does not
		/// match or cannot be converted.
		/// </summary>
		private bool parse_content_range(string s, out long start, out long end, out long total)
		{
			start = 0;
			end = 0;
			total = 0;

			try
			{
				Regex regex = new Regex(@"bytes (\d+)\-(\d+)\/(\d+)", RegexOptions.IgnoreCase);

				Match m = regex.Match(s);

				if (m.Success)
				{
					// Convert.ToInt32 throws OverflowException for numbers above Int32.MaxValue;
					// the catch below turns that into false.
					start = Convert.ToInt32(m.Groups[1].Value, 10);
					end = Convert.ToInt32(m.Groups[2].Value, 10);
					total = Convert.ToInt32(m.Groups[3].Value, 10);

					return true;
				}
				else
				{
					// No match is logged and returned as false without throwing.
					Trace.WriteLine("no regex match", CATEGORY);
					return false;
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("parse_content_range exception: " + ex.ToString(), CATEGORY);
				return false;
			}
		}
	}
}
