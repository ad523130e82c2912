namespace Agilent.SS.Host.Compact.Rpc
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// An implementation of the IRpcTransport interface that allows the Rpc system to operate using
    /// a TCP Socket connection via a specified network adapter IP address and port.
    /// 
    /// The constructors of this class will specify whether it will operate as a client, and require connection
    /// to a server at the identified network IP address / network adapter address, or a server that listens
    /// for incoming client connections.  The SocketRpcTransport specified as a server will listen on the first
    /// IPv4 address of the host, or on the loopback address if none is found.
    /// 
    /// Note that the Rpc system does not implement any form of authentication.
    /// SocketRpcTransport will not write or read from the socket stream until a client or
    /// server have connected.
    /// </summary>
    public class SocketRpcTransport : IRpcTransport, IDisposable
    {
        ///
        /// Private members:
        ///
        private const int IO_POLL_ABORT_WAIT_MS = 500;  // waits between connection attempts, poll rate for aborts
        private string m_ip;              // the previously specified IP address for the gateway
        private int m_port;               // the previously specified port for the gateway
        private TcpClient m_client = null;            // tcp client, valid while connected
        private NetworkStream m_clientStream = null;  // stream of the connected tcp client
        private TcpListener m_gateway = null;         // tcp listener, valid if this is the server
        private bool m_isDisposed = false;
        private bool m_abort = false;

        /// <summary>
        /// Server side: starts listening at once, so a port already in use makes this constructor
        /// throw rather than ServerAccept.
        /// </summary>
        public SocketRpcTransport(int port)
        {
            m_ip = null;
            // The listener binds only to this one address, so a client must connect to it and not
            // to loopback, unless no IPv4 address was found.
            IPAddress localEp = GetIPAddress();
            m_gateway = new TcpListener(localEp, port);
            m_gateway.Start();
            // Port 0 lets the OS pick a free port, so the real port is read back only after
            // Start(). GetConnectionId returns this value.
            m_port = ((IPEndPoint)m_gateway.LocalEndpoint).Port;
        }

        /// <summary>
        /// Client side: nothing connects until ClientOpen. m_gateway stays null, so ServerAccept
        /// returns false and GetClientIPAddress returns "".
        /// </summary>
        public SocketRpcTransport(string ip, int port)
        {
            m_ip = ip;
            m_port = port;
        }

        ~SocketRpcTransport()
        {
            Dispose(false);
        }

        /// <summary>
        /// Cleanup method.  Close the open client connection and, if this is a server, close the gateway.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool fromDisposeFunc)
        {
            if (m_isDisposed == false)
            {
                // The finalizer path closes nothing, because the socket objects may already have
                // been finalized.
                if (fromDisposeFunc == true)
                {
                    ClientClose();
                    ServerClose();
                }
                m_isDisposed = true;
            }
        }

        ///
        /// Client-related methods of the interface
        ///

        /// <summary>
        /// Implement the client side of the transport.  Connect to the IP of the server
        /// and the identified port, specified at construction time.  Return false to
        /// identify bad operation.
        /// </summary>
        /// <returns></returns>
        public bool ClientOpen()
        {
            bool ret = false;
            // Returns false while already connected. Call ClientClose first to reconnect.
            if (m_ip != null && m_client == null)
            {
                try
                {
                    m_client = new TcpClient();
                    m_client.Connect(m_ip, m_port);
                    m_clientStream = m_client.GetStream();
                    ret = true;
                }
                catch (SocketException)
                {
                    // exception thrown when connection could not be made
                    // try again soon
                    m_client.Close();
                    // Resetting both fields lets the next ClientOpen retry from scratch. Only
                    // SocketException is handled here; other exceptions reach the caller.
                    m_client = null;
                    m_clientStream = null;
                }
            }

            return ret;
        }

        /// <summary>
        /// Close the client-side of the connection.
        /// </summary>
        /// <returns></returns>
        public bool ClientClose()
        {
            bool ret = false;

            if (m_client != null)
            {
                m_client.Close();
                m_client = null;
                m_clientStream = null;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Should block until a client attempts to connect to the port.  This 
        /// situation is likely dependent upon who has called the constructor
        /// of the transport.
        /// </summary>
        /// <returns></returns>
        public bool ServerAccept()
        {
            bool ret = false;
            // m_abort is never cleared, so after Abort() every later call returns false for the
            // life of this object.
            if (m_gateway != null && m_client == null && m_abort == false)
            {
                bool newConnectionEstablished = false;
                while (!newConnectionEstablished)       // poll this loop awaiting connection
                {
                    // Pending() is polled instead of blocking in AcceptTcpClient so the abort flag
                    // is checked, at worst every 500 ms.
                    if (m_gateway.Pending())
                    {
                        m_client = m_gateway.AcceptTcpClient();
                        m_clientStream = m_client.GetStream();
                        newConnectionEstablished = true;
                    }
                    else if (m_abort)
                    {
                        newConnectionEstablished = true;    // abort this operation
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(IO_POLL_ABORT_WAIT_MS);
                    }
                }
                // After an abort m_client is still null, so the caller gets false.
                ret = (m_client != null) ? true : false;
            }
            return ret;
        }

        /// <summary>
        /// Identifies a local address that can be listened for on on the local machine.
        /// </summary>
        /// <returns></returns>
        private IPAddress GetIPAddress()
        {
            IPAddress localEp = IPAddress.Parse("127.0.0.1");

            IPHostEntry entry = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in entry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localEp = ip;		// best address to use for local IP connection
                    break;
                }
            }
            return localEp;
        }

        /// <summary>
        /// Close the gateway for connections at the port that was identified at construction time.
        /// </summary>
        /// <returns></returns>
        public bool ServerClose()
        {
            bool ret = false;
            if (m_gateway != null)
            {
                m_gateway.Stop();
                m_gateway = null;
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Get the size, in bytes, of the optimal buffer for writing and reading,
        /// a conservative value below the Ethernet MTU.
        /// </summary>
        public int GetOptimalBufferSize()
        {
            // 1450 leaves room for IP and TCP headers under a 1500-byte Ethernet MTU.
            return 1450;
        }

        /// <summary>
        /// Returns an ID which can be used by the client on side-channel UDP transport.
        /// </summary>
        /// <returns></returns>
        public int GetConnectionId()
        {
            // just return the listener port
            return m_port;
        }

        /// <summary>
        /// Get a connection IP to identify this connection.  Useful to print and identify endpoints in 
        /// high-level scenarios.
        /// </summary>
        /// <returns></returns>
        public string GetClientIPAddress()
        {
            string ret = "";
            // Only the listening side reports a remote address. On the client side this stays "".
            if (m_client != null && m_gateway != null)
            {
                // valid if the client is non-null on the listener end
                ret = ((IPEndPoint)m_client.Client.RemoteEndPoint).Address.ToString();
            }
            return ret;
        }

        ///
        /// Read-write methods of the IRpcTransport interface
        /// 

        /// <summary>
        /// Send count bytes from buf out the connection stream.
        /// netcode will guarantee bufSize <= GetOptimalBufferSize()
        /// </summary>
        public bool Write(byte[] buf, int bufCount, out int bytesWritten)
        {
            bool ret = false;
            if (m_clientStream != null)
            {
                try
                {
                    // NetworkStream.Write returns only once all bytes are written, so a success
                    // reports the full count.
                    m_clientStream.Write(buf, 0, bufCount);
                    bytesWritten = bufCount;
                    ret = true;
                }
                catch (Exception)
                {
                    bytesWritten = 0;
                    ret = false;
                }
            }
            else
            {
                bytesWritten = 0;
            }
            return ret;
        }

        /// <summary>
        /// This method is used for writing to unmanaged code across the network, namely System.IntPtrs.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="bufOffset"></param>
        /// <param name="bufCount"></param>
        /// <param name="bytesWritten"></param>
        /// <returns></returns>
        public bool Write(Array buf, int bufOffset, int bufCount, out int bytesWritten)
        {
            bool ret = false;
            if (m_clientStream != null)
            {
                try
                {
                    // NetworkStream needs a byte[], so the Array is copied first. BlockCopy counts
                    // offset and length in bytes and fails on arrays of non-primitive elements.
                    // That failure is caught and reported as false.
                    byte[] buf2 = new byte[bufCount];
                    Buffer.BlockCopy(buf, bufOffset, buf2, 0, bufCount);
                    m_clientStream.Write(buf2, 0, bufCount);
                    bytesWritten = bufCount;
                    ret = true;
                }
                catch (Exception)
                {
                    bytesWritten = 0;
                    ret = false;
                }
            }
            else
            {
                bytesWritten = 0;
            }
            return ret;
        }

        /// <summary>
        /// Read upto bufSize bytes into buf from a connection stream.
        /// Netcode will guarantee to never call the Read method if the 
        /// IsAvailable() method is false.  
        /// </summary>
        public bool Read(byte[] buf, int bufOffset, int numToRead, out int bytesRead)
        {
            bool ret = false;
            if (m_clientStream != null)
            {
                try
                {
                    bytesRead = m_clientStream.Read(buf, bufOffset, numToRead);
                    // A zero-byte read means the remote side closed the connection, so it is
                    // reported as failure.
                    ret = bytesRead > 0;
                }
                catch (Exception)
                {
                    bytesRead = 0;
                    ret = false;
                }
            }
            else
            {
                bytesRead = 0;
            }
            return ret;
        }

        /// <summary>
        /// This method is used for reading into unmanaged code across the network, namely System.IntPtrs.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="bufOffset"></param>
        /// <param name="numToRead"></param>
        /// <param name="bytesRead"></param>
        /// <returns></returns>
        public bool Read(Array buf, int bufOffset, int numToRead, out int bytesRead)
        {
            bool ret = false;
            if (m_clientStream != null)
            {
                try
                {
                    byte[] readBuf = new byte[numToRead];
                    bytesRead = m_clientStream.Read(readBuf, 0, numToRead);
                    // Only the bytes actually received are copied, at a byte offset into buf.
                    Buffer.BlockCopy(readBuf, 0, buf, bufOffset, bytesRead);
                    ret = bytesRead > 0;
                }
                catch (Exception)
                {
                    bytesRead = 0;
                    ret = false;
                }
            }
            else
            {
                bytesRead = 0;
            }
            return ret;
        }

        /// <summary>
        /// Used to flush the stream.  May be used for communication over a UDP socket.  For other 
        /// streams used for RPC, results will be undefined.  Returns true if the operation was successful.
        /// </summary>
        public bool Flush()
        {
            bool ret = false;
            if (m_clientStream != null)
            {
                try
                {
                    m_clientStream.Flush();
                    ret = true;
                }
                catch (Exception)
                {
                    ret = false;
                }
            }
            return ret;
        }

        public bool Abort()
        {
            // ServerAccept sees this flag at its next poll. It does not end a connection that is
            // already open.
            m_abort = true;
            return true;
        }
    }
}
