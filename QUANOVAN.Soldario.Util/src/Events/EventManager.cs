using System;
using System.Collections.Generic;

namespace QUANOVAN.Soldario.Util.Events
{
	/// <summary>
	/// A list of listeners raised together. With unique listeners, a listener that is already
	/// there is not added again.
	/// </summary>
	public class EventManager<T1, T2>
	{
		private readonly bool mUniqueListeners;
		private readonly List<Action<T1, T2>> mListeners = new List<Action<T1, T2>>();

		public EventManager(bool pUniqueListeners)
		{
			mUniqueListeners = pUniqueListeners;
		}

		public void AddListener(Action<T1, T2> pListener)
		{
			lock (mListeners)
			{
				if (mUniqueListeners && mListeners.Contains(pListener))
					return;
				mListeners.Add(pListener);
			}
		}

		/// <summary>
		/// Calls each listener in the order they were added, on the calling thread.
		/// </summary>
		public void Raise(T1 pArg1, T2 pArg2)
		{
			Action<T1, T2>[] vListeners;
			lock (mListeners)
				vListeners = mListeners.ToArray();
			foreach (var vListener in vListeners)
				vListener(pArg1, pArg2);
		}
	}
}
