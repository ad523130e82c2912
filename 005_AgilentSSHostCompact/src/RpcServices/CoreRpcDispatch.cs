using System;
using System.Text;
using Agilent.SS.Host.Compact.Rpc;

namespace Agilent.SS.Host.Compact.RpcServices
{
  /// <summary>
  /// The host's Core service: the registered services, client connects and the stop of the host.
  /// </summary>
  public class CoreRpcDispatch : ICoreRpcDispatch
  {
    private RpcServer[] m_servers;
    private RpcClient m_client;

    /// <summary>
    /// servers[0] is the Core server itself; the others are stopped with it. client is the host's
    /// connection to the firmware's CalTestSupport service.
    /// </summary>
    public void Attach(RpcClient client, params RpcServer[] servers)
    {
      m_client = client;
      m_servers = servers;
    }

    public bool GetServiceRevision(out int outRevision)
    {
      outRevision = m_servers[0].getRevision();
      return true;
    }

    public bool GetServiceCount(out int outNumServices)
    {
      outNumServices = RpcServer.GetServiceCount();
      return true;
    }

    public bool GetServiceData(int index, int nameBufLen, byte[] nameBuf, out int outRevision, out int outConnectId)
    {
      string name;
      bool ret = RpcServer.GetServiceData(index, out name, out outRevision, out outConnectId);
      if (ret)
      {
        Encoding.ASCII.GetBytes(name, 0, Math.Min(name.Length, nameBufLen), nameBuf, 0);
      }
      return ret;
    }

    public bool ConnectClient(byte[] name, int nameLen, int revision, int connectId, out bool outSuccess, out int outClientRev)
    {
      Console.WriteLine("Core: client {0} connected (revision {1})", Encoding.ASCII.GetString(name, 0, nameLen), revision);
      outSuccess = true;
      outClientRev = m_servers[0].getRevision();
      return true;
    }

    public bool StopClients()
    {
      m_client.Dispose();
      return true;
    }

    public bool StopServices()
    {
      foreach (RpcServer server in m_servers)
      {
        server.stop(true);
      }
      return true;
    }

    public bool ServiceStateChange(bool rpcAvailable)
    {
      Console.WriteLine("Core: RPC {0}", rpcAvailable ? "available" : "unavailable");
      return true;
    }
  }
}
