using System;
using QUANOVAN.Soldario.TmsClient.Wraps;

namespace QUANOVAN.Soldario.TmsClient.Misc {
    /// <summary>
    /// Reports the TM server's clock over a connection.
    /// </summary>
    public class ServerTimeService {
        private readonly TmsConnectionBase mConnection;

        public ServerTimeService(TmsConnectionBase pConnection) {
            mConnection = pConnection;
        }

        /// <summary>
        /// The server's current time, as the server reports it.
        /// </summary>
        public DateTime Now {
            get { return Tmconn.GetSystemTime(mConnection.Cid); }
        }
    }
}
