/*
 * Helpers that run a delegate on the thread owning a control. The non-X methods marshal only when
 * called from another thread and otherwise run the delegate directly, while the X variants always
 * go through the control.
 */
using System;
using System.Windows.Forms;

namespace QUANOVAN.Soldario.WinForms {
	public static class ControlFns {
		#region BeginInvoke

		/// <summary>
		/// Off the owner thread the call is queued and returns at once; on it the delegate runs
		/// synchronously, so it finishes before this returns.
		/// </summary>
		public static void BeginInvoke(Control pDispatcher, Delegate pAction, params object[] pParams) {
			if (pDispatcher.InvokeRequired)
				if (pParams != null) pDispatcher.BeginInvoke(pAction, pParams);
				else pDispatcher.BeginInvoke(pAction);
			else
				if (pParams != null) pAction.DynamicInvoke(pParams);
				else pAction.DynamicInvoke();
		}
		public static void BeginInvoke<TPayload>(Control dispatcher, Action<TPayload> action, TPayload payload) {
		  if (dispatcher.InvokeRequired)
        dispatcher.BeginInvoke(action, payload);
		  else
        action(payload);
		}
    /// <summary>
    /// Always queues, so even on the UI thread the action runs later from the message loop instead
    /// of inline.
    /// </summary>
    public static void BeginInvokeX<TPayload>(Control dispatcher, Action<TPayload> action, TPayload payload) {
      dispatcher.BeginInvoke(action, payload);
    }
    #endregion
    
    #region Invoke
    public static void Invoke(Control pDispatcher, Delegate pAction, params object[] pParams) {
			if (pDispatcher.InvokeRequired)
				if (pParams != null) pDispatcher.Invoke(pAction, pParams);
				else pDispatcher.Invoke(pAction);
			else
				if (pParams != null) pAction.DynamicInvoke(pParams);
				else pAction.DynamicInvoke();
		}


    public static void Invoke<TPayload>(Control dispatcher, Action<TPayload> action, TPayload payload)
    {
      if (dispatcher.InvokeRequired)
        dispatcher.Invoke(action, payload);
      else
        action(payload);
    }

    public static void InvokeX<TPayload>(Control dispatcher, Action<TPayload> action, TPayload payload)
    {
      dispatcher.Invoke(action, payload);
    }

    #endregion
  }
}
