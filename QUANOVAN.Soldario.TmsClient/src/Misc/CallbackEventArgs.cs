using System;

namespace QUANOVAN.Soldario.TmsClient.Misc {
    /// <summary>
    /// A base class of callback event args 
    /// </summary>
    public class CallbackEventArgs : EventArgs {
        #region Private members

        private byte[] mBuffer;
        #endregion

        #region Properties

        /// <summary>
        /// The byte array that corresponds to a callback message.
        /// </summary>
        public byte[] Buffer {
            // Null until a callback has been parsed into this instance.
            get { return mBuffer; }
            internal set { mBuffer = value; }
        }
        #endregion
    }
}
