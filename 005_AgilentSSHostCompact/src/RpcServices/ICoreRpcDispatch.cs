/*
 * Declares core RPC calls to read the service revision, count and per-index data, connect a client
 * by name and revision, stop clients or services, and report RPC availability changes.
 */
namespace Agilent.SS.Host.Compact.RpcServices {
  public interface ICoreRpcDispatch {
    bool GetServiceRevision(out int outRevision);

    bool GetServiceCount(out int outNumServices);

    bool GetServiceData(int index,  int nameBufLen,  byte[] nameBuf,  out int outRevision,  out int outConnectId);

    bool ConnectClient(byte[] name,  int nameLen,  int revision,  int connectId,  out bool outSuccess,  out int outClientRev);

    bool StopClients();

    bool StopServices();

    bool ServiceStateChange(bool rpcAvailable);
  }
}
