// Stand-in for the update download server behind the licence check; it judges no key.
// usage: UpdateServer.exe <prefix, e.g. http://127.0.0.1:8731/> <folder>
// POST /license/landetro.key redirects to the file named by the form's path; GET serves it from <folder>.
using System;
using System.IO;
using System.Net;

namespace ContentSecurity.AutoUpdate.Stubs
{
	public class UpdateServer
	{
		public static void Main(string[] args)
		{
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(args[0]);
			listener.Start();
			Console.WriteLine("serving " + args[1] + " on " + args[0]);

			while (true)
			{
				HttpListenerContext c = listener.GetContext();

				try
				{
					Serve(c.Request, c.Response, args[1]);
				}
				catch (Exception ex)
				{
					Console.WriteLine("error: " + ex.Message);
				}
				finally
				{
					c.Response.Close();
				}
			}
		}

		private static void Serve(HttpListenerRequest req, HttpListenerResponse res, string folder)
		{
			string path = req.Url.AbsolutePath;

			if (req.HttpMethod == "POST" && path == "/license/landetro.key")
			{
				string form = new StreamReader(req.InputStream).ReadToEnd();
				Console.WriteLine("POST " + path + " " + form);

				foreach (string field in form.Split('&'))
				{
					if (field.StartsWith("path="))
					{
						res.Redirect("/" + Uri.UnescapeDataString(field.Substring(5)).TrimStart('/'));
						return;
					}
				}
				res.StatusCode = 400;
				return;
			}

			string file = Path.Combine(folder, path.TrimStart('/'));
			string range = req.Headers["Range"];
			Console.WriteLine(req.HttpMethod + " " + path + " " + range);

			if (req.HttpMethod != "GET" || !File.Exists(file))
			{
				res.StatusCode = 404;
				return;
			}

			byte[] data = File.ReadAllBytes(file);
			int start = 0;

			if (range != null && range.StartsWith("bytes=") && range.EndsWith("-"))
			{
				start = Convert.ToInt32(range.Substring(6, range.Length - 7));
				res.StatusCode = 206;
				res.AddHeader("Content-Range", "bytes " + start + "-" + (data.Length - 1) + "/" + data.Length);
			}

			res.ContentType = "application/zip";
			res.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(file).ToString("r"));
			res.ContentLength64 = data.Length - start;
			res.OutputStream.Write(data, start, data.Length - start);
		}
	}
}
