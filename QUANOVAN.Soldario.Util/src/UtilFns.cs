using System;
using System.Runtime.InteropServices;

namespace QUANOVAN.Soldario.Util
{
	public static class UtilFns
	{
		/// <summary>
		/// Fills pCount bytes of unmanaged memory at pPtr with zeros.
		/// </summary>
		public static void WriteZero(IntPtr pPtr, int pCount)
		{
			Marshal.Copy(new byte[pCount], 0, pPtr, pCount);
		}
	}

	/// <summary>
	/// Owns an unmanaged buffer for native calls; the buffer is freed by Dispose.
	/// </summary>
	public sealed class MarshalHelper : IDisposable
	{
		private IntPtr mPtr1;

		public MarshalHelper(int pSizeInBytes)
		{
			mPtr1 = Marshal.AllocCoTaskMem(pSizeInBytes);
			UtilFns.WriteZero(mPtr1, pSizeInBytes);
		}

		public IntPtr Ptr1
		{
			get { return mPtr1; }
		}

		public void Dispose()
		{
			if (mPtr1 != IntPtr.Zero)
			{
				Marshal.FreeCoTaskMem(mPtr1);
				mPtr1 = IntPtr.Zero;
			}
		}
	}

	/// <summary>
	/// A point in time as whole seconds since 1970-01-01 UTC.
	/// </summary>
	public struct UnixDateTime
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private readonly uint mTotalTicks;

		private UnixDateTime(uint pTotalTicks)
		{
			mTotalTicks = pTotalTicks;
		}

		/// <summary>
		/// Seconds since the Unix epoch.
		/// </summary>
		public uint TotalTicks
		{
			get { return mTotalTicks; }
		}

		/// <summary>
		/// A local time is converted to UTC first; an unspecified one is taken as UTC.
		/// </summary>
		public static UnixDateTime ToUnixDateTime(DateTime pTime)
		{
			if (pTime.Kind == DateTimeKind.Local)
				pTime = pTime.ToUniversalTime();
			return new UnixDateTime((uint)((pTime.Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond));
		}
	}
}
