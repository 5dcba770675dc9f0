namespace QUANOVAN.Soldario.TmsClient.Misc {
    /// <summary>
    /// A TM server connection whose callbacks carry the plain message bytes.
    /// </summary>
    public class TmsConnection : TmsConnectionBase<CallbackEventArgs> {
    }
}
