using System;
using System.Collections.Generic;
using System.Data;

namespace QUANOVAN.Soldario.Util
{
	/// <summary>
	/// Captions for enum values, shared by the whole application.
	/// </summary>
	public sealed class EnumTranslator
	{
		private static readonly EnumTranslator msInstance = new EnumTranslator();

		private readonly Dictionary<Enum, string> mNames = new Dictionary<Enum, string>();

		private EnumTranslator()
		{
		}

		public static EnumTranslator Instance
		{
			get { return msInstance; }
		}

		public void Register(Enum pValue, string pName)
		{
			lock (mNames)
				mNames[pValue] = pName;
		}

		/// <summary>
		/// The registered caption, or the value's own name when none was registered.
		/// </summary>
		public string GetName(Enum pValue)
		{
			string vName;
			lock (mNames)
				if (mNames.TryGetValue(pValue, out vName))
					return vName;
			return pValue.ToString();
		}
	}

	public static class EnumFns
	{
		public const string ValueColumn = "Value";
		public const string NameColumn = "Name";

		/// <summary>
		/// A table with a row for each value of T: the value converted to pValueType in the Value
		/// column and its caption in the Name column, for binding lists and combo boxes.
		/// </summary>
		public static DataTable CreateEnumTable<T>(Type pValueType, Func<Enum, string> pGetName)
		{
			DataTable vTable = new DataTable(typeof(T).Name);
			vTable.Columns.Add(ValueColumn, pValueType);
			vTable.Columns.Add(NameColumn, typeof(string));
			foreach (Enum vValue in Enum.GetValues(typeof(T)))
				vTable.Rows.Add(Convert.ChangeType(vValue, pValueType), pGetName(vValue));
			return vTable;
		}
	}

	public static class ConsoleFns
	{
		/// <summary>
		/// Writes the line behind the time of day; pForceOut flushes the console at once.
		/// </summary>
		public static void WriteLineWithTime(string pText, bool pForceOut)
		{
			WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + pText, pForceOut);
		}

		/// <summary>
		/// As WriteLineWithTime, with the date in front of the time.
		/// </summary>
		public static void WriteLineWithTime2(string pText, bool pForceOut)
		{
			WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + pText, pForceOut);
		}

		private static void WriteLine(string pLine, bool pForceOut)
		{
			Console.WriteLine(pLine);
			if (pForceOut)
				Console.Out.Flush();
		}
	}

	/// <summary>
	/// A typed weak reference: the target may be collected while this is held.
	/// </summary>
	public class WeakReference<T> where T : class
	{
		private readonly System.WeakReference mReference;

		public WeakReference(T pTarget)
		{
			mReference = new System.WeakReference(pTarget);
		}

		/// <summary>
		/// The target, or null once it has been collected.
		/// </summary>
		public T Value
		{
			get { return mReference.Target as T; }
		}

		public bool IsAlive
		{
			get { return mReference.IsAlive; }
		}
	}
}
