/*
 * Makes each call once against a TM server through one connection and prints the results. It lists
 * channels, RTUs and status-point counts, reads status and analog values by address list, and
 * toggles one status by command. It also round-trips a file through the shared file store,
 * compresses data, reads an ini value, and takes and releases edit grabs. Every Tmconn call uses
 * the cid of the connection, and the file-store calls use the handle taken from that cid, so the
 * connection must be set up first and closed last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using QUANOVAN.Soldario.TmsClient.Misc;
using QUANOVAN.Soldario.TmsClient.Wraps;
using QUANOVAN.Soldario.Util;

namespace TmsClientExample
{
	/// <summary>
	/// Uses each job of QUANOVAN.Soldario.TmsClient once against the TM server (here, the
	/// stand-in's folder named by TMSTUB_ROOT) and prints what comes back.
	/// </summary>
	internal static class Program
	{
		private static void Main()
		{
			var vConnection = new TmsConnection();
			vConnection.EnsureConnected();
			int vCid = vConnection.Cid;
			Console.WriteLine("connected, cid {0}", vCid);
			Console.WriteLine("server time: {0}", vConnection.ServerTimeService.Now);

			short[] vChannels, vRtus, vPoints;
			Tmconn.EnumTags(vCid, TmObjectType.TM_CHANNEL, out vChannels, 0, 0, 0);
			foreach (short vCh in vChannels)
			{
				Console.WriteLine("channel {0}: {1}", vCh, Tmconn.GetObjectName(vCid, (ushort)TmObjectType.TM_CHANNEL, vCh, 0, 0));
				Tmconn.EnumTags(vCid, TmObjectType.TM_RTU, out vRtus, vCh, 0, 0);
				// A channel may report no RTUs, so a null list is walked as empty.
				foreach (short vRtu in vRtus ?? new short[0])
				{
					Tmconn.EnumTags(vCid, TmObjectType.TM_STATUS, out vPoints, vCh, vRtu, 0);
					Console.WriteLine("  RTU {0}: {1}, {2} status points", vRtu,
						Tmconn.TryGetObjectName(vCid, (ushort)TmObjectType.TM_RTU, vCh, vRtu, 0), vPoints == null ? 0 : vPoints.Length);
				}
			}

			// Addresses 1 to 360 go to channel 1, RTU 1, with the same point number, and 361 to
			// 400 go to RTU 2 from point 1; for example, p = 365 gives 1:2:5.
			var vAddresses = Enumerable.Range(1, 400).Select(p => new TAdrTm { Ch = 1, RTU = (short)(p <= 360 ? 1 : 2), Point = (short)(p <= 360 ? p : p - 360) }).ToArray();
			var vStatuses = new TStatusPoint[vAddresses.Length];
			Tmconn.StatusByList(vCid, vAddresses, vStatuses, 0);
			// A point counts as on for any nonzero status, and as unreliable when its flags hold
			// UNRELIABLE_HDW.
			Console.WriteLine("{0} status points read: {1} on, {2} unreliable", vStatuses.Length,
				vStatuses.Count(s => s.Status != 0), vStatuses.Count(s => (s.Flags & TagFlags.UNRELIABLE_HDW) != 0));

			var vAnalogAddresses = new[] { new TAdrTm { Ch = 1, RTU = 2, Point = 1 }, new TAdrTm { Ch = 2, RTU = 1, Point = 1 } };
			var vAnalogs = new TAnalogPoint[vAnalogAddresses.Length];
			Tmconn.tmcAnalogByList(vCid, (short)vAnalogs.Length, vAnalogAddresses, vAnalogs, 0, 1);
			for (int i = 0; i < vAnalogs.Length; i++)
				Console.WriteLine("analog {0}: {1} (flags {2})",
					Tmconn.TryGetObjectName(vCid, (ushort)TmObjectType.TM_ANALOG, vAnalogAddresses[i].Ch, vAnalogAddresses[i].RTU, vAnalogAddresses[i].Point),
					vAnalogs[i].Value, vAnalogs[i].Flags);

			var vState = new TStatusPoint();
			Tmconn.tmcStatusFullEx(vCid, 1, 2, 3, ref vState, 0);
			// The command is the opposite of the current state (0 gives 1, any other value gives
			// 0). The state is read again after the control to show its effect.
			short vCommand = (short)(vState.Status == 0 ? 1 : 0);
			Console.WriteLine("control 1:2:3 to {0}: {1}", vCommand, Tmconn.ControlByStatus(vCid, 1, 2, 3, vCommand));
			Tmconn.tmcStatusFullEx(vCid, 1, 2, 3, ref vState, 0);
			Console.WriteLine("status 1:2:3 is now {0}", vState.Status);

			uint vConnid = Tmconn.tmcGetCfsHandle(vCid);
			string vLocal = Path.GetTempFileName();
			File.WriteAllText(vLocal, "example file " + DateTime.Now);
			Console.WriteLine("put: {0}", CfShare.TryPutFile(vConnid, @"Example\example.txt", vLocal, 2000));
			string vError;
			int vCode;
			var vFound = CfShare.cfsFFindItems(vConnid, CfShare.GetBasePath(vConnid) + "/CfShare/Example/*.txt", out vError, out vCode);
			Console.WriteLine("found: {0}", string.Join(", ", vFound.Select(f => f.fname)));
			// The local copy is deleted before the get, so the text read next can only have come
			// back from the share into the same path.
			File.Delete(vLocal);
			Console.WriteLine("get: {0}, content \"{1}\"", CfShare.TryGetFile(vConnid, @"Example\example.txt", vLocal, 2000), File.ReadAllText(vLocal));
			Console.WriteLine("delete: {0}", CfShare.TryFileDelete(vConnid, @"Example\example.txt"));
			File.Delete(vLocal);

			byte[] vData = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("substation ", 100)));
			byte[] vPacked, vUnpacked;
			CfShare.TryCompress(vData, out vPacked);
			// The && skips the comparison when decompression fails. With "substation " repeated
			// 100 times, the input is 1100 bytes.
			Console.WriteLine("compression: {0} -> {1} bytes, round trip {2}", vData.Length, vPacked.Length,
				CfShare.TryDecompress(vPacked, out vUnpacked, vData.Length) && vUnpacked.SequenceEqual(vData));

			Console.WriteLine("ini Server/Name: {0}", CfShare.GetIniString(vConnid, "tms.ini", "Server", "Name", "(none)"));

			IList<string> vHolders;
			string vUser = CfShare.GetUserName();
			Console.WriteLine("grab by {0}: free {1}", vUser, CfShare.TryEditGrab("example", "example.txt", vUser, out vHolders));
			Console.WriteLine("grab by other: free {0}, held by {1}", CfShare.TryEditGrab("example", "example.txt", "other", out vHolders),
				vHolders == null ? "nobody" : string.Join(", ", vHolders));
			// Both grabs are released, whichever of them succeeded.
			CfShare.EditGrabOff("example", "example.txt", vUser);
			CfShare.EditGrabOff("example", "example.txt", "other");

			Console.WriteLine("licence feature 1 violated: {0}", Tmconn.DetectLicenseViolation(vCid, 1));
			vConnection.Close();
		}
	}
}
