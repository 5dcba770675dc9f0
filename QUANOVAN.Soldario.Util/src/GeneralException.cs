using System;

namespace QUANOVAN.Soldario.Util
{
	/// <summary>
	/// Kinds of GeneralException. TimeoutExceded marks an operation that ran out of time, which
	/// the UI drops without a dialog.
	/// </summary>
	public enum GeneralExceptionCode
	{
		General = 0,
		TimeoutExceded = 1,
	}

	/// <summary>
	/// The library's own exception; a message alone gives the General code.
	/// </summary>
	public class GeneralException : Exception
	{
		private readonly GeneralExceptionCode mCode;

		public GeneralException(string pMessage)
			: this(pMessage, GeneralExceptionCode.General)
		{
		}

		public GeneralException(string pMessage, GeneralExceptionCode pCode)
			: base(pMessage)
		{
			mCode = pCode;
		}

		public GeneralExceptionCode Code
		{
			get { return mCode; }
		}
	}

	/// <summary>
	/// Thrown when a server connection cannot be opened or has been lost.
	/// </summary>
	public class ConnectException : GeneralException
	{
		/// <param name="pIsFatal">true when the connection is gone and will not come back by itself;
		/// nothing reads it</param>
		public ConnectException(string pMessage, bool pIsFatal)
			: base(pMessage)
		{
		}
	}
}
