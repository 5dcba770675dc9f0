/*
 * Keeps a bindable list of Substation items plus a hashtable index from nonzero GlobalId to item,
 * which Find reads. ResolveDocNodes links each UnitNode in the current document to its substation
 * by SubstationId and gathers the unmatched nodes in LostDocNodes. EnsureDocNodes runs that
 * resolve on first use or after InvalidateDocNodes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using QUANOVAN.Soldario.Util.ComponentModel;

using TallaNix.Model.Canvas;

namespace TallaNix.Model {
	public class SubstationCollection : BindingListEx<Substation> {
		private readonly Hashtable _hashtable;

		public SubstationCollection(ICollection<Substation> items) {
			_hashtable = new Hashtable(items.Count);
			foreach (Substation it in items) {
				int key = it.GlobalId;
				// When nonzero ids repeat, the first item wins and the later ones are left out of
				// the list too. Id 0 is not indexed, as in AddSubstation.
				if (key != 0) {
					if (_hashtable.ContainsKey(key))
						continue;
					_hashtable.Add(key, it);
				}
				base.Add(it);
			}
		}

		public void AddSubstation(Substation sub) {
			// A repeated nonzero id makes Hashtable.Add throw before the item reaches the list,
			// whereas the constructor skips such items.
			if (sub.GlobalId != 0)
				_hashtable.Add(sub.GlobalId, sub);
			base.Add(sub);
		}

		private bool _docNodesGot;

		internal void InvalidateDocNodes() {
			_docNodesGot = false;
		}

		internal void EnsureDocNodes() {
			if (_docNodesGot)
				return;
			ResolveDocNodes();
		}

		public List<UnitNode> LostDocNodes { get; private set; }

		internal void ResolveDocNodes() {
			_docNodesGot = true;
			LostDocNodes = null;
			List<UnitNode> lostNodes = new List<UnitNode>();
			var app = AppInfrastructure.Instance;
			Doc doc = app.GetDoc();
			// Clearing links first leaves substations with no matching node at null.
			foreach (Substation sub in this)
				sub.DocNode = null;
			var nodes = doc.FindObjects<UnitNode>();
			if (nodes == null)
				return;
			foreach (UnitNode node in nodes) {
				var sub = Find(node.SubstationId);
				if (sub == null) {
					lostNodes.Add(node);
					continue;
				}
				sub.DocNode = node;
			}
			LostDocNodes = lostNodes.Count == 0 ? null : lostNodes;
		}

		public Substation Find(int globalId) {
			// Yields null for unindexed ids, including 0.
			return (Substation)_hashtable[globalId];
		}

		public int CollectToList(IList<Substation> list, Func<Substation, bool> conditionFunc) {
			int count = 0;
			foreach (Substation it in this.Where(conditionFunc)) {
				list.Add(it);
				++count;
			}
			return count;
		}
	}
}
