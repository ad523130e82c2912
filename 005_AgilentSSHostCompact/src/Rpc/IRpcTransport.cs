/*
 * Lists the operations a connection object exposes: opening and closing from the client side,
 * accepting and closing from the server side, reads, writes, flush and abort, each returning a
 * bool, with reads and writes reporting their counts through out parameters.
 */
using System;

namespace Agilent.SS.Host.Compact.Rpc
{
//Interface that an object which represents a connection must support.
    public interface IRpcTransport : IDisposable
    {
        bool ClientOpen();

        bool ClientClose();

        bool ServerAccept();

        bool ServerClose();

        System.Int32 GetOptimalBufferSize();

        System.Int32 GetConnectionId();

        bool Write(byte[] buf, int bufCount, out int bytesWritten);

        /// <summary>
        /// Unlike the byte array Write above, this overload takes a starting offset into the
        /// buffer.
        /// </summary>
        bool Write(System.Array buf, int bufOffset, int bufCount, out int bytesWritten);

        bool Read(System.Byte[] buf, int bufOffset, int numToRead, out int bytesRead);

        bool Read(System.Array buf, int bufOffset, int numToRead, out int bytesRead);

        bool Flush();

        bool Abort();
    }
}
