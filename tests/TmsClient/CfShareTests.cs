/*
 * Exercises the CfShare wrapper against a temporary server folder. Each test instance builds a
 * fresh TmServerFolder, opens a connection with cfsConnect and reserves a local temp file, and
 * Dispose undoes all three. Paths given to the wrapper are relative to the folder's CfShare share
 * and may mix backslashes with forward slashes. The folder's Share method maps the same paths to
 * disk, so results can be checked directly. Tests cover upload, download, file times, pattern
 * search, directory listing, compression, ini lookups, user and domain queries, and edit grabs
 * kept under the root's .grab folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QUANOVAN.Soldario.TmsClient.Wraps;
using QUANOVAN.Soldario.Util;
using Xunit;

namespace Tests.TmsClient
{
	public class CfShareTests : IDisposable
	{
		/// <summary>
		/// Field initialisers run in textual order, so this folder exists and has set TMSTUB_ROOT
		/// before cfsConnect on the next line is called.
		/// </summary>
		private readonly TmServerFolder mServer = new TmServerFolder();
		private readonly uint mConnid = CfShare.cfsConnect("");
		/// <summary>
		/// GetTempFileName creates an empty file; tests use it both as the upload source and as the
		/// download target.
		/// </summary>
		private readonly string mLocal = Path.GetTempFileName();

		public void Dispose()
		{
			// The connection is closed before the server folder is deleted.
			CfShare.cfsDisconnect(mConnid);
			File.Delete(mLocal);
			mServer.Dispose();
		}

		[Fact]
		public void FilesArePutFoundFetchedAndDeleted()
		{
			File.WriteAllText(mLocal, "scheme");
			uint vCode;
			string vError;
			// This overload also reports a code and an error text; the shorter overload below
			// gives only the result.
			Assert.True(CfShare.TryPutFile(mConnid, @"TM_SERVER\tms\xxsub2.xml", mLocal, 2000, out vCode, out vError));
			Assert.True(CfShare.TryPutFile(mConnid, @"TM_SERVER\tms\XXSUB1.xml", mLocal, 2000));
			Assert.True(CfShare.TryPutFile(mConnid, @"TM_SERVER\tms\other.xml", mLocal, 2000));
			// The backslash path given to the wrapper lands at TM_SERVER/tms/xxsub2.xml under the
			// share on disk.
			Assert.Equal("scheme", File.ReadAllText(mServer.Share("TM_SERVER/tms/xxsub2.xml")));

			Win32.FILETIME vTime;
			Assert.True(CfShare.TryGetFileTime(mConnid, @"TM_SERVER\tms\xxsub2.xml", out vTime));
			// The FILETIME is converted to long, and FromFileTimeUtc reads that value as Windows
			// file-time ticks.
			Assert.Equal(File.GetLastWriteTimeUtc(mServer.Share("TM_SERVER/tms/xxsub2.xml")), DateTime.FromFileTimeUtc((long)vTime));

			string vBase = CfShare.GetBasePath(mConnid);
			Assert.Equal(mServer.Root, vBase);
			int vFindCode;
			// The search takes a full pattern: the base path, then /CfShare/, then a relative path
			// with mixed separators. xxsub* matches both case spellings but not other.xml.
			var vFound = CfShare.cfsFFindItems(mConnid, vBase + "/CfShare/TM_SERVER\\tms/xxsub*.xml", out vError, out vFindCode);
			Assert.Equal(new[] { "XXSUB1.xml", "xxsub2.xml" }, vFound.Select(f => f.fname));
			// When nothing matches, the result is null rather than an empty array.
			Assert.Null(CfShare.cfsFFindItems(mConnid, vBase + "/CfShare/TM_SERVER/tms/none*.xml", out vError, out vFindCode));

			// The local file is deleted first, so that TryGetFile has to create it.
			File.Delete(mLocal);
			Assert.True(CfShare.TryGetFile(mConnid, @"TM_SERVER\tms\xxsub2.xml", mLocal, 2000));
			Assert.Equal("scheme", File.ReadAllText(mLocal));

			Assert.True(CfShare.TryFileDelete(mConnid, @"TM_SERVER\tms\xxsub2.xml"));
			// The second delete fails because the first one already removed the file.
			Assert.False(CfShare.TryFileDelete(mConnid, @"TM_SERVER\tms\xxsub2.xml"));
			Assert.False(CfShare.TryGetFile(mConnid, @"TM_SERVER\tms\xxsub2.xml", mLocal, 2000, out vCode, out vError));
			// 2 is the Win32 file-not-found code, and an error text comes with it.
			Assert.Equal(2u, vCode);
			Assert.NotEmpty(vError);

			CFS_FILE_PROPERTIES vProps;
			Assert.True(CfShare.TryGetFilePropreties(mConnid, @"TM_SERVER\tms\other.xml", out vProps));
			// The 0x30 mask keeps the directory (0x10) and archive (0x20) attribute bits, so 0x20
			// means an archived file and not a folder.
			Assert.Equal(0x20u, vProps.Attributes & 0x30);
		}

		[Fact]
		public void MissingFilesAndFoldersReportFileNotFound()
		{
			Win32.FILETIME vTime;
			bool vNotFound;
			// This overload tells a missing file apart from other failures.
			Assert.False(CfShare.TryGetFileTime(mConnid, "missing.xml", out vTime, out vNotFound));
			Assert.True(vNotFound);
			// A missing folder also counts as not found, and the out time is left at zero.
			Assert.False(CfShare.TryGetFileTime(mConnid, @"no\such\folder\file.xml", out vTime, out vNotFound));
			Assert.True(vNotFound);
			Assert.Equal(0L, (long)vTime);
			// Connection id 0 fails without being reported as not found.
			Assert.False(CfShare.TryGetFileTime(0, "missing.xml", out vTime, out vNotFound));
			Assert.False(vNotFound);
		}

		[Fact]
		public void DirEnumListsTheFolderInOrder()
		{
			Directory.CreateDirectory(mServer.Share("dir/sub"));
			// b.txt is written before a.txt, so the listing order has to come from sorting rather
			// than from creation order.
			File.WriteAllText(mServer.Share("dir/b.txt"), "");
			File.WriteAllText(mServer.Share("dir/a.txt"), "");
			// Files and sub-folders are listed together by name.
			Assert.Equal(new[] { "a.txt", "b.txt", "sub" }, CfShare.cfsDirEnum(mConnid, @"dir"));
			// An empty folder gives null, the same as a folder that does not exist.
			Assert.Null(CfShare.cfsDirEnum(mConnid, "dir/sub"));
			Assert.Null(CfShare.cfsDirEnum(mConnid, "nowhere"));
		}

		[Fact]
		public void CompressionRoundTripsAndDecompressionChecksSizes()
		{
			// 5000 bytes repeating 0..6 compress well, so the packed form must come out shorter.
			var vData = Enumerable.Range(0, 5000).Select(i => (byte)(i % 7)).ToArray();
			byte[] vPacked, vUnpacked;
			Assert.True(CfShare.TryCompress(vData, out vPacked));
			Assert.True(vPacked.Length < vData.Length);
			// The third argument is the expected unpacked length; an exact match passes, and
			// omitting it also works.
			Assert.True(CfShare.TryDecompress(vPacked, out vUnpacked, vData.Length));
			Assert.Equal(vData, vUnpacked);
			Assert.True(CfShare.TryDecompress(vPacked, out vUnpacked));
			Assert.Equal(vData, vUnpacked);

			// A size one byte short fails and leaves the out array null.
			Assert.False(CfShare.TryDecompress(vPacked, out vUnpacked, vData.Length - 1));
			Assert.Null(vUnpacked);
			Assert.False(CfShare.TryDecompress(vPacked, out vUnpacked, -1, 100));
			// Four arbitrary bytes are not accepted as packed data.
			Assert.False(CfShare.TryDecompress(new byte[] { 1, 2, 3, 4 }, out vUnpacked));
		}

		[Fact]
		public void IniAndConfStringsFallBackToTheDefault()
		{
			// The ini file is written straight into the share, with a Name key in two sections.
			File.WriteAllText(mServer.Share("tms.ini"), "[Main]\nName=Central\n[Other]\nName=Second\n");
			Assert.Equal("Central", CfShare.GetIniString(mConnid, "tms.ini", "Main", "Name", "x"));
			// The last argument limits the result length: "Central" cut to 3 gives "Cen".
			Assert.Equal("Cen", CfShare.GetIniString(mConnid, "tms.ini", "Main", "Name", "x", 3));
			// A key that is absent returns the default.
			Assert.Equal("x", CfShare.GetIniString(mConnid, "tms.ini", "Main", "Port", "x"));
			// GetConfStringEx takes no connection and takes the section with its brackets, yet
			// still reads the same file in the share.
			Assert.Equal("Second", CfShare.GetConfStringEx("tms.ini", "[Other]", "Name", "x"));
			// A file that does not exist also gives the default.
			Assert.Equal("d", CfShare.GetConfStringEx("none.ini", "[Other]", "Name", "d"));
		}

		[Fact]
		public void UserAndDomainAreKnown()
		{
			Assert.False(string.IsNullOrEmpty(CfShare.GetUserName()));
			string vName, vPass;
			CfShare.GetUser(out vName, out vPass);
			// GetUser returns an empty password.
			Assert.Equal("", vPass);
			DOMAIN_INFO_S vInfo;
			// Domain information is available both through the connection and locally.
			Assert.True(CfShare.TryGetDomainInfo(mConnid, out vInfo));
			Assert.False(string.IsNullOrEmpty(vInfo.DomainName));
			Assert.True(CfShare.TryGetLocalDomainInfo(out vInfo));
		}

		[Fact]
		public void EditGrabReportsOtherRecentHoldersUntilReleased()
		{
			IList<string> vClients;
			// The first client to grab gets null, meaning no other recent holder.
			Assert.True(CfShare.TryEditGrab("srv", @"TM_SERVER\tms\gscheme.xml", "anna", out vClients));
			Assert.Null(vClients);
			// A second client is refused and is given the list of the other holders.
			Assert.False(CfShare.TryEditGrab("srv", @"TM_SERVER\tms\gscheme.xml", "boris", out vClients));
			Assert.Equal(new[] { "anna" }, vClients);

			// After the second client releases, the first grabs again and is not shown its own
			// record.
			CfShare.EditGrabOff("srv", @"TM_SERVER\tms\gscheme.xml", "boris");
			Assert.True(CfShare.TryEditGrab("srv", @"TM_SERVER\tms\gscheme.xml", "anna", out vClients));
			Assert.Null(vClients);
		}

		[Fact]
		public void EditGrabIgnoresHoldersOlderThanSixHours()
		{
			// Holder times use the unit of TotalTicks, and the cutoff is 6*3600 = 21600 of them.
			// old is 21610 back, 10 past the cutoff, so it is ignored; recent is 21540 back, 60
			// within it, so it is reported.
			uint vNow = UnixDateTime.ToUnixDateTime(DateTime.UtcNow).TotalTicks;
			Directory.CreateDirectory(Path.Combine(mServer.Root, ".grab"));
			// A grab record file is named server#file and holds one name=time line per holder.
			File.WriteAllText(Path.Combine(mServer.Root, ".grab", "srv#f.xml"),
				"old=" + (vNow - 6 * 3600 - 10) + "\nrecent=" + (vNow - 6 * 3600 + 60) + "\n");
			IList<string> vClients;
			Assert.False(CfShare.TryEditGrab("srv", "f.xml", "me", out vClients));
			Assert.Equal(new[] { "recent" }, vClients);
		}
	}
}
