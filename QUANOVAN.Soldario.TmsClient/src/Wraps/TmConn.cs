using System;
using System.Collections.Generic;
using QUANOVAN.Soldario.Util;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;

namespace QUANOVAN.Soldario.TmsClient.Wraps
{
	/// <summary>
	/// Callback delegate. It is called on TMS request answer come.
	/// </summary>
	/// <param name="sizeInBytes">Size of data in buffer</param>
	/// <param name="buffer">Data received, size inBytes</param>
	/// <param name="param">Ignored param always NULL</param>
	public delegate void CallBackDelegate(int sizeInBytes, IntPtr buffer, IntPtr param);

	[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
	internal delegate void EditHandler(IntPtr hWnd, [MarshalAs(UnmanagedType.LPStr)] StringBuilder text);
	
	/// <summary>
	/// Sequential with Pack = 1, so the field order and widths must match the native layout byte
	/// for byte.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TCommonPoint
	{
		/// <summary>
		/// Marshalled as a pointer to an ANSI string, so the struct is not blittable and needs
		/// DestroyStructure after PtrToStructure.
		/// </summary>
		[MarshalAs(UnmanagedType.LPStr)] public String name;
		// 1 byte
		public byte cp_flags;
		// 1 byte
		public byte res1;
		// объектный тип 
		public ushort Type;
		// объектный тип каналов
		public ushort Ch;
		// объектный тип УСО
		public ushort RTU;
		// номер (индекс) точки внутри УСО
		public ushort Point;
		// TM_FLAGS
		public UInt32 TM_Flags;
		// Packet S2 value
		public ushort tm_s2;
		public ushort tm_flags2;
		// time in UTC format of CU where report punched
		public UInt32 tm_local_ut;
		// time in UTC format of CU originating data
		public UInt32 tm_remote_ut;
		// local time mseconds
		public ushort tm_local_ms;
		// remote time mseconds
		public ushort tm_remote_ms;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TAdrTm
	{
		public short Ch;
		public short RTU;
		public short Point;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct FFindResults
	{
		public uint count;
	}
	
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TRACE_ITEM_STORAGE
	{
		public System.IntPtr hMap;
		public System.IntPtr pData;
	}

	public enum TmObjectType
	{
		TM_CHANNEL = 36864,
		TM_RTU = 36865,
		TM_STATUS = 32768,
		TM_ANALOG = 32769,
		TM_ACCUM = 32770
	}


	/// <summary>
	/// NODATA is -1, which has every bit set, so HasFlag(NODATA) is true only when all bits are
	/// set.
	/// </summary>
	[Flags]
	public enum TagFlags
	{
		/// <summary>
		/// No Data, Bad quality
		/// </summary>
		NODATA = -1,
		/// <summary>
		/// unreliable due to inability of hardware data acquisition
		/// </summary>
		UNRELIABLE_HDW = 0x1,
		/// <summary>
		/// unreliable due to manual manipulations
		/// </summary>
		UNRELIABLE_MANU = 0x2,
		/// <summary>
		/// TM data was requested.
		/// </summary>
		REQUESTED = 0x4,
		/// <summary>
		/// TM measurement was entered manually.
		/// </summary>
		MANUALLY_SET = 0x8,
		/// <summary>
		/// restricted, secret, top secret
		/// </summary>
		LEVEL_A = 0x10,
		/// <summary>
		/// restricted, secret
		/// </summary>
		LEVEL_B = 0x20,
		/// <summary>
		/// restricted
		/// </summary>
		LEVEL_C = 0x40,
		/// <summary>
		/// unrestricted
		/// </summary>
		LEVEL_D = 0x80,
		/// <summary>
		/// inverted input
		/// </summary>
		INVERTED = 0x100,
		/// <summary>
		/// backed up from redundant channel
		/// </summary>
		RESCHANNEL = 0x200,
		/// <summary>
		/// creation command tag
		/// </summary>
		TMCTRL_PRESENT = 0x400,
		/// <summary>
		/// active channel (APS)
		/// </summary>
		STATUS_CLASS_APS = 0x800,
		/// <summary>
		/// get TM's with all values using this TM-stream
		/// </summary>
		TMSTREAMING = 0x1000,
		// unknown
		UNACKED = 0x4000,
	}
	
	/// <summary>
	/// Success is 1 and 0 means an invalid address, so a zero return must not be read as success.
	/// </summary>
	public enum TmCommandReturnCode
	{
		Success = 1,
		Error_INVALID_ADDRESS = 0,
		Error_NO_RESOURCES = -1,
		Error_TMSOURCE_FAILED = -2,
		Error_WAIT_TIMEOUT = -3,
		Error_CANNOT_REDIRECT = -4,
		Error_NO_TMSOURCE = -5,
		Error_UNKNOWN = -100,
	}

	public static class Tmconn
	{
		/// <summary>
		/// Per-call batch limits used to size list requests.
		/// </summary>
		public const int ANALOG_BY_LIST_MAX = 125;
		public const int ACCUM_BY_LIST_MAX = 200;
		public const int STATUS_BY_LIST_MAX = 200 + 133;

		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern void tmcFreeMemory(IntPtr pmem);
		// uint tmcGetServerFeature(uint cid, _TMSF_TYPES feat);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern int tmcGetServerFeature(uint cid, uint feat);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern void Utime2Str(Int32 utime, [MarshalAs(UnmanagedType.LPStr)]StringBuilder utimeSb);
		[DllImport("tmconn.dll", EntryPoint = "tmcConnect", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern int tmcConnectCore(String server, String pipe, String user, [MarshalAs(UnmanagedType.FunctionPtr)]CallBackDelegate cbackDelegate, IntPtr cbackParam);

		public static bool DetectLicenseViolation(int cid, int feat)
		{
			int raw = tmcGetServerFeature((uint)cid, (uint)feat);
			// A zero feature value from the server is treated as a violation.
			return raw == 0;
		}
		public static string Utime2Str(int pUtime)
		{
			// The buffer capacity must be enough for the native side to write the formatted time,
			// because no length is passed.
			StringBuilder sb = new StringBuilder(100);
			Utime2Str(pUtime, sb);
			return sb.ToString();
		}

		//SATPI int tmcConnect (char *pServer, char *pUser, CALLBACK_TYPE cback=NULL, void *cbackParam=NULL);
		public static int tmcConnect (String server, String pipe, String user, CallBackDelegate cbackDelegate, IntPtr cbackParam)
		{
			// An empty server name is passed to the native side as a null pointer instead of an
			// empty string.
			if (server == "")
				server = null;
			return tmcConnectCore(server, pipe, user, cbackDelegate, cbackParam);
		}

		//SATPI void tmcDisconnect (int cid);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern void tmcDisconnect(int cid);

		//SATPI unsigned int tmcGetCfsHandle (int cid);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern uint tmcGetCfsHandle(int cid);
		//SATPI int tmcConnState (int cid);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern int tmcConnState(int cid); //Connection states
		//SATPI int tmcReconnectCount (int cid) { return _tmcReconnectCount(cid); } 
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern int tmcReconnectCount(int cid);

		//SATPI int tmcSystemTime (int cid, TSystemTime *pST);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern short tmcSystemTime(int cid, [MarshalAs(UnmanagedType.LPStr)]StringBuilder timeSB, [In]IntPtr timeStru);

		public static void GetSystemTime(int cid, out string pTimeString)
		{
			StringBuilder sb = new StringBuilder(80);
			tmcSystemTime(cid, sb, IntPtr.Zero);
			pTimeString = sb.ToString();
		}

		public static System.DateTime GetSystemTime(int cid)
		{
			string tmcTimeString;
			GetSystemTime(cid, out tmcTimeString);
			// The server time string is split on space, comma, dot and colon. The first six fields
			// are read as day, month, year, hour, minute and second, and anything after them is
			// ignored.
			string[] strs = tmcTimeString.Split(new char[] { ' ', ',', '.', ':' });
			int day = Convert.ToInt32(strs[0]);
			int month = Convert.ToInt32(strs[1]);
			int year = Convert.ToInt32(strs[2]);
			int hour = Convert.ToInt32(strs[3]);
			int min = Convert.ToInt32(strs[4]);
			int sec = Convert.ToInt32(strs[5]);
			// The result has DateTimeKind.Unspecified. A string with fewer than six fields or with
			// non-numeric fields throws.
			DateTime refTime = new DateTime(year, month, day, hour, min, sec);
			return refTime;
		}

		//SATPI short tmcStatusFullEx (int cid, short Ch, short RTU, short Point, TStatusPoint &result, __int32 unixTime = 0);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern short tmcStatusFullEx(int cid, short Ch, short RTU, short Point, [In][Out]ref TStatusPoint result,uint unixTime);

		//SATPI void tmcAnalogByList(int cid, UINT16 arraySize, puint16 adrArray, PTAnalogPoint resultArray, UINT32 unixTime=0, int16 retroNum=1);
		[DllImport("tmconn.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcAnalogByList(
			int cid,
			short arraySize,
			[In] TAdrTm[] adrArray,
			[In][Out]TAnalogPoint[] resultArray,
			uint unixTime,
			short retroNum);
		[DllImport("tmconn.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcAnalogByList(
			int cid,
			short arraySize,
			[In] TAdrTm[] adrArray,
			IntPtr resultArray,
			uint unixTime,
			short retroNum);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcAnalogByList(
			int cid,
			short arraySize,
			IntPtr adrArray,
			IntPtr resultArray,
			uint unixTime,
			short retroNum);

		//SATPI void tmcAccumByList (int cid, UINT16 arraySize, puint16 adrArray, PTAccumPoint resultArray, UINT32 unixTime=0);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcAccumByList(
			int cid,
			short arraySize,
			[In] TAdrTm[] adrArray,
			[In][Out]TAccumPoint[] resultArray,
			uint unixTime);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcAccumByList(
			int cid,
			short arraySize,
			IntPtr adrArray,
			IntPtr resultArray,
			uint unixTime);

		//SATPI void tmcStatusByList (int cid, UINT16 arraySize, puint16 adrArray, PTStatusPoint resultArray, UINT32 unixTime=0);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		private unsafe static extern void tmcStatusByListEx(
			int cid,
			short arraySize,
			[In] TAdrTm[] adrArray,
			[In][Out]TStatusPoint[] resultArray,
			uint unixTime);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		private unsafe static extern void tmcStatusByListEx(
			int cid,
			short arraySize,
			[In] TAdrTm[] adrArray,
			IntPtr resultArray,
			uint unixTime);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public unsafe static extern void tmcStatusByListEx(
			int cid,
			short arraySize,
			IntPtr adrArray,
			IntPtr resultArray,
			uint unixTime);

		/// <summary>
		/// Batches larger than STATUS_BY_LIST_MAX are split into chunks of at most that many
		/// addresses, each sent as its own native call. Empty or mismatched arrays throw. For
		/// example, 700 addresses give chunks 0-332, 333-665 and 666-699.
		/// </summary>
		public static void StatusByList(int cid, TAdrTm[] adrArray, TStatusPoint[] resultArray, uint unixTime)
		{
			if (adrArray.Length == 0)
				throw new GeneralException("Error");
			if (adrArray.Length != resultArray.Length)
				throw new GeneralException("Error");
			int totalCount = adrArray.Length;
			if (totalCount <= STATUS_BY_LIST_MAX)
			{
				// The count is cast to short, which holds because totalCount is at most
				// STATUS_BY_LIST_MAX here.
				tmcStatusByListEx(cid, (short)totalCount, adrArray, resultArray, unixTime);
			}
			else
			{
				int index = 0;
				while (index < totalCount)
				{
					// end is inclusive, so a chunk covers index..index+STATUS_BY_LIST_MAX-1,
					// clamped to the last element.
					int end = Math.Min(index + STATUS_BY_LIST_MAX - 1, totalCount - 1);
					StatusByList(cid, adrArray, resultArray, unixTime, index, end);
					index = end + 1;
				}
			}
		}
		
		/// <summary>
		/// Copies one inclusive slice [startIndex, endIndex] into unmanaged memory, calls the
		/// native list function, and writes the results back into the same slice of resultArray.
		/// </summary>
		private static void StatusByList(int cid, TAdrTm[] adrArray, TStatusPoint[] resultArray, uint unixTime, int startIndex, int endIndex)
		{
			int count = endIndex - startIndex + 1;
			TAdrTm[] chunkAdrArray = new TAdrTm[count];
			Array.Copy(adrArray, startIndex, chunkAdrArray, 0, count);
			IntPtr chunkResults = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TStatusPoint)) * count);
			try
			{
				IntPtr chunkResultItem = chunkResults;
				for (int i = 0; i < count; ++i)
				{
					// The existing result entries are marshalled in before the call because the
					// native side takes the buffer as in/out.
					Marshal.StructureToPtr(resultArray[startIndex + i], chunkResultItem, false);
					chunkResultItem = chunkResultItem + Marshal.SizeOf(typeof(TStatusPoint));
				}

				tmcStatusByListEx(cid, (short)count, chunkAdrArray, chunkResults, unixTime);

				chunkResultItem = chunkResults;
				for (int i = 0; i < count; ++i)
				{
					resultArray[startIndex + i] = (TStatusPoint)Marshal.PtrToStructure(chunkResultItem, typeof(TStatusPoint));
					// Frees any unmanaged fields that PtrToStructure left behind in the block,
					// before the block itself is released in finally.
					Marshal.DestroyStructure(chunkResultItem, typeof(TStatusPoint));
					chunkResultItem = chunkResultItem + Marshal.SizeOf(typeof(TStatusPoint));
				}
			}
			finally
			{
				Marshal.FreeCoTaskMem(chunkResults);
			}
		}
		
		//SATPI TCommonPoint &tmcTMValuesByListEx (int cid, UINT16 tmType, UINT8 qFlags, UINT32 arraySize, const puint16 adrArray);
		[DllImport("tmconn.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern System.IntPtr tmcTMValuesByListEx(
			int cid,
			UInt16 tmType, 
			byte qFlags, 
			UInt32 arraySize, 
			[In] TAdrTm[] adrArray);

		//SATPI short tmcControlByStatus (int cid, short Ch, short RTU, short Point, short Cmd);   // возвращает идентификатор объекта (РЕКВИЗИТ) - для нормальной работы необходимо иметь полные права на управление TM_STATUS
		[DllImport("tmconn.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern short tmcControlByStatus(int cid, short Ch, short RTU, short Point, short Cmd);

		//SATPI short tmcGetObjectName (int cid, UINT16 object_type, short Ch, short RTU, short Point, char* buf, int buflen);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern short tmcGetObjectName(int cid, UInt16 object_type, short Ch, short RTU, short Point, [MarshalAs(UnmanagedType.LPStr)]StringBuilder bufSb, int buflen);

		public static string GetObjectName(int cid, UInt16 object_type, short Ch, short RTU, short Point)
		{
			StringBuilder bufSb = new StringBuilder(100);
			// The buffer length passed to the native call must match the StringBuilder capacity.
			tmcGetObjectName(cid, object_type, Ch, RTU, Point, bufSb, 100);
			return bufSb.ToString();
		}

		public static string TryGetObjectName(int cid, UInt16 object_type, short Ch, short RTU, short Point)
		{
			StringBuilder bufSb = new StringBuilder(100);
			int result = tmcGetObjectName(cid, object_type, Ch, RTU, Point, bufSb, 100);
			// Returns null when the native call returns 0. GetObjectName ignores the result and
			// returns whatever the buffer holds.
			if (result == 0)
				return null;
			return bufSb.ToString();
		}

		public static TmCommandReturnCode ControlByStatus(int cid, short Ch, short RTU, short Point, short Cmd)
		{
			short retValue = tmcControlByStatus(cid, Ch, RTU, Point, Cmd);
			// Any value with no TmCommandReturnCode member becomes Error_UNKNOWN.
			if (!Enum.IsDefined(typeof(TmCommandReturnCode), (int)retValue))
				return TmCommandReturnCode.Error_UNKNOWN;
			return (TmCommandReturnCode)retValue;
		}

		//SATPI void tmcRegEvent (int cid, TEvent& tmEvent);
		[DllImport("tmconn.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern void tmcRegEvent (int cid, [In] ref TEvent tmEvent);
		public static void RegEvent(int cid, TEvent tmEvent)
		{
			tmcRegEvent(cid, ref tmEvent);
		}

		#region KLKEY

		//SATPI bool tmcKeyReadScratchPad (UINT32 key_type, UINT32 port, int* key_id, UINT8* scratch_pad);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern bool tmcKeyReadScratchPad (UInt32 key_type, UInt32 port, IntPtr key_id, IntPtr scratch_pad);
		public static bool KeyReadScratchPad (UInt32 key_type, UInt32 port, out int key_id, out byte[] scratch_pad)
		{
			string scratch_pad2; 
			return KeyReadScratchPad(key_type, port, out key_id, out scratch_pad, out scratch_pad2);
		}
		public static bool KeyReadScratchPad (UInt32 key_type, UInt32 port, out int key_id, out string scratch_pad)
		{
			byte[] scratch_pad1; 
			return KeyReadScratchPad(key_type, port, out key_id, out scratch_pad1, out scratch_pad);
		}
		private static bool KeyReadScratchPad (UInt32 key_type, UInt32 port, out int key_id, out byte[] scratch_pad1, out string scratch_pad2)
		{
			// The output buffers are zeroed first, so unwritten bytes read back as zero. On
			// failure the out values are 0 and null.
			IntPtr key_id_ptr = Marshal.AllocCoTaskMem(8);
			IntPtr scratch_pad_ptr = Marshal.AllocCoTaskMem(64);
			Marshal.WriteInt32(key_id_ptr, 0);
			UtilFns.WriteZero(scratch_pad_ptr, 64);

			bool retval = tmcKeyReadScratchPad(key_type, port, key_id_ptr, scratch_pad_ptr);
			if (retval)
			{
				key_id = Marshal.ReadInt32(key_id_ptr);
				scratch_pad1 = new byte[64];
				Marshal.Copy(scratch_pad_ptr, scratch_pad1, 0, 64);
				// Reads all 64 bytes as ANSI, including any trailing zeros, so the string can
				// contain embedded nulls.
				scratch_pad2 = Marshal.PtrToStringAnsi(scratch_pad_ptr, 64);
			}
			else
			{
				key_id = 0;
				scratch_pad1 = null;
				scratch_pad2 = null;
			}

			Marshal.FreeCoTaskMem(key_id_ptr);
			Marshal.FreeCoTaskMem(scratch_pad_ptr);
			return retval;
		}

		//SATPI bool tmcKeyReadSubkey (UINT32 key_type, UINT32 port, int* key_id, char* password, char* signature, UINT8 sub_key_num, char* sub_key);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern bool tmcKeyReadSubkey (UInt32 key_type, UInt32 port, IntPtr key_id, IntPtr password, IntPtr signature, byte sub_key_num, IntPtr sub_key);
		public static bool KeyReadSubkey (UInt32 key_type, UInt32 port, int key_id, string password, string signature, byte sub_key_num, out byte[] sub_key)
		{
			// The native side receives the key id by pointer. The 48-byte sub-key buffer is
			// zeroed, and sub_key is null on failure.
			IntPtr key_id_ptr = Marshal.AllocCoTaskMem(8);
			IntPtr password_ptr = Marshal.StringToCoTaskMemAnsi(password);
			IntPtr signature_ptr = Marshal.StringToCoTaskMemAnsi(signature);
			IntPtr sub_key_ptr = Marshal.AllocCoTaskMem(48 );
			Marshal.WriteInt32(key_id_ptr, key_id);
			UtilFns.WriteZero(sub_key_ptr, 48);

			bool retval = tmcKeyReadSubkey(key_type, port, key_id_ptr, password_ptr, signature_ptr, sub_key_num, sub_key_ptr);
			if (retval)
			{
				sub_key = new byte[48];
				Marshal.Copy(sub_key_ptr, sub_key, 0, 48);
			}
			else
			{
				sub_key = null;
			}

			Marshal.FreeCoTaskMem(key_id_ptr);
			Marshal.FreeCoTaskMem(password_ptr);
			Marshal.FreeCoTaskMem(signature_ptr);
			Marshal.FreeCoTaskMem(sub_key_ptr);
			return retval;
		}

		#endregion KLKEY

		//SATPI UINT8 tmcEnumObjects (int cid, UINT16 object_type, UINT8 count, puint16 buf, short Ch=-1, short RTU=-1, short Point=-1);
		[DllImport("tmconn.dll", CallingConvention = CallingConvention.StdCall)]
		public static extern byte tmcEnumObjects(int cid, UInt16 object_type, byte count, IntPtr buf, short Ch, short RTU, short Point);

		internal static void EnumRootObjects(int cid, Wraps.TmObjectType pObjectType, out short[] pIds)
		{
			switch (pObjectType)
			{
				case TmObjectType.TM_CHANNEL:
					// Channels are enumerated starting from zero. Any other root type throws.
					EnumTags(cid, pObjectType, out pIds, 0, (short)0, (short)0);
					break;
				default:
					throw new GeneralException("Not implemented");
			}
		}
		public static void EnumTags(int cid, Wraps.TmObjectType pObjectType, out short[] pIds, short pTagPart1, short pTagPart2, short pTagPart3)
		{
			// A 510-byte buffer holds the 255 short ids that one tmcEnumObjects call can return.
			using (MarshalHelper helper = new MarshalHelper(510))
			{
				EnumTags(helper, cid, pObjectType, out pIds, pTagPart1, pTagPart2, pTagPart3);
			}
		}
		public static void EnumTags(MarshalHelper pHelper, int cid, Wraps.TmObjectType pObjectType, out short[] pIds, short pTagPart1, short pTagPart2, short pTagPart3)
		{
			// pIds stays null, not an empty array, when nothing is found.
			pIds = null;
			IntPtr pBuf = pHelper.Ptr1;
			List<short[]> fromList = new List<short[]>();
			while (true)
			{
				// The native call returns at most 255 ids per call. Paging continues from the id
				// after the last one returned until a call returns zero.
				int objCount = Wraps.Tmconn.tmcEnumObjects(cid, (ushort)pObjectType, 255, pBuf, pTagPart1, pTagPart2, pTagPart3);
				if (objCount <= 0)
					break;
				short[] buf = new short[objCount];
				Marshal.Copy(pBuf, buf, 0, objCount);
				fromList.Add(buf);
				// Only the address part at the level being enumerated advances. For example,
				// channels page on pTagPart1 and points page on pTagPart3, while the parent parts
				// stay fixed.
				int nextId = 1 + buf[buf.Length - 1];
				switch (pObjectType)
				{
					case TmObjectType.TM_CHANNEL:
						pTagPart1 = (short)nextId;
						break;
					case TmObjectType.TM_RTU:
						pTagPart2 = (short)nextId;
						break;
					case TmObjectType.TM_STATUS:
					case TmObjectType.TM_ANALOG:
					case TmObjectType.TM_ACCUM:
						pTagPart3 = (short)nextId;
						break;
					default:
						throw new GeneralException("Not implemented");
				}
			}

			int totalCount = 0;
			for (int i = 0; i < fromList.Count; ++i)
				totalCount += fromList[i].Length;
			if (totalCount > 0)
			{
				pIds = new short[totalCount];
				int shift = 0;
				for (int i = 0; i < fromList.Count; ++i)
				{
					fromList[i].CopyTo(pIds, shift);
					shift += fromList[i].Length;
				}
			}
		}

		// Patch if there are repeats in result (It is a bug but SATP fails to eliminate repeats)
		internal static void EnumTags_Patched(MarshalHelper pHelper, int cid, TmObjectType pObjectType, out short[] pIds, short pTagPart1, short pTagPart2, short pTagPart3)
		{
			EnumTags(pHelper, cid, pObjectType, out pIds, pTagPart1, pTagPart2, pTagPart3);
			if (pIds != null)
			{
				// Keeps the first occurrence of each id in its original order. Contains makes this
				// quadratic in the number of ids.
				List<short> pIdsNew = new List<short>(pIds.Length);
				foreach (short id in pIds)
					if (!pIdsNew.Contains(id))
						pIdsNew.Add(id);
				pIds = pIdsNew.ToArray();
			}
		}
		
		//SATPI int tmcSetAnalog (int cid, short Ch, short RTU, short Point, float Value, char* DateTime_ = NULL);
		[DllImport("tmconn.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
		public static extern short tmcSetAnalog(int cid, short Ch, short RTU, short Point, float Value, [MarshalAs(UnmanagedType.LPStr)]string DateTime);

		public static string BytesToUnicodeString(byte[] souBytes, int souCodepage)
		{
			// узнаём длину строки, в нативной кодировке
			if (souBytes == null || souBytes.Length == 0)
				return null;
			// Only the bytes before the first zero are decoded. Empty, all-zero or null input
			// returns null.
			int souBytesCount = souBytes.TakeWhile(b => b != 0).Count();
			if (souBytesCount == 0)
				return null;

			Encoding souEncoding = Encoding.GetEncoding(souCodepage);
			Encoding resEncoding = Encoding.Unicode;
			// вначале конвертируем первоначальную строку в Unicode байты
			byte[] resBytes = Encoding.Convert(souEncoding, resEncoding, souBytes, 0, souBytesCount);
			// отдельные символы Unicode уже нормально конвертируются в чары
			char[] resChars = resEncoding.GetChars(resBytes);
			// Surrounding white space is trimmed, so a result of only spaces becomes an empty
			// string, not null.
			string resString = new string(resChars).Trim(); // default trim behavior is to remove all white space characters from the beginning and end of the current string
			return resString;
		}
	}
}
