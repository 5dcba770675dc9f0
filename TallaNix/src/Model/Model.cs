/*
 * Models a substation as voltage levels, each holding buses and connection points, and links it to
 * a UnitNode placed in a document. InDocStatus compares the substation's Timestamp with the node's
 * UsedTimestamp, and InDocStatusText and DataErrorText turn that status and the error flag into
 * display text. CollectComposition ranks the voltage levels by voltage and assigns them to top,
 * left, right and bottom positions. SubstationCollection.ResolveDocNodes sets DocNode, so status
 * reads depend on that having run against the current document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using QUANOVAN.Soldario.Util;

using TallaNix.Model.Canvas;

namespace TallaNix.Model {
	public class Substation {
		/// <summary>
		/// Read-only alias of GlobalId, so both always return the same value.
		/// </summary>
		public int Id { get { return GlobalId; } }

		int _globalId;
		public int GlobalId {
			get { return _globalId; }
			set { _globalId = value; }
		}

		/// <summary>
		/// Only read by InDocStatus, where any mismatch with DocNode.UsedTimestamp makes the status
		/// NeedUpdate.
		/// </summary>
		uint _timestamp;
		public uint Timestamp {
			get { return _timestamp; }
			set { _timestamp = value; }
		}

		string _name;
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		bool _needSend;
		public bool NeedSend {
			get { return _needSend; }
			set { _needSend = value; }
		}

		bool _isDataError;
		public bool IsDataError {
			get { return _isDataError; }
			set { _isDataError = value; }
		}

		int _hiVoltageSide;
		public int HiVoltageSide {
			get { return _hiVoltageSide; }
			set { _hiVoltageSide = value; }
		}


		VoltageLevel[] _voltageLevels;
		public VoltageLevel[] VoltageLevels {
			get { return _voltageLevels; }
			set { _voltageLevels = value; }
		}

		/// <summary>
		/// Null means no placed node was found, which InDocStatus reports as NoUsed before any
		/// timestamp check.
		/// </summary>
		UnitNode _docNode;
		public UnitNode DocNode {
			get { return _docNode; }
			set { _docNode = value; }
		}

		public override string ToString() {
			return string.Format("[{0}] {1}", GlobalId, Name);
		}

		/// <summary>
		/// A placed node whose stored timestamp differs from Timestamp in either direction counts
		/// as needing an update.
		/// </summary>
		public UsedDataStatus InDocStatus() {
			if (DocNode == null)
				return UsedDataStatus.NoUsed;
			if (DocNode.UsedTimestamp != this.Timestamp)
				return UsedDataStatus.NeedUpdate;
			return UsedDataStatus.TheSame;
		}


		public string InDocStatusText {
			get {
				// Each read calls InDocStatus again, so the text follows the current DocNode and
				// Timestamp.
				switch (InDocStatus()) {
					case UsedDataStatus.NoUsed:
						return "Отсутствует";
					case UsedDataStatus.NeedUpdate:
						return "Требуется обновление";
					// Up-to-date placement shows an empty string.
					default: return string.Empty;
				}
			}
		}

		public string DataErrorText {
			get {
				// Returns an empty string, not null, when there is no error.
				return IsDataError ? "Ошибка" : "";
			}
		}

		/// <summary>
		/// Sorts a copy by voltage, highest first, so VoltageLevels keeps its order. For 500, 220,
		/// 110, 35 and 10 this gives top 500, left 220, right [110, 35] and bottom 10. One level
		/// sets only top. Two set top and bottom. Three add left. Any output that is not set stays
		/// null.
		/// </summary>
		public void CollectComposition(out VoltageLevel top, out VoltageLevel bottom, out VoltageLevel left, out List<VoltageLevel> right) {
			left = null;
			top = bottom = null;
			right = null;
			// All four outputs are already null here, so a null or empty array returns with
			// nothing set.
			if (VoltageLevels == null || VoltageLevels.Length == 0)
				return;
			if (VoltageLevels.Length == 1) {
				top = VoltageLevels[0];
				return;
			}
			// Sorting this copy leaves the VoltageLevels array in its original order.
			List<VoltageLevel> list = VoltageLevels.ToList();
			// Comparing it2 to it1 reverses the default order, giving highest voltage first.
			// List.Sort is not stable, so levels with equal voltage may come out in either order.
			list.Sort((VoltageLevel it1, VoltageLevel it2) => it2.VoltageInVolts.CompareTo(it1.VoltageInVolts));
			top = list[0];
			// The lowest voltage always goes to bottom once there are at least two levels, so it
			// never appears in left or right.
			bottom = list[list.Count - 1];
			if (VoltageLevels.Length == 2)
				return;
			left = list[1];
			if (VoltageLevels.Length == 3)
				return;
			right = new List<VoltageLevel>();
			// The loop covers indices 2 through Count-2. With four levels that is index 2 only, so
			// right holds one level. With five it holds indices 2 and 3.
			for (int i = 2; i < list.Count - 1; i++)
				right.Add(list[i]);
		}
	}

	public class VoltageLevel {
		string _name;
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		int _voltageInVolts;
		public int VoltageInVolts {
			get { return _voltageInVolts; }
			set { _voltageInVolts = value; }
		}

		SubstationBus[] _buses;
		public SubstationBus[] Buses {
			get { return _buses; }
			set { _buses = value; }
		}

		SubstationPoint[] _points;
		public SubstationPoint[] Points {
			get { return _points; }
			set { _points = value; }
		}
	}

	public class SubstationBus {
		string _name;
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		UnitZone _tmpMap;
		public UnitZone TmpMap {
			get { return _tmpMap; }
			set { _tmpMap = value; }
		}

		int _voltageInVolts;
		public int VoltageInVolts {
			get { return _voltageInVolts; }
			set { _voltageInVolts = value; }
		}
	}

	public class SubstationPoint {
		int _globalId;
		public int GlobalId {
			get { return _globalId; }
			set { _globalId = value; }
		}

		string _bayName;
		public string BayName {
			get { return _bayName; }
			set { _bayName = value; }
		}

		string _name;
		public string Name {
			get { return _name; }
			set { _name = value; }
		}

		List<SubstationBus> _busCollection;
		public List<SubstationBus> BusCollection {
			get { return _busCollection; }
			set { _busCollection = value; }
		}

		/// <summary>
		/// Skips items that are not SubstationPoint. The first match wins, and the result is null
		/// if nothing matches.
		/// </summary>
		public static SubstationPoint FindInCollection(ICollection collection, int globalId) {
			// Items of other types and null entries are skipped by OfType. A null collection
			// throws ArgumentNullException.
			return collection.OfType<SubstationPoint>().FirstOrDefault(item => item.GlobalId == globalId);
		}

		float? _endSegmentLength;
		public float? EndSegmentLength {
			get { return _endSegmentLength; }
			set { _endSegmentLength = value; }
		}

		int _voltageInVolts;
		public int VoltageInVolts {
			get { return _voltageInVolts; }
			set { _voltageInVolts = value; }
		}

		UnitZonePoint _tmpMap;
		public UnitZonePoint TmpMap {
			get { return _tmpMap; }
			set { _tmpMap = value; }
		}

		UnitZonePoint _tmpMap2;
		public UnitZonePoint TmpMap2 {
			get { return _tmpMap2; }
			set { _tmpMap2 = value; }
		}
	}
}
