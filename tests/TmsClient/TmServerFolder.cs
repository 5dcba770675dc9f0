using System;
using System.IO;
using System.Text;

namespace Tests.TmsClient
{
	/// <summary>
	/// A fresh folder that plays the TM server for the native stand-in (TMSTUB_ROOT): channel 1
	/// with RTU 1 holding status points 1..400 (status = point % 2), RTU 2 with analog and
	/// accumulator points, and channel 3 with one RTU.
	/// </summary>
	public sealed class TmServerFolder : IDisposable
	{
		public string Root { get; private set; }

		public TmServerFolder()
		{
			Root = Path.Combine(Path.GetTempPath(), "tmstub-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(Root, "CfShare"));
			var vTable = new StringBuilder("# ch rtu point kind value flags name\n");
			vTable.Append("1 0 0 CH 0 0 Main channel\n1 1 0 RTU 0 0 Substation A\n1 2 0 RTU 0 0 Substation B\n3 1 0 RTU 0 0 Far RTU\n");
			for (int i = 1; i <= 400; i++)
				vTable.AppendFormat("1 1 {0} S {1} 0 Breaker {0}\n", i, i % 2);
			vTable.Append("1 2 1 A 10.5 0 Voltage\n1 2 2 A 3.25 0x2 Current\n1 2 1 C 1500 0 Energy\n");
			File.WriteAllText(PointsPath, vTable.ToString());
			Environment.SetEnvironmentVariable("TMSTUB_ROOT", Root);
		}

		public string PointsPath
		{
			get { return Path.Combine(Root, "points.txt"); }
		}

		public string Share(string pRelative)
		{
			return Path.Combine(Root, "CfShare", pRelative);
		}

		public void Dispose()
		{
			Directory.Delete(Root, true);
		}
	}
}
