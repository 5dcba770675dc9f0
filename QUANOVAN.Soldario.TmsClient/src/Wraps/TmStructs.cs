using System;
using System.Runtime.InteropServices;
using QUANOVAN.Soldario.Util;

namespace QUANOVAN.Soldario.TmsClient.Wraps
{
	/// <summary>
	/// A status (two-state) point's reading. The native side writes the same packed layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TStatusPoint
	{
		public short Status;
		public TagFlags Flags;
	}

	/// <summary>
	/// An analog point's reading.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TAnalogPoint
	{
		public float Value;
		public TagFlags Flags;
	}

	/// <summary>
	/// An accumulator point's reading.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct TAccumPoint
	{
		public float Value;
		public TagFlags Flags;
	}

	/// <summary>
	/// An event to register on the server: when it happened, the point it concerns, its kind and
	/// a text.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct TEvent
	{
		/// <summary>"DD.MM.YYYY HH:MM:SS"; empty means now.</summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)] public string DateTime;
		public ushort Id;
		public short Ch;
		public short RTU;
		public short Point;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string Text;
	}

	/// <summary>
	/// The domain a machine belongs to; AccountDomainError is 0 when it was found.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct DOMAIN_INFO_S
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string DomainName;
		public int AccountDomainError;

		public static DOMAIN_INFO_S Create()
		{
			DOMAIN_INFO_S vInfo = new DOMAIN_INFO_S();
			vInfo.DomainName = "";
			return vInfo;
		}
	}

	/// <summary>
	/// A remote file's times (UTC), FILE_ATTRIBUTE_* bits and checksum.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct CFS_FILE_PROPERTIES
	{
		public Win32.FILETIME CreationTime;
		public Win32.FILETIME LastWriteTime;
		public uint Attributes;
		public uint Checksum;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public uint[] Reserved;

		public static CFS_FILE_PROPERTIES Create()
		{
			CFS_FILE_PROPERTIES vProps = new CFS_FILE_PROPERTIES();
			vProps.Reserved = new uint[8];
			return vProps;
		}
	}

	/// <summary>
	/// What cfsInitApp hands back; from version 0x00010002 on, reserved[31] points at a
	/// CFS_SECURE_POINTERS block.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class CFS_INIT_DATA
	{
		public uint version;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public long[] reserved;
	}

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class CFS_SECURE_POINTERS
	{
		public uint spFlags;
	}

	/// <summary>
	/// One record of a cfsFFindItems result: the bare file name, its attributes, size and last
	/// write time (UTC).
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
	public struct FFindInfo
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string fname;
		public uint attributes;
		public long size;
		public Win32.FILETIME time;
	}
}
