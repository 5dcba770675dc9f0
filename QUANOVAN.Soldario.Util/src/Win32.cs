using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QUANOVAN.Soldario.Util
{
	/// <summary>
	/// The few Win32 calls the parts need, written in managed code so that they also run where
	/// kernel32 is not there.
	/// </summary>
	public static class Win32
	{
		/// <summary>
		/// 100-ns intervals since 1601-01-01 UTC, as two 32-bit halves with the low half first.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct FILETIME : IComparable<FILETIME>
		{
			public uint dwLowDateTime;
			public uint dwHighDateTime;

			/// <summary>
			/// DOS file times keep even seconds only, so the value is cut down to a multiple of two
			/// seconds; two times that differ below that compare equal afterwards.
			/// </summary>
			public void SetToDosTime()
			{
				long vValue = (long)this;
				this = (FILETIME)(vValue - vValue % (2 * TimeSpan.TicksPerSecond));
			}

			public int CompareTo(FILETIME pOther)
			{
				return ((long)this).CompareTo((long)pOther);
			}

			public static explicit operator FILETIME(long pValue)
			{
				FILETIME vTime;
				vTime.dwLowDateTime = (uint)(pValue & 0xFFFFFFFF);
				vTime.dwHighDateTime = (uint)((ulong)pValue >> 32);
				return vTime;
			}

			public static explicit operator long(FILETIME pTime)
			{
				return (long)(((ulong)pTime.dwHighDateTime << 32) | pTime.dwLowDateTime);
			}
		}

		/// <summary>
		/// Creates the directory with its missing parents. The security attributes are not used.
		/// Returns false when it already exists or cannot be made, as the Win32 call does.
		/// </summary>
		public static bool CreateDirectory(string pPath, IntPtr pSecurityAttributes)
		{
			try
			{
				if (Directory.Exists(pPath))
					return false;
				Directory.CreateDirectory(pPath);
				return true;
			}
			catch (IOException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// Managed code cannot probe memory, so only a null pointer counts as unreadable here.
		/// </summary>
		public static bool IsBadReadPtr(IntPtr pPtr, uint pSize)
		{
			return pPtr == IntPtr.Zero;
		}
	}
}
