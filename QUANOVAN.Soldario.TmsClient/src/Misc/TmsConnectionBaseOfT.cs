using System;
using System.Runtime.InteropServices;

namespace QUANOVAN.Soldario.TmsClient.Misc {
    /// <summary>
    /// A base class for managing connections to a TM server. Incoming callbacks are delivered by
    /// raising events. Subscribing an event is thread safe.
    /// </summary>
    /// <typeparam name="TCallbackEventArgs">typed parameter to EventHandler</typeparam>
    public class TmsConnectionBase<TCallbackEventArgs> : TmsConnectionBase
        where TCallbackEventArgs : CallbackEventArgs {
        #region Events

        /// <summary>
        /// The callback event handler.
        /// </summary>
        public event EventHandler<TCallbackEventArgs> Callback;
        #endregion

        /// <summary>
        /// Parse the callback event
        /// </summary>
        /// <param name="pEventArgs">the callback event arguments</param>
        /// <param name="pSizeInBytes">the buffer size in bytes</param>
        /// <param name="pBuffer">the pointer to the buffer</param>
        protected virtual void ParseCallback(TCallbackEventArgs pEventArgs,
            int pSizeInBytes, IntPtr pBuffer) {
            // The bytes are copied because the native buffer is only valid during the callback; a
            // size of 3 gives a 3-byte array.
            pEventArgs.Buffer = new byte[pSizeInBytes];
            Marshal.Copy(pBuffer, pEventArgs.Buffer, 0, pSizeInBytes);
        }

        #region handle call backs from tmscall.dll

        protected override void OnCallback(int pSizeInBytes, IntPtr pBuffer) {
            // Callbacks with a size of 0 or less raise no event and create no args.
            if (pSizeInBytes > 0)
            {
                // create event args
                TCallbackEventArgs args = (TCallbackEventArgs)Activator.CreateInstance(typeof(TCallbackEventArgs));
                ParseCallback(args, pSizeInBytes, pBuffer);

                // Copying the delegate first means a handler removed on another thread between the
                // null check and the call cannot cause a null reference.
                var eventHandler = Callback;
                if (eventHandler != null)
                    eventHandler(this, args);
            }
        }
        #endregion
    }
}
