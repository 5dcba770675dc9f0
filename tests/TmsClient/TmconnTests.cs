/*
 * Tests the Tmconn wrappers and TmsConnection against the points table that TmServerFolder writes.
 * Each test instance creates the folder first, then a connection that the constructor opens;
 * Dispose closes the connection before deleting the folder. Cid hands the open connection's id to
 * every Tmconn call. Tests read status, analog and accumulator values singly and by list,
 * enumerate channels, RTUs and points, and read names. They also send controls and check how the
 * table file changes, receive callback answers, append events, and decode code-page byte strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using QUANOVAN.Soldario.TmsClient.Misc;
using QUANOVAN.Soldario.TmsClient.Wraps;
using QUANOVAN.Soldario.Util;
using Xunit;

namespace Tests.TmsClient
{
	public class TmconnTests : IDisposable
	{
		/// <summary>
		/// Declared before the connection so the folder and its environment variable exist before
		/// the connection is created.
		/// </summary>
		private readonly TmServerFolder mServer = new TmServerFolder();
		private readonly TmsConnection mConnection = new TmsConnection();

		public TmconnTests()
		{
			// Connecting here gives every test a live Cid from the start.
			mConnection.EnsureConnected();
		}

		public void Dispose()
		{
			mConnection.Close();
			mServer.Dispose();
		}

		private int Cid
		{
			get { return mConnection.Cid; }
		}

		[Fact]
		public void ConnectionOpensOnceAndCloses()
		{
			int vCid = Cid;
			Assert.NotEqual(0, vCid);
			Assert.True(mConnection.IsConnected());
			// Open on a connection that is already open returns the same id instead of a new one.
			Assert.Equal(vCid, mConnection.Open());
			Assert.NotEqual(0u, Tmconn.tmcGetCfsHandle(vCid));

			mConnection.Close();
			Assert.False(mConnection.IsConnected());
			// After Close the old id has no CfShare handle, yet tmcConnState still reports a
			// nonzero state for it.
			Assert.Equal(0u, Tmconn.tmcGetCfsHandle(vCid));
			Assert.NotEqual(0, Tmconn.tmcConnState(vCid));
			// EnsureConnected reopens a closed connection.
			mConnection.EnsureConnected();
			Assert.True(mConnection.IsConnected());
		}

		[Fact]
		public void ServerTimeIsReadAndParsed()
		{
			var vNow = mConnection.ServerTimeService.Now;
			// ServerTimeService.Now is in local time and must be within five seconds of this
			// machine's clock.
			Assert.InRange((vNow - DateTime.Now).TotalSeconds, -5, 5);
			// Utime2Str formats Unix seconds as local "dd.MM.yyyy HH:mm:ss"; the expected text is
			// built from the same instant converted to local time.
			Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss"),
				Tmconn.Utime2Str(1000000000));
		}

		/// <summary>
		/// 700 addresses run past the 400 defined status points, so the later part of the list is
		/// unknown points.
		/// </summary>
		[Theory]
		[InlineData(333)]
		[InlineData(700)]
		public void StatusByListReadsEveryChunk(int pCount)
		{
			var vAddresses = Enumerable.Range(1, pCount).Select(i => new TAdrTm { Ch = 1, RTU = 1, Point = (short)i }).ToArray();
			var vResults = new TStatusPoint[pCount];
			Tmconn.StatusByList(Cid, vAddresses, vResults, 0);
			for (int i = 0; i < pCount; i++)
			{
				int vPoint = i + 1;
				// Known points read status point%2 with no flags; for example point 17 gives 1.
				// Point 401 and above read 0 flagged UNRELIABLE_HDW.
				Assert.Equal(vPoint <= 400 ? vPoint % 2 : 0, vResults[i].Status);
				Assert.Equal(vPoint <= 400 ? 0 : TagFlags.UNRELIABLE_HDW, vResults[i].Flags);
			}
		}

		[Fact]
		public void StatusByListRefusesEmptyOrMismatchedArrays()
		{
			// An empty list and lists of unequal length both throw GeneralException.
			Assert.Throws<GeneralException>(() => Tmconn.StatusByList(Cid, new TAdrTm[0], new TStatusPoint[0], 0));
			Assert.Throws<GeneralException>(() => Tmconn.StatusByList(Cid, new TAdrTm[2], new TStatusPoint[1], 0));
		}

		[Fact]
		public void AnalogAndAccumulatorValuesAreReadByList()
		{
			var vAddresses = new[] { new TAdrTm { Ch = 1, RTU = 2, Point = 1 }, new TAdrTm { Ch = 1, RTU = 2, Point = 2 }, new TAdrTm { Ch = 9, RTU = 9, Point = 9 } };
			var vAnalogs = new TAnalogPoint[3];
			// Unknown channel 9 reads 0 with UNRELIABLE_HDW, and the 0x2 in point 2's flags column
			// reads back as UNRELIABLE_MANU.
			Tmconn.tmcAnalogByList(Cid, 3, vAddresses, vAnalogs, 0, 1);
			Assert.Equal(new[] { 10.5f, 3.25f, 0f }, vAnalogs.Select(a => a.Value));
			Assert.Equal(new[] { 0, (int)TagFlags.UNRELIABLE_MANU, (int)TagFlags.UNRELIABLE_HDW }, vAnalogs.Select(a => (int)a.Flags));

			var vAccums = new TAccumPoint[1];
			// The accumulator row shares the address 1 2 1 with an analog, but a different kind
			// gives its own value, 1500.
			Tmconn.tmcAccumByList(Cid, 1, vAddresses, vAccums, 0);
			Assert.Equal(1500f, vAccums[0].Value);
		}

		[Fact]
		public void EnumTagsPagesThroughEveryLevel()
		{
			short[] vIds;
			// Trailing arguments narrow the level being listed. Channels are 1 and 3, and the
			// channel record with RTU 0 is not listed among RTUs.
			Tmconn.EnumTags(Cid, TmObjectType.TM_CHANNEL, out vIds, 0, 0, 0);
			Assert.Equal(new short[] { 1, 3 }, vIds);
			Tmconn.EnumTags(Cid, TmObjectType.TM_RTU, out vIds, 1, 0, 0);
			Assert.Equal(new short[] { 1, 2 }, vIds);
			Tmconn.EnumTags(Cid, TmObjectType.TM_STATUS, out vIds, 1, 1, 0);
			// All 400 status points of RTU 1 come back in one array.
			Assert.Equal(Enumerable.Range(1, 400).Select(i => (short)i), vIds);
			Tmconn.EnumTags(Cid, TmObjectType.TM_STATUS, out vIds, 1, 2, 0);
			// An RTU without status points gives null.
			Assert.Null(vIds);
		}

		[Fact]
		public void ObjectNamesAreReadAndUnknownOnesGiveNull()
		{
			Assert.Equal("Main channel", Tmconn.GetObjectName(Cid, (ushort)TmObjectType.TM_CHANNEL, 1, 0, 0));
			Assert.Equal("Substation B", Tmconn.TryGetObjectName(Cid, (ushort)TmObjectType.TM_RTU, 1, 2, 0));
			Assert.Equal("Breaker 17", Tmconn.TryGetObjectName(Cid, (ushort)TmObjectType.TM_STATUS, 1, 1, 17));
			// An unknown point makes TryGetObjectName return null.
			Assert.Null(Tmconn.TryGetObjectName(Cid, (ushort)TmObjectType.TM_STATUS, 1, 1, 999));
		}

		[Fact]
		public void ControlByStatusSetsThePointAndMapsTheCodes()
		{
			// The control sets point 2 from 0 to 1, and tmcStatusFullEx returns 1 and reads the
			// new status back.
			Assert.Equal(TmCommandReturnCode.Success, Tmconn.ControlByStatus(Cid, 1, 1, 2, 1));
			var vResult = new TStatusPoint();
			Assert.Equal(1, Tmconn.tmcStatusFullEx(Cid, 1, 1, 2, ref vResult, 0));
			Assert.Equal(1, vResult.Status);
			// Result codes are mapped: an unknown point gives Error_INVALID_ADDRESS and connection
			// 0 gives Error_NO_TMSOURCE.
			Assert.Equal(TmCommandReturnCode.Error_INVALID_ADDRESS, Tmconn.ControlByStatus(Cid, 1, 1, 999, 1));
			Assert.Equal(TmCommandReturnCode.Error_NO_TMSOURCE, Tmconn.ControlByStatus(0, 1, 1, 2, 1));
		}

		[Fact]
		public void SetAnalogStoresTheExactValueAndLeavesTheOtherRows()
		{
			var vBefore = File.ReadAllLines(mServer.PointsPath);
			// tmcSetAnalog returns 1 for a known point and 0 for the unknown point 99.
			Assert.Equal(1, Tmconn.tmcSetAnalog(Cid, 1, 2, 1, 123456.78f, null));
			Assert.Equal(0, Tmconn.tmcSetAnalog(Cid, 1, 2, 99, 1f, null));
			var vAnalogs = new TAnalogPoint[1];
			Tmconn.tmcAnalogByList(Cid, 1, new[] { new TAdrTm { Ch = 1, RTU = 2, Point = 1 } }, vAnalogs, 0, 1);
			// The float read back equals the float written exactly.
			Assert.Equal(123456.78f, vAnalogs[0].Value);
			var vAfter = File.ReadAllLines(mServer.PointsPath);
			// Only the value field of the 1 2 1 A row is rewritten; every other row, including the
			// 1 2 1 C accumulator, stays as it was.
			Assert.Equal(vBefore.Select(l => l.Replace("1 2 1 A 10.5 ", "1 2 1 A 123456.78 ")), vAfter);
		}

		[Fact]
		public void CallbackCarriesTheAnswerOfAControlCommand()
		{
			var vAnswers = new System.Collections.Generic.List<string>();
			// Each callback's Buffer holds the ASCII text of the table row the command changed.
			mConnection.Callback += (s, e) => vAnswers.Add(Encoding.ASCII.GetString(e.Buffer));
			Assert.Equal(TmCommandReturnCode.Success, Tmconn.ControlByStatus(Cid, 1, 1, 2, 1));
			Assert.Equal(new[] { "1 1 2 S 1 0 Breaker 2" }, vAnswers);
		}

		[Fact]
		public void ValuesByListComeWithNamesAndUnknownOnesAreUnreliable()
		{
			var vAddresses = new[] { new TAdrTm { Ch = 1, RTU = 1, Point = 17 }, new TAdrTm { Ch = 1, RTU = 1, Point = 999 }, new TAdrTm { Ch = 1, RTU = 1, Point = 18 } };
			// A native block of three TCommonPoint records is returned; each is copied out at
			// offset i times the marshalled size, and the block is freed before the checks.
			var vBlock = Tmconn.tmcTMValuesByListEx(Cid, (ushort)TmObjectType.TM_STATUS, 0, 3, vAddresses);
			Assert.NotEqual(IntPtr.Zero, vBlock);
			var vPoints = new TCommonPoint[3];
			for (int i = 0; i < 3; i++)
				vPoints[i] = (TCommonPoint)System.Runtime.InteropServices.Marshal.PtrToStructure(
					vBlock + i * System.Runtime.InteropServices.Marshal.SizeOf(typeof(TCommonPoint)), typeof(TCommonPoint));
			Tmconn.tmcFreeMemory(vBlock);

			Assert.Equal("Breaker 17", vPoints[0].name);
			// tm_s2 carries the status: point 17 gives 1 and point 18 gives 0.
			Assert.Equal(new ushort[] { (ushort)TmObjectType.TM_STATUS, 1, 1, 17, 1 },
				new[] { vPoints[0].Type, vPoints[0].Ch, vPoints[0].RTU, vPoints[0].Point, vPoints[0].tm_s2 });
			Assert.Equal(0u, vPoints[0].TM_Flags);
			// tm_local_ut is Unix seconds within the last minute.
			Assert.InRange(DateTimeOffset.FromUnixTimeSeconds(vPoints[0].tm_local_ut).UtcDateTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
			Assert.Equal(999, vPoints[1].Point);
			// The unknown point keeps its address and is flagged UNRELIABLE_HDW.
			Assert.Equal((uint)TagFlags.UNRELIABLE_HDW, vPoints[1].TM_Flags);
			Assert.Equal(new ushort[] { 18, 0 }, new[] { vPoints[2].Point, vPoints[2].tm_s2 });
		}

		[Fact]
		public void RegEventAppendsToTheEventLog()
		{
			Tmconn.RegEvent(Cid, new TEvent { DateTime = "01.02.2024 03:04:05", Id = 7, Ch = 1, RTU = 1, Point = 3, Text = "Breaker tripped" });
			// The event becomes one line of events.log in the root, with DateTime, Id, Ch, RTU,
			// Point and Text joined by ';'. Single also checks that nothing else was written.
			Assert.Equal("01.02.2024 03:04:05;7;1;1;3;Breaker tripped",
				File.ReadAllLines(Path.Combine(mServer.Root, "events.log")).Single());
		}

		[Fact]
		public void LicenceAndKeyChecksRefuse()
		{
			// A licence violation is reported, and each key read fails with a zero id and null
			// arrays.
			Assert.True(Tmconn.DetectLicenseViolation(Cid, 1));
			int vKeyId;
			byte[] vPad;
			Assert.False(Tmconn.KeyReadScratchPad(1, 0, out vKeyId, out vPad));
			Assert.Equal(0, vKeyId);
			Assert.Null(vPad);
			byte[] vSubKey;
			Assert.False(Tmconn.KeyReadSubkey(1, 0, 5, "pw", "sig", 1, out vSubKey));
			Assert.Null(vSubKey);
			bool vDeveloper;
			// InitApp fails and does not report developer mode.
			Assert.False(CfShare.InitApp(out vDeveloper));
			Assert.False(vDeveloper);
		}

		[Fact]
		public void BytesToUnicodeStringDecodesUpToTheFirstZero()
		{
			// The word is encoded in code page 1251 with spaces around it, then a zero byte and
			// 65. Decoding stops at the zero, so the 65 is dropped and the spaces are trimmed.
			var vBytes = Encoding.GetEncoding(1251).GetBytes(" Подстанция ").Concat(new byte[] { 0, 65 }).ToArray();
			Assert.Equal("Подстанция", Tmconn.BytesToUnicodeString(vBytes, 1251));
			// A leading zero byte, like a null array, gives null.
			Assert.Null(Tmconn.BytesToUnicodeString(new byte[] { 0, 65 }, 1251));
			Assert.Null(Tmconn.BytesToUnicodeString(null, 1251));
		}
	}
}
