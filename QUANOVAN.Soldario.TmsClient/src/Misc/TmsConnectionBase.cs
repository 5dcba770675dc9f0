using System;
using QUANOVAN.Soldario.TmsClient.Wraps;
using QUANOVAN.Soldario.Util;

namespace QUANOVAN.Soldario.TmsClient.Misc {
    /// <summary>
    /// A non-generic base class for managing connections to a TM server.
    /// </summary>
    public abstract class TmsConnectionBase {
        /// <summary>
        /// The delegate is kept in a field so it stays alive while the native library may still
        /// call it; a temporary delegate could be collected.
        /// </summary>
        private readonly CallBackDelegate mInnerCallBackDelegate;
        private string mServer;
        private string mPipe;
        private string mUser;
        private int mCid = 0;

        private ServerTimeService mServerTimeService = null;

        public TmsConnectionBase() {
            mInnerCallBackDelegate = InnerCallbackHandler;
        }

        public string Server {
            get { return mServer; }
            set { mServer = value; }
        }

        public string Pipe {
            get { return mPipe; }
            set { mPipe = value; }
        }

        public string User {
            get { return mUser; }
            set { mUser = value; }
        }

        public int Cid {
            get { return mCid; }
        }

        public ServerTimeService ServerTimeService {
            get {
                if (mServerTimeService == null)
                    mServerTimeService = new ServerTimeService(this);
                return mServerTimeService;
         }
        }

        /// <summary>
        /// Open a connection to a TM server.
        /// </summary>
        /// <returns>Connection id</returns>
        public int Open() {
            // Open is idempotent: a nonzero id means a connection exists and is returned
            // unchanged.
            if (mCid == 0) {
                mCid = Tmconn.tmcConnect(mServer, mPipe, mUser, mInnerCallBackDelegate, IntPtr.Zero);
            }
            return mCid;
        }

        /// <summary>
        /// Close the connection opened by Open().
        /// </summary>
        public void Close() {
            // Resetting the id to 0 lets a later Open or EnsureConnected connect again.
            if (mCid != 0) {
                Tmconn.tmcDisconnect(mCid);
                mCid = 0;
            }
        }

        public bool IsConnected() {
             // A state of 0 from tmcConnState is treated as connected; an id of 0 is never
             // queried.
             return mCid != 0 &&
                    Tmconn.tmcConnState(mCid) == 0;
        }

        public void EnsureConnected() {
            int state;

            // On a first connect a nonzero state throws at once; the id stays set, so Close is
            // still needed to reset it.
            if (mCid == 0) {
                Open();

                state = Tmconn.tmcConnState(mCid);
                if (state != 0)
                    throw new ConnectException("No connection to server TM", true);
            }
            else {
                state = Tmconn.tmcConnState(mCid);
                if (state != 0) {
                    // On an existing connection a nonzero state is tolerated while the reconnect
                    // count is nonzero; only a count of 0 throws.
                    int reconnectCount = Tmconn.tmcReconnectCount(mCid);
                    if (reconnectCount == 0)
                        throw new ConnectException("No connection to server TM", true);
                }
            }
        }
        #region handle call backs from tmscall

        /// <summary>
        /// The native caller's parameter is dropped; derived classes see only the size and buffer.
        /// </summary>
        private void InnerCallbackHandler(int pSizeInBytes, IntPtr pBuffer, IntPtr pParam) {
            OnCallback(pSizeInBytes, pBuffer);
        }

        #endregion
        /// <summary>
        /// This method must be overridden by derived classes to pass
        /// the asynchronous connection callback to the client. The
        /// pBuffer parameter points at the callback message that
        /// must only be used in the method. It cannot be kept after the
        /// method returns.
        /// </summary>
        /// <param name="pSizeInBytes">the buffer size in bytes</param>
        /// <param name="pBuffer">the pointer to the buffer</param>
        protected abstract void OnCallback(int pSizeInBytes, IntPtr pBuffer);
    }
}
