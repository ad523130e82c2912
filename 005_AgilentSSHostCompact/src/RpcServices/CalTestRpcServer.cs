/*
 * Server side of the "CalTest" RPC service: the base RpcServer hands each request's function code
 * to dispatch, which reads that call's arguments in a fixed order with get, forwards them to the
 * ICalTestRpcDispatch given at construction, and writes the results between beginResponse and
 * endResponse. Values travel by position only, so the order and counts of get and put calls in
 * each case must match what the calling side sends and expects. Single values are held in
 * one-element arrays so they can pass through the array-based get and put, and through out
 * parameters.
 */
namespace Agilent.SS.Host.Compact.RpcServices
{
    using Agilent.SS.Host.Compact.Rpc;
    
    public class CalTestRpcServer : RpcServer
    {
      /// <summary>
      /// Every decoded call is forwarded here; this class only marshals arguments and results.
      /// </summary>
      private ICalTestRpcDispatch m_dispatch;

      public CalTestRpcServer(	ICalTestRpcDispatch dispatch,
							    IRpcTransport transport)
						    : base(	"CalTest",
                                    20130925,	// service creation date
                                    transport)
      {
          m_dispatch = dispatch;
      }

      /// <summary>
      /// Returns true only when the code is known and every get and put for that case succeeded.
      /// </summary>
      protected override bool dispatch(int funcCode)
      {
        // Stays false for an unknown function code, which falls out of the switch without reading
        // arguments or writing any response.
        bool ret = false;
        switch(funcCode)
        {
        case 1:		 // GetNumOperationIds
        {
            ret = true;
            int[] inTestId = new int[1];
            // The && chain stops at the first failed get: later reads and the dispatch call are
            // skipped, but beginResponse and endResponse still run so a reply is sent, and the
            // puts are skipped.
            ret = ret && get(inTestId, 1);
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetNumOperationIds(inTestId[0], out outCount[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        case 2:		 // GetOperationIds
        {
            ret = true;
            int[] inTestId = new int[1];
            ret = ret && get(inTestId, 1);
            int[] inBufferCount = new int[1];
            ret = ret && get(inBufferCount, 1);
            // Sized by the count the caller sent; if that get failed the element is still 0, so
            // the buffer is empty.
            int[] outBuffer = new int[inBufferCount[0]];
            int[] outOperationIdsCount = new int[1];
            if (ret)
            {
                m_dispatch.GetOperationIds(inTestId[0], inBufferCount[0], outBuffer, out outOperationIdsCount[0]);
            }
            beginResponse(0, 0);
            // The full requested length is always sent back, whatever the dispatch target filled,
            // followed by the count it reported.
            ret = ret && put(outBuffer, inBufferCount[0]);
            ret = ret && put(outOperationIdsCount, 1);
            endResponse();
            break;
        }
        
        case 3:		 // GetOperationName
        {
            ret = true;
            int[] inTestId = new int[1];
            ret = ret && get(inTestId, 1);
            int[] inOperationId = new int[1];
            ret = ret && get(inOperationId, 1);
            int[] inBufferCount = new int[1];
            ret = ret && get(inBufferCount, 1);
            // Names come back as raw bytes in a caller-sized buffer, with the same
            // length-then-count reply as GetOperationIds.
            byte[] outOperationName = new byte[inBufferCount[0]];
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetOperationName(inTestId[0], inOperationId[0], inBufferCount[0], outOperationName, out outCount[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outOperationName, inBufferCount[0]);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        case 4:		 // GetOperationGroupName
        {
            ret = true;
            int[] inTestId = new int[1];
            ret = ret && get(inTestId, 1);
            int[] inOperationId = new int[1];
            ret = ret && get(inOperationId, 1);
            int[] inBufferCount = new int[1];
            ret = ret && get(inBufferCount, 1);
            byte[] outOperationGroupName = new byte[inBufferCount[0]];
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetOperationGroupName(inTestId[0], inOperationId[0], inBufferCount[0], outOperationGroupName, out outCount[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outOperationGroupName, inBufferCount[0]);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        case 5:		 // GetOperationRecoverType
        {
            ret = true;
            int[] inTestId = new int[1];
            ret = ret && get(inTestId, 1);
            int[] inOperationId = new int[1];
            ret = ret && get(inOperationId, 1);
            int[] outRecoverType = new int[1];
            if (ret)
            {
                m_dispatch.GetOperationRecoverType(inTestId[0], inOperationId[0], out outRecoverType[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outRecoverType, 1);
            endResponse();
            break;
        }
        
        case 6:		 // Perform
        {
            ret = true;
            int[] inTestId = new int[1];
            ret = ret && get(inTestId, 1);
            int[] inOperationId = new int[1];
            ret = ret && get(inOperationId, 1);
            if (ret)
            {
                m_dispatch.Perform(inTestId[0], inOperationId[0]);
            }
            // Perform has no outputs, so the reply is an empty response that only acknowledges the
            // call.
            beginResponse(0, 0);
            endResponse();
            break;
        }
        
        case 7:		 // GetModuleVersion
        {
            ret = true;
            int[] inBufferCount = new int[1];
            ret = ret && get(inBufferCount, 1);
            byte[] outModuleVersion = new byte[inBufferCount[0]];
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetModuleVersion(inBufferCount[0], outModuleVersion, out outCount[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outModuleVersion, inBufferCount[0]);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        case 8:		 // GetModuleName
        {
            ret = true;
            int[] inBufferCount = new int[1];
            ret = ret && get(inBufferCount, 1);
            byte[] outModuleName = new byte[inBufferCount[0]];
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetModuleName(inBufferCount[0], outModuleName, out outCount[0]);
            }
            beginResponse(0, 0);
            ret = ret && put(outModuleName, inBufferCount[0]);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        // Each string arrives length-prefixed: a count, then that many bytes. For a 4-byte name
        // and 2-byte value the reads are count 4, 4 bytes, count 2, 2 bytes.
        case 9:		 // SetFlag
        {
            ret = true;
            int[] inFlagNameCount = new int[1];
            ret = ret && get(inFlagNameCount, 1);
            byte[] inFlagName = new byte[inFlagNameCount[0]];
            ret = ret && get(inFlagName, inFlagNameCount[0]);
            int[] inFlagValueCount = new int[1];
            ret = ret && get(inFlagValueCount, 1);
            byte[] inFlagValue = new byte[inFlagValueCount[0]];
            ret = ret && get(inFlagValue, inFlagValueCount[0]);
            if (ret)
            {
                // The byte arrays and their counts are passed separately; no terminator is added
                // or checked here.
                m_dispatch.SetFlag(inFlagName, inFlagNameCount[0], inFlagValue, inFlagValueCount[0]);
            }
            beginResponse(0, 0);
            endResponse();
            break;
        }
        
        case 10:		 // GetFlag
        {
            ret = true;
            int[] inFlagNameCount = new int[1];
            ret = ret && get(inFlagNameCount, 1);
            byte[] inFlagName = new byte[inFlagNameCount[0]];
            ret = ret && get(inFlagName, inFlagNameCount[0]);
            // This single count is both the size of the reply buffer allocated below and the
            // capacity passed to GetFlag.
            int[] inOutFlagValueCount = new int[1];
            ret = ret && get(inOutFlagValueCount, 1);
            byte[] outFlagValue = new byte[inOutFlagValueCount[0]];
            int[] outCount = new int[1];
            if (ret)
            {
                m_dispatch.GetFlag(inFlagName, inFlagNameCount[0], inOutFlagValueCount[0], outFlagValue, out outCount[0]);
            }
            beginResponse(0, 0);
            // As with the other string calls, the whole buffer of the requested size is returned,
            // then the count from GetFlag.
            ret = ret && put(outFlagValue, inOutFlagValueCount[0]);
            ret = ret && put(outCount, 1);
            endResponse();
            break;
        }
        
        }
        // Reports whether the request was fully read and its reply fully written; a reply may
        // already have been sent even when this is false.
        return ret;
      }
    }
}
