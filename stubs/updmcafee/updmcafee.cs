// Stand-in for updmcafee.exe, McAfee's merge tool: it appends the downloaded diffs in order to one file.
// usage: updmcafee.exe <temp> <inner> r1 r2
using System;
using System.IO;

namespace ContentSecurity.AutoUpdate.Stubs
{
	public class updmcafee
	{
		public static int Main(string[] args)
		{
			int r1 = Convert.ToInt32(args[2]);
			int r2 = Convert.ToInt32(args[3]);

			if (r2 < r1)
			{
				Console.WriteLine("nothing to merge");
				return 1;
			}

			for (int v = r1; v <= r2; v++)
			{
				if (!File.Exists(gemfile(args[0], v)))
				{
					Console.WriteLine("missing: " + gemfile(args[0], v));
					return 1;
				}
			}

			Directory.CreateDirectory(args[1]);

			using (FileStream merged = new FileStream(Path.Combine(args[1], "avv.dat"), FileMode.Append))
			{
				for (int v = r1; v <= r2; v++)
				{
					byte[] data = File.ReadAllBytes(gemfile(args[0], v));
					merged.Write(data, 0, data.Length);
					Console.WriteLine("merged: " + gemfile(args[0], v));
				}
			}

			return 0;
		}

		private static string gemfile(string temp, int version)
		{
			return temp + "\\" + (version - 1) + version + "avv.gem";
		}
	}
}
