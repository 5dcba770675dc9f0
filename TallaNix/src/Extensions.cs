/*
 * Extension methods that resolve a diagram port to its model identity, and that find a voltage for
 * a port or link by walking the diagram graph. Both TryFindVoltage overloads pass fresh visited
 * sets to FindVoltageCore. FindVoltageCore checks the port itself, then follows links up to a hop
 * limit, then sibling ports on a single-voltage node. IsValidLinkWith uses that search to refuse
 * linking ports whose known voltages differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go;

// view-independent extension methods

namespace TallaNix
{
	public static class Extensions
	{

		#region GoNode extensions

		public static void Xxxx(this IGoNode node)
		{
		}

		#endregion // GoNode extensions

		#region GoPort extensions

		/// <summary>
		/// A server model item yields its item id and port alias, and schemeId stays 0. A UnitNode
		/// yields its substation id and the global id of the point behind the port, and fails if
		/// there is no such point. Any other node returns false.
		/// </summary>
		public static bool GetModelPortIdentity(this IGoPort port, out int schemeId, out int itemId, out string portAlias)
		{
			schemeId = 0;
			itemId = 0;
			portAlias = null;
			IGoNode node = port.Node;
			if (node is IServerModelItem)
			{
				var item = node as IServerModelItem;
				itemId = item.ItemId;
				portAlias = item.GetPortAlias(port);
				return true;
			}
			if (node is Model.Canvas.UnitNode)
			{
				var item = node as Model.Canvas.UnitNode;
				var p = item.FindPoint(port);
				if (p == null) return false;
				schemeId = item.SubstationId;
				itemId = p.GlobalId;
				return true;
			}
			return false;
		}

		#endregion // GoPort extensions

		#region INodePort extensions

		/// <summary>
		/// Returns false only when both ports resolve a positive voltage within 3 hops and those
		/// voltages differ. For example, 110 against 10 is refused. A null port2, or an unknown
		/// voltage on either side, counts as valid.
		/// </summary>
		public static bool IsValidLinkWith(this INodePort port1, INodePort port2)
		{
			if (port2 != null)
			{
				int voltage1;
				if (port1.TryFindVoltage(out voltage1, 3) && voltage1>0)
				{
					int voltage;
					if (port2.TryFindVoltage(out voltage, 3) && voltage > 0)
						if (voltage1 != voltage) return false;
				}
			}
			return true;
		}

		public static bool TryFindVoltage(this INodePort port, out int voltageInVolts, int linkMax)
		{
			voltageInVolts = FindVoltageCore(port, linkMax, new HashSet<object>(), new HashSet<object>());
			return voltageInVolts > 0;
		}

		#endregion // INodePort extensions

		#region ILink extensions

		public static bool TryFindVoltage(this ILink link, out int voltageInVolts, int linkMax)
		{
			voltageInVolts = link.VoltageInVolts;
			if (voltageInVolts > 0) return true;
			INodePort port = link.FromPort as INodePort;
			if (port != null)
			{
				// Marking this link as done keeps the search from crossing it straight to the
				// other end. That end is searched separately below.
				voltageInVolts = FindVoltageCore(port, linkMax, new HashSet<object>(), new HashSet<object> { link });
				if (voltageInVolts > 0) return true;
			}
			port = link.ToPort as INodePort;
			if(port != null)
			{
				voltageInVolts = FindVoltageCore(port, linkMax, new HashSet<object>(), new HashSet<object> { link });
				if (voltageInVolts > 0) return true;
			}
			return voltageInVolts > 0;
		}

		#endregion // ILink extensions

		/// <summary>
		/// Depth-first search that returns the first positive voltage it finds, or 0. Each link
		/// crossed lowers linkMax by one, while jumping to a sibling port does not. With linkMax 3,
		/// ports up to three links away are reached.
		/// </summary>
		private static int FindVoltageCore(INodePort port, int linkMax, HashSet<object> donePorts, HashSet<object> doneLinks)
		{
			// The shared port set ends cycles, including sibling searches that would come back to
			// this port.
			if (donePorts.Contains(port)) return 0;
			donePorts.Add(port);
			int voltage = port.GetVoltageInVolts();
			if (voltage > 0) return voltage;
			if (linkMax > 0)
			{
				foreach (IGoLink li in port.Links)
				{
					// doneLinks is shared across branches, so each link is examined at most once
					// per search.
					if (doneLinks.Contains(li)) continue;
					doneLinks.Add(li);
					var linkInVolts = li as ILink;
					if (linkInVolts != null)
					{
						voltage = linkInVolts.VoltageInVolts;
						if (voltage > 0) return voltage;
					}
					INodePort nextPort = (li.ToPort == port ? li.FromPort : li.ToPort) as INodePort;
					if (nextPort == null) continue;
					voltage = FindVoltageCore(nextPort, linkMax - 1, donePorts, doneLinks);
					if (voltage > 0) return voltage;
				}
			}
			// A single-voltage node shares one voltage across its ports, so its siblings are
			// searched with the same hop budget.
			if (port.Node.IsSingleVoltage)
			{
				foreach (IGoPort pt in port.Node.Ports)
				{
					INodePort npt = pt as INodePort;
					if (npt == null) continue;
					voltage = FindVoltageCore(npt, linkMax, donePorts, doneLinks);
					if (voltage > 0) return voltage;
				}
			}
			return 0;
		}
	}

}
