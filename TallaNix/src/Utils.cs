/*
 * Static helpers shared across the program. They hand out runtime ids and supply fixed names for
 * scheme, substation and checkpoint files. Checkpoint names are built, searched by pattern and
 * parsed back into times, and all three agree on one layout. Other helpers gate console output by
 * a process-wide verbosity, build identity strings for ports and links, build a line-type table
 * and pull the first number out of text. _runtimeId and _consoleVerbosity are static, so every
 * caller shares them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using QUANOVAN.Soldario.Util;
using QUANOVAN.Soldario.TmsClient;
using System.Data;

namespace TallaNix
{
	public static class Utils
	{
		public const int GeneralSchemeId = 65535;

		/// <summary>
		/// Pre-increment from the default 0, so the first id is 1.
		/// </summary>
		public static int GetNextId()
		{
			return ++_runtimeId;
		}
		private static int _runtimeId;

		public static string GetSchemeDataFileNameOld()
		{
			return "schemeData.xml";
		}

		public static string GetSchemeCatalogFileNameOld()
		{
			return "schemeCatalog.xml";
		}

		public static string GetSchemeInterfaceFileNameOld(int schemeId)
		{
			return string.Format("scheme{0}_i.json", schemeId);
		}

		public static string GetSubstationCatalogFileName()
		{
			return "substationCatalog.xml";
		}

		public static string GetSubstationUnionFileName()
		{
			return "substationUnion.xml";
		}

		public static string GetSubstationUnionFileBaseName()
		{
			return "substationUnion";
		}

		public static string GetSubstationFileName(int schemeId)
		{
			return string.Format("xxsub{0}.xml", schemeId);
		}

		public static string GetGeneralSchemeFileName()
		{
			return "gscheme.xml";
		}

		public static string GetServerUpdateFileName()
		{
			return "tob.cfg";
		}

		public static string GetCheckpointFileName(DateTime dt)
		{
			// Year is padded to four digits and the other fields to two, so names sort in time
			// order.
			return string.Format("gscheme_{0:0000}-{1:00}-{2:00}_{3:00}.{4:00}.{5:00}.xml", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
		}

		public static string GetCheckpointFileName(Io.CheckpointInfo checkpoint)
		{
			DateTime dt = checkpoint.Dt;
			return string.Format("gscheme_{0:0000}-{1:00}-{2:00}_{3:00}.{4:00}.{5:00}.xml", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
		}

		public static string GetCheckpointFileSearchPattern()
		{
			// Each '?' matches one padded digit of the name built above. The trailing '*' allows
			// extra text before ".xml".
			return "gscheme_????-??-??_??.??.??*.xml";
		}

		/// <summary>
		/// Splitting "gscheme_YYYY-MM-DD_hh.mm.ss.xml" gives 8 tokens, where token 0 is the prefix
		/// and tokens 1–6 are the date and time parts. Only fewer than 7 tokens returns false. A
		/// non-numeric token makes Convert.ToInt32 throw, and an out-of-range part makes the
		/// DateTime constructor throw.
		/// </summary>
		public static bool ParseCheckpointFileName(string fileName, out DateTime dt)
		{
			dt = new DateTime();
			string[] numbers = fileName.Split(new char[] { ' ', '_', '-', '.' });
			if (numbers.Length < 7)
				return false;
			int year = Convert.ToInt32(numbers[1]);
			int month = Convert.ToInt32(numbers[2]);
			int day = Convert.ToInt32(numbers[3]);
			int hours = Convert.ToInt32(numbers[4]);
			int minutes = Convert.ToInt32(numbers[5]);
			int seconds = Convert.ToInt32(numbers[6]);
			dt = new DateTime(year, month, day, hours, minutes, seconds);
			return true;
		}

		private static int _consoleVerbosity;
		public static int ConsoleVerbosity { get { return _consoleVerbosity; } set { _consoleVerbosity = value; } }

		/// <summary>
		/// A negative ConsoleVerbosity silences everything. Otherwise a message prints when its
		/// level is at most ConsoleVerbosity. With ConsoleVerbosity 1, levels 0 and 1 print and
		/// level 2 is dropped.
		/// </summary>
		public static void ConsoleWriteLine(string text, bool forceOut = true, int verbosity = 0)
		{
			if (ConsoleVerbosity < 0) return;
			if (ConsoleVerbosity < verbosity) return;
			ConsoleFns.WriteLineWithTime(text, forceOut);
		}

		/// <summary>
		/// Same gating as ConsoleWriteLine, sent through the other console writer.
		/// </summary>
		public static void ConsoleWriteLine2(string text, bool forceOut = true, int verbosity = 0)
		{
			if (ConsoleVerbosity < 0) return;
			if (ConsoleVerbosity < verbosity) return;
			ConsoleFns.WriteLineWithTime2(text, forceOut);
		}

		/// <summary>
		/// Returns null for a null port or an unresolved identity. For example, scheme 5, item 12
		/// and alias "a" give "5:12#a". A server item, with scheme 0, gives "12#a".
		/// </summary>
		public static string GetModelPortIdentity(Northwoods.Go.IGoPort port)
		{
			if (port == null) return null;
			int schemeId;
			int itemId;
			string portAlias;
			if (!port.GetModelPortIdentity(out schemeId, out itemId, out portAlias)) return null;
			//Строка в формате ssid:idport#portAlias
			string s = schemeId == 0 ? "" : schemeId.ToString(CultureInfo.InvariantCulture) + ":";
			s += itemId.ToString(CultureInfo.InvariantCulture);
			if (!string.IsNullOrEmpty(portAlias))
				s += "#" + portAlias;
			return s;
		}

		/// <summary>
		/// Заполняет список идентификаторов list переданной коллекции значений линии links.
		/// </summary>
		public static List<string> ToServerModelValue(IEnumerable<Northwoods.Go.IGoLink> links)
		{
			List<string> ids = new List<string>();
			foreach (Northwoods.Go.IGoLink link in links)
			{ 
				// Links that are not LinkBase add no entry, so the list can be shorter than the
				// input.
				var linkBase = link as Model.Canvas.LinkBase;
				if (linkBase == null) continue;
				// The united link's id is used when it is a server model item, otherwise the
				// link's own id.
				var item = linkBase.UnitedLink as IServerModelItem ?? linkBase;
				ids.Add(item.ItemId.ToString(CultureInfo.InvariantCulture));
			}
			return ids;
		}

		public static DataTable CreateLineTypeTable(bool withNone)
		{
			DataTable tb = EnumFns.CreateEnumTable<LineType>(typeof(byte), EnumTranslator.Instance.GetName);
			// None is 0, the first value, so its row is the first.
			if (!withNone) tb.Rows.RemoveAt(0);
			return tb;
		}

		public static bool TryExtractFirstNumber(string text, out uint number, out int index)
		{
			number = 0;
			index = -1;
			// Only the first run of digits counts; one above 4294967295 is no number.
			Regex re = new Regex(@"\d+");
			Match m = re.Match(text);
			if (!m.Success) return false;
			if (!uint.TryParse(m.Value, out number)) return false;
			// index is the character offset of the match: "T12a34" gives number 12 and index 1.
			index = m.Index;
			return true;
		}

		/// <summary>
		/// Returns 0 both when there are no digits and when the digits overflow uint. Callers
		/// cannot tell either case from a literal "0".
		/// </summary>
		public static uint ExtractFirstNumber(string text)
		{
			Regex re = new Regex(@"\d+");
			Match m = re.Match(text);
			if (!m.Success) return 0;
			uint number;
			return uint.TryParse(m.Value, out number) ? number : 0;
		}
	}

}
