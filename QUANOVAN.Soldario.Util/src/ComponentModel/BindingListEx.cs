using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace QUANOVAN.Soldario.Util.ComponentModel
{
	/// <summary>
	/// A binding list that a bound grid can sort by a column, and whose items can be moved one
	/// place up or down.
	/// </summary>
	public class BindingListEx<T> : BindingList<T>, ICollection<T>
	{
		private bool mIsSorted;
		private PropertyDescriptor mSortProperty;
		private ListSortDirection mSortDirection;

		protected override bool SupportsSortingCore
		{
			get { return true; }
		}

		protected override bool IsSortedCore
		{
			get { return mIsSorted; }
		}

		protected override PropertyDescriptor SortPropertyCore
		{
			get { return mSortProperty; }
		}

		protected override ListSortDirection SortDirectionCore
		{
			get { return mSortDirection; }
		}

		protected override void ApplySortCore(PropertyDescriptor pProperty, ListSortDirection pDirection)
		{
			List<T> vItems = (List<T>)Items;
			Comparison<T> vCompare = (a, b) => Comparer<object>.Default.Compare(pProperty.GetValue(a), pProperty.GetValue(b));
			vItems.Sort(pDirection == ListSortDirection.Ascending ? vCompare : (a, b) => vCompare(b, a));
			mIsSorted = true;
			mSortProperty = pProperty;
			mSortDirection = pDirection;
			OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
		}

		protected override void RemoveSortCore()
		{
			mIsSorted = false;
			mSortProperty = null;
		}

		public void MoveUp(T pItem)
		{
			Move(pItem, -1);
		}

		public void MoveDown(T pItem)
		{
			Move(pItem, 1);
		}

		/// <summary>
		/// Swaps the item with its neighbour; at either end of the list nothing changes.
		/// </summary>
		private void Move(T pItem, int pStep)
		{
			int vFrom = IndexOf(pItem);
			int vTo = vFrom + pStep;
			if (vFrom < 0 || vTo < 0 || vTo >= Count)
				return;
			Items[vFrom] = Items[vTo];
			Items[vTo] = pItem;
			OnListChanged(new ListChangedEventArgs(ListChangedType.ItemMoved, vTo, vFrom));
		}
	}
}
