namespace Agilent.SS.Host.Compact.Rpc
{
  public class RpcClient
    : RpcTransactor
	{
    /// <summary>
    /// Constructor
    /// </summary>
    protected RpcClient(int revision, IRpcTransport transport)
      : base(revision, transport)
    {
    }

    /// <summary>
    /// Queues the 12-byte call header: block id, parameter byte count, function code. Parameters
    /// are put after it, and nothing is sent until processResponse.
    /// </summary>
    public bool beginCall(int functionCode, int paramByteCount)
    {
      bool retStatus = false;

  		// Send the function data request
      int[] data = {(int)RpcDefs.BLOCK_ID_FUNC_CALL, paramByteCount, functionCode};
      retStatus = internalPut(data, 12);

      return retStatus;
    }

    /// <summary>
    /// Sends the call, then reads the 12-byte response header; it does not check the header, and
    /// the caller reads the results with get.
    /// </summary>
    public bool processResponse()
    {
      bool retStatus = false;

      // Flush any commands we've sent
  	  retStatus = flushOutput();

      // Receive the function response
      int[] data = new int[3];
      if (!internalGet(data, 12))
      {
        retStatus = false;
      }

      return retStatus;
    }


    /// <summary>
    /// Discards leftover response bytes so the next call starts on a clean input buffer.
    /// </summary>
    public bool endCall()
    {
      bool retStatus = false;
      retStatus = clearInput();
      return retStatus;
    }

  } // end class RpcClient
}// end namespace Agilent.SS.Host.Compact.Rpc
