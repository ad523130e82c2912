/*
 * Server side of the RPC protocol, run over an IRpcTransport. Each constructed server adds its
 * name, revision and transport connection id to a process-wide list, which GetServiceCount and
 * GetServiceData read under a lock. serviceThread accepts clients one after another, reads each
 * call header and function code, and passes the code to the subclass's dispatch. dispatch replies
 * through beginResponse, the inherited parameter writers and endResponse. stop clears the flag
 * that keeps the loops running.
 */
using System;
using System.Collections.Generic;


namespace Agilent.SS.Host.Compact.Rpc
{
  public abstract class RpcServer
    : RpcTransactor
  {

    /// <summary>
    /// internal structure for maintaining service info
    /// </summary>
    struct RpcServerData
    {
      public string name;
      public int revision;
      public int connectId;

      public RpcServerData(string n, int rev, int id)
      {
        name = n;
        revision = rev;
        connectId = id;
      }
    }

    // Store the various RPC servers
    private static List<RpcServerData> s_serviceData = new List<RpcServerData>();

    private bool m_receiveConnections;

    public static int GetServiceCount()
    {
      int count = 0;

      lock (s_serviceData)
      {
        count = s_serviceData.Count;
      }

      return count;
    }

    /// <summary>
    /// For an out-of-range index it returns false, with name null and both numbers -1.
    /// </summary>
    public static bool GetServiceData(int index,
                                        out string name,
                                        out int rev,
                                        out int connectId)
    {
      bool success = false;

      lock (s_serviceData)
      {
        if (index >= 0 && index < s_serviceData.Count)
        {
          name = s_serviceData[index].name;
          rev = s_serviceData[index].revision;
          connectId = s_serviceData[index].connectId;

          success = true;
        }
        else
        {
          name = null;
          rev = -1;
          connectId = -1;
        }
      }

      return success;
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public RpcServer(string name, int revision, IRpcTransport transport)
      : base(revision, transport)
    {
      // Add the server name to the list of registered servers
      lock (s_serviceData)
      {
        s_serviceData.Add(new RpcServerData(name, revision, transport.GetConnectionId()));
      }

      m_receiveConnections = true;
    }
    
    public void serviceThread()
    {
      int[]    functionHeader = new int[2];
      int[]    functionCode   = new int[1];
      // Reset for each accepted client, with any bytes the last one left unread dropped; false
      // ends only the current client's session.
      bool     receiving      = true;
      IRpcTransport transport = getTransport();

      // The flag is checked only between accepts and between calls, so a blocked ServerAccept or
      // read keeps waiting unless the transport is aborted.
      while (m_receiveConnections && (transport != null) && transport.ServerAccept())
      {
        receiving = true;
        clearInput();
        // Reads the block id and the parameter byte count; the client sends the function code as a
        // third int.
        while (receiving && m_receiveConnections && internalGet(functionHeader, 8))
        {
          if (functionHeader[0] == RpcDefs.BLOCK_ID_FUNC_CALL)
          {
            if (internalGet(functionCode, 4))
            {
              // The result of dispatch decides whether this client's session continues.
              receiving = dispatch(functionCode[0]);
            }
          }
          else
          {
            // Any other block id ends only this client's session; the transport is closed and the
            // outer loop waits for the next client.
            receiving = false;
            break;
          }
        }
        transport.ClientClose();
      }

      // Disposing also releases the transport, so the server cannot serve again after the loop
      // ends.
      Dispose();
    }

    protected bool beginResponse(int responseByteCount, int responseCode)
    {
      bool retStatus = false;

      // Input and output share one buffer; clearing the unread request makes the response start at
      // offset zero.
      clearInput();
      // Three ints give a 12-byte header: block id, byte count, response code.
      int[] header = {(int)RpcDefs.BLOCK_ID_FUNC_RESP, responseByteCount, responseCode};
      retStatus = internalPut(header, 12);

      return retStatus;
    }

    protected bool endResponse()
    {
      bool retStatus = false;
      retStatus = flushOutput();
      return retStatus;
    }

    /// <summary>
    /// Called after the header and function code are consumed; it reads the parameters, replies,
    /// and returns false to end the client's session.
    /// </summary>
    protected abstract bool dispatch(int functionCode);


    public override void stop(bool abort)
    {
      base.stop(abort);
      m_receiveConnections = false;
    }
  }
}
