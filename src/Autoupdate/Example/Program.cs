// Example host: plays the AutoUpdate engine's part for the McAfee plug-in.
// usage: Example.exe <local c3version> <remote c3version> <vendorversionnumberoffset>
using System;
using System.Collections.Specialized;
using System.Configuration;
using ContentSecurity.AutoUpdate.MCAFEE;
using LANDETRO.Common.AutoUpdate;

namespace ContentSecurity.AutoUpdate.Example
{
	public class Program
	{
		public static void Main(string[] args)
		{
			// Context copies settings and arguments into a new CONTEXT; Run then lets the McAfee
			// updater record its outcome in ctx.parm, which the two lines below print.
			CONTEXT ctx = Context(ConfigurationManager.AppSettings, args);

			Run(ref ctx);

			// A key the updater never set reads as null from the Hashtable and prints as an empty
			// value. This happens when Init fails or when the local and remote versions are equal.
			Console.WriteLine("DOWNLOADFINALSTATE: " + ctx.parm["DOWNLOADFINALSTATE"]);
			Console.WriteLine("DOWNLOADFINALSTATEERROR: " + ctx.parm["DOWNLOADFINALSTATEERROR"]);
		}

		/// <summary>
		/// Expects at least three numeric arguments: a missing one throws IndexOutOfRangeException
		/// and a non-numeric one throws FormatException. A missing setting gives null, which
		/// Convert.ToBoolean and Convert.ToInt32 turn into false and 0, so an absent proxyport
		/// becomes 0.
		/// </summary>
		public static CONTEXT Context(NameValueCollection settings, string[] args)
		{
			CONTEXT ctx = new CONTEXT();

			ctx.local_version.c3version = Convert.ToInt32(args[0]);
			ctx.remote_version.c3version = Convert.ToInt32(args[1]);
			ctx.remote_version.vendorversionnumberoffset = Convert.ToInt32(args[2]);

			ctx.current_server = settings["current_server"];
			ctx.remotepath = settings["remotepath"];
			ctx.licensekey = settings["licensekey"];
			ctx.administratoremail = settings["administratoremail"];
			ctx.prodcode = settings["prodcode"];
			ctx.prodver = settings["prodver"];
			ctx.build = settings["build"];
			ctx.installID = settings["installID"];
			ctx.user = settings["user"];
			ctx.password = settings["password"];

			ctx.engine_upd_directory = settings["engine_upd_directory"];
			ctx.engine_temp_directory = settings["engine_temp_directory"];
			ctx.unzipped_inner_dir = settings["unzipped_inner_dir"];

			ctx.parm["USEHTTPRESUMEDIFFUPDATE"] = Convert.ToBoolean(settings["USEHTTPRESUMEDIFFUPDATE"]);
			ctx.parm["HTTPRESUMETIMESTAMPTHRESHOLD"] = Convert.ToInt32(settings["HTTPRESUMETIMESTAMPTHRESHOLD"]);

			ctx.proxyenabled = Convert.ToBoolean(settings["proxyenabled"]);
			ctx.proxyeserver = settings["proxyeserver"];
			ctx.proxyport = Convert.ToInt32(settings["proxyport"]);
			ctx.proxyauthenabled = Convert.ToBoolean(settings["proxyauthenabled"]);
			ctx.proxyuser = settings["proxyuser"];
			ctx.proxypw = settings["proxypw"];

			return ctx;
		}

		/// <summary>
		/// DoWork and Uninit run only after Init returns true; otherwise ctx is left exactly as
		/// Context built it.
		/// </summary>
		public static void Run(ref CONTEXT ctx)
		{
			IVendorUpdater updater = new Mcafee();

			if (updater.Init())
			{
				updater.DoWork(ref ctx);
				updater.Uninit();
			}
		}
	}
}
