/*
 * Runs the McAfee updater end to end through Program.Context and Program.Run, against the
 * UpdateServer child process or scripted raw-TCP answers from Listen. The constructor gives each
 * test three things: a temp folder with gems for 1→2 and 2→3, a running server, and default
 * settings that tests change before Update. Dispose undoes all three. Tests check the final state
 * in ctx.parm, the merged avv.dat and the recorded requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using ContentSecurity.AutoUpdate.Example;
using LANDETRO.Common.AutoUpdate;
using Xunit;

namespace ContentSecurity.AutoUpdate.MCAFEE.Tests
{
	public class McafeeTests : IDisposable
	{
		/// <summary>
		/// The form posted for the 1→2 gem; its path field names the file UpdateServer redirects
		/// to.
		/// </summary>
		const string FORM = "license=KEY&path=/mcafee/c4/12avv.gem&email=admin@localhost&prodcode=C3&prodver=4&build=1&InstallID=test";
		/// <summary>
		/// A whole 200 answer with a 10-byte body; tests cut the body or change the content type to
		/// stage failures.
		/// </summary>
		const string GEM = "HTTP/1.1 200 OK\r\nContent-Type: application/zip\r\nContent-Length: 10\r\nConnection: close\r\n\r\nfirst diff";

		string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		NameValueCollection settings = new NameValueCollection();
		List<string> requests = new List<string>();
		List<TcpListener> listeners = new List<TcpListener>();
		Process server;

		public McafeeTests()
		{
			Directory.CreateDirectory(dir + "/gems/mcafee/c4");
			File.WriteAllText(dir + "/gems/mcafee/c4/12avv.gem", "first diff");
			File.WriteAllText(dir + "/gems/mcafee/c4/23avv.gem", "second diff");

			string prefix = "http://127.0.0.1:" + FreePort();
			ProcessStartInfo info = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateServer.exe"), prefix + "/ " + dir + "/gems");
			info.UseShellExecute = false;
			info.RedirectStandardOutput = true;
			server = Process.Start(info);
			// Waits for the server's first line, which it prints only after it has started
			// listening.
			server.StandardOutput.ReadLine();

			settings["current_server"] = prefix;
			settings["remotepath"] = "/mcafee";
			settings["licensekey"] = "KEY";
			settings["administratoremail"] = "admin@localhost";
			settings["prodcode"] = "C3";
			settings["prodver"] = "4";
			settings["build"] = "1";
			settings["installID"] = "test";
			settings["user"] = "user";
			settings["password"] = "password";
			settings["engine_upd_directory"] = AppDomain.CurrentDomain.BaseDirectory;
			settings["engine_temp_directory"] = dir + "/tmp";
			settings["unzipped_inner_dir"] = dir + "/inner";
			// Resume is off unless a test turns it on.
			settings["USEHTTPRESUMEDIFFUPDATE"] = "false";
			settings["HTTPRESUMETIMESTAMPTHRESHOLD"] = "60";
		}

		public void Dispose()
		{
			foreach (TcpListener listener in listeners)
				listener.Stop();
			if (!server.HasExited)
				server.Kill();
			Directory.Delete(dir, true);
		}

		[Fact]
		public void Update_DownloadsEachVersionMergesAndDeletes()
		{
			// With equal versions there is no final state and nothing is merged.
			CONTEXT ctx = Update("3", "3");

			Assert.Null(ctx.parm["DOWNLOADFINALSTATE"]);
			Assert.Null(Merged());

			// Going from 1 to 3 fetches 12avv.gem then 23avv.gem, merges them in that order and
			// deletes both.
			ctx = Update("1", "3");

			Assert.Equal(DOWNLOADFINALSTATE.SUCCESS_UPDATED, ctx.parm["DOWNLOADFINALSTATE"]);
			Assert.Equal("first diffsecond diff", Merged());
			Assert.False(File.Exists(ctx.engine_temp_directory + "\\12avv.gem"));
			Assert.False(File.Exists(ctx.engine_temp_directory + "\\23avv.gem"));

			// Killing the server first lets ReadToEnd reach the end of its output; exactly two
			// POSTs mean one licence request per version.
			server.Kill();
			server.WaitForExit();
			string log = server.StandardOutput.ReadToEnd();
			Assert.Contains("POST /license/landetro.key " + FORM + "\n", log);
			Assert.Contains("POST /license/landetro.key " + FORM.Replace("12avv", "23avv") + "\n", log);
			Assert.Equal(2, Regex.Matches(log, "POST ").Count);
		}

		[Fact]
		public void DownloadFailures_StopTheUpdateAndSayWhy()
		{
			// No 34avv.gem exists, so the file the POST is redirected to answers 404.
			CONTEXT ctx = Update("3", "4");
			Assert.Equal(DOWNLOADFINALSTATE.NETWORK_ERROR_HTTP_STATUS_NIT_OK, ctx.parm["DOWNLOADFINALSTATE"]);
			Assert.StartsWith("Server response: 404 ", (string)ctx.parm["DOWNLOADFINALSTATEERROR"]);

			// Settings carry over, so the later cases also keep this missing temp folder yet still
			// report their network states.
			settings["engine_temp_directory"] = dir + "/missing/tmp";
			Assert.Equal(DOWNLOADFINALSTATE.NETWORK_ERROR_NET_LOCAL, Update("1", "2").parm["DOWNLOADFINALSTATE"]);

			// Nothing listens on a port just freed by FreePort, so the connection is refused.
			settings["current_server"] = "http://127.0.0.1:" + FreePort();
			Assert.Equal(DOWNLOADFINALSTATE.NETWORK_ERROR_NET_INTERNAL, Update("1", "2").parm["DOWNLOADFINALSTATE"]);

			settings["current_server"] = "http://127.0.0.1:" + Listen(GEM.Replace("application/zip", "text/html"));
			Assert.Equal(DOWNLOADFINALSTATE.NETWORK_ERROR_CONNECTION_UNEXPECTED_CONTENTTYPE, Update("1", "2").parm["DOWNLOADFINALSTATE"]);

			Assert.Null(Merged());
		}

		/// <summary>
		/// The stage redirects, then sends 5 of 10 promised bytes and closes, then answers bytes
		/// 5-9. A total of 10 completes "first diff"; 11 disagrees with the first length of 10, and
		/// nothing is merged.
		/// </summary>
		[Theory]
		[InlineData("10", "first diff")]
		[InlineData("11", null)]
		public void Resume_GoesOnWithRangedGetsOfTheResponseUri(string total, string merged)
		{
			settings["USEHTTPRESUMEDIFFUPDATE"] = "true";
			settings["current_server"] = "http://127.0.0.1:" + Listen(
				"HTTP/1.1 302 Found\r\nLocation: /12avv.gem\r\nContent-Length: 0\r\n\r\n",
				GEM.Replace("first diff", "first"),
				"HTTP/1.1 206 Partial Content\r\nContent-Type: application/zip\r\nContent-Range: bytes 5-9/" + total + "\r\nContent-Length: 5\r\nConnection: close\r\n\r\n diff");

			Update("1", "2");

			Assert.Equal(merged, Merged());
			// The resumed GET goes to the redirect's target and starts at byte 5, the count
			// already received.
			Assert.StartsWith("GET /12avv.gem ", requests[2]);
			Assert.Contains("Range: bytes=5-", requests[2]);
		}

		[Fact]
		public void Resume_EndsWhenTheRangeIsAnsweredWithTheWholeFile()
		{
			settings["USEHTTPRESUMEDIFFUPDATE"] = "true";
			settings["current_server"] = "http://127.0.0.1:" + Listen(GEM.Replace("first diff", "first"), GEM, GEM);

			Update("1", "2");

			Assert.Equal(2, requests.Count);
			Assert.Null(Merged());
		}

		[Fact]
		public void ExpectationFailed_PostsAgainWithoutExpect()
		{
			// Listen answers 417 without reading the body of the request that sent Expect; the
			// retry drops Expect and sends basic credentials and the whole form.
			settings["current_server"] = "http://127.0.0.1:" + Listen("HTTP/1.1 417 Expectation Failed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", GEM);

			Assert.Equal(DOWNLOADFINALSTATE.SUCCESS_UPDATED, Update("1", "2").parm["DOWNLOADFINALSTATE"]);
			Assert.Contains("Expect: 100-continue", requests[0]);
			Assert.DoesNotContain("Expect:", requests[1]);
			Assert.Contains("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:password")), requests[1]);
			Assert.EndsWith("\r\n\r\n" + FORM, requests[1]);
		}

		[Fact]
		public void Proxy_AnswersTheChallengeWithProxyCredentials()
		{
			// Through the proxy the client sends the absolute URI; Listen keeps the connection
			// after the 407, and the retry carries the proxy credentials.
			settings["current_server"] = "http://mcafee.update.invalid";
			settings["proxyenabled"] = "true";
			settings["proxyeserver"] = "127.0.0.1";
			settings["proxyport"] = Listen("HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\n\r\n", GEM).ToString();
			settings["proxyauthenabled"] = "true";
			settings["proxyuser"] = "puser";
			settings["proxypw"] = "ppw";

			Assert.Equal(DOWNLOADFINALSTATE.SUCCESS_UPDATED, Update("1", "2").parm["DOWNLOADFINALSTATE"]);
			Assert.StartsWith("POST http://mcafee.update.invalid/license/landetro.key ", requests[1]);
			Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("puser:ppw")), requests[1]);
		}

		[Fact]
		public void Stop_EndsTheDownloadWithoutMerge()
		{
			// With stop set before Run there is no final state and nothing is merged.
			CONTEXT ctx = Program.Context(settings, new[] { "1", "3", "0" });
			ctx.stopevent.Set();

			Program.Run(ref ctx);

			Assert.Null(ctx.parm["DOWNLOADFINALSTATE"]);
			Assert.Null(Merged());

			settings["USEHTTPRESUMEDIFFUPDATE"] = "true";
			// With resume on, the set stop event prevents the ranged request after the short first
			// answer.
			settings["current_server"] = "http://127.0.0.1:" + Listen(GEM.Replace("first diff", "first"), GEM);
			ctx = Program.Context(settings, new[] { "1", "2", "0" });
			ctx.stopevent.Set();

			Program.Run(ref ctx);

			Assert.Single(requests);
			Assert.Null(Merged());
		}

		CONTEXT Update(string local, string remote)
		{
			CONTEXT ctx = Program.Context(settings, new[] { local, remote, "0" });
			Program.Run(ref ctx);
			return ctx;
		}

		string Merged()
		{
			return File.Exists(dir + "/inner/avv.dat") ? File.ReadAllText(dir + "/inner/avv.dat") : null;
		}

		/// <summary>
		/// Port 0 lets the OS choose; after Stop nothing listens there, which the
		/// refused-connection case needs.
		/// </summary>
		static int FreePort()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		// stages what the stand-in server can't: the answers go out in turn, on one connection until one says close;
		// answers left over wait until the test ends, and the stage ends when the test or the client closes
		int Listen(params string[] answers)
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			listeners.Add(listener);
			new Thread(() =>
			{
				TcpClient client = null;
				try
				{
					foreach (string answer in answers)
					{
						// The connection is reused until an answer closes it.
						client = client ?? listener.AcceptTcpClient();
						NetworkStream s = client.GetStream();
						string request = "";
						int b;
						// Headers are read byte by byte up to the blank line; a closed stream
						// returns -1, which ends the loop.
						while (!request.EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0)
							request += (char)b;
						Match length = Regex.Match(request, "Content-Length: (\\d+)");
						int left = length.Success ? int.Parse(length.Groups[1].Value) : 0;
						// A client sending Expect waits for an answer before sending its body, so
						// the body is not read here.
						for (; left > 0 && !request.Contains("Expect:"); left--)
							request += (char)s.ReadByte();
						requests.Add(request);
						byte[] bytes = Encoding.ASCII.GetBytes(answer);
						s.Write(bytes, 0, bytes.Length);
						if (answer.Contains("Connection: close"))
						{
							client.Close();
							client = null;
						}
						// On a kept connection the unread body follows the answer and is skipped,
						// so the next headers start aligned.
						for (; client != null && left > 0; left--)
							s.ReadByte();
					}
					listener.Stop();
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
			return ((IPEndPoint)listener.LocalEndpoint).Port;
		}
	}
}
