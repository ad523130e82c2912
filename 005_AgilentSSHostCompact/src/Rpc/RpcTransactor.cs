using System;
using System.Text;

namespace Agilent.SS.Host.Compact.Rpc
{
  /// <summary>
  /// Base for both ends of a call: packs typed parameters into one transport-sized buffer on the
  /// way out and reads them back from the same buffer on the way in.
  /// </summary>
  public class RpcTransactor
    : IDisposable
  {
    private IRpcTransport m_transport;

    private byte[] m_commBuffer;
    /// <summary>
    /// Count is the bytes held in m_commBuffer; when sending it is the write position, when
    /// receiving it is the end of the unread data.
    /// </summary>
    private int m_commBufferCount;
    /// <summary>
    /// Read position inside m_commBuffer; only used on the receive side, so Index &lt;= Count must
    /// hold between calls.
    /// </summary>
    private int m_commBufferIndex;
    private int m_commBufferMax;

    private int m_revision;

    private bool m_isDisposed = false;

    protected RpcTransactor(int revision, IRpcTransport transport)
    {
      m_transport = transport;

      // The buffer is sized once from the transport, so every transfer chunk below is at most this
      // many bytes.
      m_commBufferMax   = m_transport.GetOptimalBufferSize();
      m_commBuffer      = new byte[m_commBufferMax];
      m_commBufferCount = 0;
      m_commBufferIndex = 0;

      m_revision = revision;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    public int getRevision()
    {
      return m_revision;
    }

    /// <summary>
    /// The transport is disposed only from Dispose(), never from a finalizer, because it may
    /// already have been finalized by then.
    /// </summary>
    protected virtual void Dispose(bool fromDisposeFunc)
    {
      if (!m_isDisposed)
      {
        if (fromDisposeFunc)
        {
          m_transport.Dispose();
        }

        m_isDisposed = true;
      }
    }

    /// <summary>
    /// Each get must mirror the put of the same type and count on the other side, or the header
    /// check in getParam fails.
    /// </summary>
    protected bool get(int[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_INT, 4, val, count);
    }

    protected bool get(bool[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_BOOL, 1, val, count);
    }

    protected bool get(byte[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_BYTE, 1, val, count);
    }

    protected bool get(float[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_FLOAT, 4, val, count);
    }

    protected bool get(double[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_DOUBLE, 8, val, count);
    }

    protected bool get(long[] val, int count)
    {
      return getParam(RpcDefs.PARAM_TYPE_INT64, 8, val, count);
    }

    /// <summary>
    /// Wire layout: a 2-byte type tag, then for count &gt; 1 a 4-byte byte length, then the raw
    /// data. A count of 0 or 1 carries no length field.
    /// </summary>
    private bool getParam(short paramType, int dataSize, System.Array valArr, int count)
    {
      bool retStatus = false;
      // A negative count returns false without reading anything, which leaves the stream where it
      // was.
      if (count >= 0)
      {
        if (count > 1)
        {
          // It's an array
          paramType |= RpcDefs.PARAM_TYPE_ARRAY_BIT;
        }

        short[] paramHeader = new short[1];
        if (internalGet(paramHeader, 2))
        {
          // Verify that the parm type matches what we expect
          if (paramType == paramHeader[0])
          {
            // OK, read in the data
            int sizeExpected = count * dataSize;

            if ((paramType & RpcDefs.PARAM_TYPE_ARRAY_BIT) != 0)
            {
              // Read in the size of the Array and override sizeExpected with it
              int[] size = new int[1];
              if (internalGet(size, 4))
              {
                // A shorter sent length wins, so the tail of valArr keeps whatever it held before;
                // e.g. 10 ints requested with 16 bytes sent fills only 4 of them.
                if (size[0] < sizeExpected)
                {
                  // This will handle the case where the host sent us the requested array size when all
                  // of the data at the end of the array are zero's data (so as to save host CPU and
                  // device bandwidth)
                  sizeExpected = size[0];
                }
              }
            }

            // A count of 0 or a sent length of 0 counts as success with no data read.
            if (sizeExpected > 0)
            {
              retStatus = internalGet(valArr, sizeExpected);
            }
            else
            {
              retStatus = true;
            }
          }
        }
      }
      return retStatus;
    }

    /// <summary>
    /// Puts into buffer.  There is no striping going on here...simple enough.
    /// </summary>
    protected bool put(int[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_INT, 4, val, count);
    }
    protected bool put(bool[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_BOOL, 1, val, count);
    }
    protected bool put(byte[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_BYTE, 1, val, count);
    }
    protected bool put(float[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_FLOAT, 4, val, count);
    }
    protected bool put(double[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_DOUBLE, 8, val, count);
    }
    protected bool put(long[] val, int count)
    {
      return putParam(RpcDefs.PARAM_TYPE_INT64, 8, val, count);
    }

    /// <summary>
    /// Writes the same layout getParam expects. Example: 3 doubles give tag 0x1005|0x4000, a length
    /// of 24, then 24 data bytes.
    /// </summary>
    private bool putParam(short paramType, int dataSize, System.Array valArr, int count)
    {
      bool retStatus = false;
      if (count >= 0)
      {
        short[] paramHeader = new short[3];
        int paramHeaderBytes = 2;
        int sizeToWrite      = dataSize * count;
        if (count > 1)
        {
          // It's an array
          paramType |= RpcDefs.PARAM_TYPE_ARRAY_BIT;
          paramHeaderBytes += 4;

          // Write out the size of the data to be transferred
          byte[] sizeArr = System.BitConverter.GetBytes(sizeToWrite);
          // Byte offset 2 of the short array is paramHeader[1], so the length sits straight after
          // the tag and the header is 6 bytes long.
          Buffer.BlockCopy(sizeArr, 0, paramHeader, 2, 4);
        }

        paramHeader[0] = paramType;
        // The header result is ignored; only the data write decides retStatus.
        internalPut(paramHeader, paramHeaderBytes);

        if (count > 0)
        {
          retStatus = internalPut(valArr, sizeToWrite);
        }
        else
        {
          retStatus = true;
        }
      }
      return retStatus;
    }

    /// <summary>
    /// Appends to the output buffer and only touches the transport when the data does not fit;
    /// small puts are sent later by flushOutput.
    /// </summary>
    protected bool internalPut(System.Array buf, int bufCount)
    {
      bool retStatus = false;

      // Strict "<" means the buffer is never left exactly full; an exact fit takes the flush path.
      if ((bufCount + m_commBufferCount) < m_commBufferMax)
      {
        // This fits in what's left of the output buffer...so no flush
        Buffer.BlockCopy(buf, 0, m_commBuffer, m_commBufferCount, bufCount);
        m_commBufferCount += bufCount;
        retStatus = true;
      }
      else
      {
        // This data does not fit in what's left in the output buffer, so write out
        // what we have, the data we're given, and what's left in the output buffer
        // (in the end leaving as much data behind as the output buffer would allow
        //  [bufCount % m_commBufferMax]).
        int bufSizeAvail = m_commBufferMax - m_commBufferCount;
        int bufWritten;

        // Section 1...
        m_transport.Write(m_commBuffer, m_commBufferCount, out bufWritten);
        m_commBufferCount = 0;

        // Section 2...
        m_transport.Write(buf, 0, bufSizeAvail, out bufWritten);
        m_transport.Flush();

        int bufRemain = bufCount - bufSizeAvail;

        // Section 3...
        while (bufRemain > m_commBufferMax)
        {
          m_transport.Write(buf, bufCount - bufRemain, m_commBufferMax, out bufWritten);
          m_transport.Flush();
          bufRemain -= bufWritten;
        }

        // The leftover tail is kept for the next put or flushOutput. Example with max 32768, 100
        // pending, 70000 new: 32668 is sent, 32768 is sent, and 4564 is kept.
        if (bufRemain > 0)
        {
          Buffer.BlockCopy(buf, (bufCount - bufRemain), m_commBuffer, 0, bufRemain);
          m_commBufferCount = bufRemain;
        }
        retStatus = true;
      }

      return retStatus;
    }

    /// <summary>
    /// Fills buf with bufCount bytes: first from unread buffered input, then from whole transport
    /// reads, then from one read refilled into the buffer.
    /// </summary>
    protected bool internalGet(System.Array buf, int bufCount)
    {
      bool retStatus = false;

      // Calculate how much data is available in our input buffer
      if ((m_commBufferCount - m_commBufferIndex) >= bufCount)
      {
        // Ok, all of the data we need is available in our input buffer, so pull it out
        // and update the index so we know where we left off
        Buffer.BlockCopy(m_commBuffer, m_commBufferIndex, buf, 0, bufCount);
        m_commBufferIndex += bufCount;

        retStatus = true;
      }
      else
      {
        // All of the data we need is not available in our input buffer right now, so
        // grab all of the data we can from it.
        int bytesFromBuf = m_commBufferCount - m_commBufferIndex;
        Buffer.BlockCopy(m_commBuffer, m_commBufferIndex, buf, 0, bytesFromBuf);
        int bytesRead = bytesFromBuf;
        m_commBufferIndex += bytesFromBuf;

        // Now get the rest directly from the transport
        int bytesInTrans;

        // Large middle parts are read straight into buf, skipping m_commBuffer.
        while ((bufCount - bytesRead) > m_commBufferMax && m_transport.Read(buf, bytesRead, m_commBufferMax, out bytesInTrans))
        {
          bytesRead += bytesInTrans;
        }

        // Need to do less than what the input buffer requires, so fill it up until the rest has arrived
        retStatus = true;
        while (retStatus && bytesRead < bufCount)
        {
          retStatus = m_transport.Read(m_commBuffer, 0, m_commBufferMax, out m_commBufferCount);
          int readAmount = ((bufCount - bytesRead) > m_commBufferCount  ?  m_commBufferCount  :  (bufCount - bytesRead));
          Buffer.BlockCopy(m_commBuffer, 0, buf, bytesRead, readAmount);
          m_commBufferIndex = readAmount;
          bytesRead += readAmount;
        }
      }
      return retStatus;
    }

    /// <summary>
    /// Sends all buffered output as one transfer and signals the other side; with nothing buffered
    /// it signals nothing and returns true.
    /// </summary>
    protected bool flushOutput()
    {
      bool retStatus = false;

      if (m_transport != null)
      {
        if (m_commBufferCount > 0)
        {
          int outLen;
          retStatus = m_transport.Write(m_commBuffer, m_commBufferCount, out outLen);
          retStatus = retStatus && m_transport.Flush();
          m_commBufferCount = 0;
        }
        else
        {
          retStatus = true;
        }
      }

      return retStatus;
    }

    /// <summary>
    /// Drops any unread received bytes so the next get starts on a fresh transfer.
    /// </summary>
    protected bool clearInput()
    {
      bool retStatus = false;

      if (m_transport != null)
      {
        m_commBufferCount = 0;
        m_commBufferIndex = 0;
        retStatus = true;
      }

      return retStatus;
    }

    protected IRpcTransport getTransport()
    {
      return m_transport;
    }

    /// <summary>
    /// Abort only makes the transport's pending and future waits give up; it releases nothing.
    /// </summary>
    public virtual void stop(bool abort)
    {
      if (abort)
      {
        m_transport.Abort();
      }
    }
  }
}
