using System;
using System.Globalization;

namespace QUANOVAN.Soldario.Util.Xml
{
	/// <summary>
	/// Reads values from XML text in the invariant culture, falling back to a default.
	/// </summary>
	public static class XmlFns
	{
		/// <summary>
		/// The text converted to T, or pDefault when it is null, empty or does not convert.
		/// </summary>
		public static T Parse<T>(string pText, T pDefault)
		{
			if (string.IsNullOrEmpty(pText))
				return pDefault;
			try
			{
				return (T)Convert.ChangeType(pText.Trim(), typeof(T), CultureInfo.InvariantCulture);
			}
			catch (FormatException)
			{
				return pDefault;
			}
			catch (OverflowException)
			{
				return pDefault;
			}
		}

		public static int ToInt(string pText, int pDefault)
		{
			return Parse(pText, pDefault);
		}

		/// <summary>
		/// "1" is true and "0" is false; anything else gives pDefault.
		/// </summary>
		public static bool DigitToBool(string pText, bool pDefault)
		{
			switch (pText == null ? null : pText.Trim())
			{
				case "1":
					return true;
				case "0":
					return false;
				default:
					return pDefault;
			}
		}
	}
}
