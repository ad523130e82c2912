using System;
using System.Runtime.InteropServices;

namespace Agilent.SS.Host.Compact.Rpc
{
  /// <summary>
  /// One connection between two processes, kept by named kernel objects that share a numeric id.
  /// One shared page holds a 64-byte header, whose first int is the byte count, then up to 32768
  /// data bytes.
  /// </summary>
  public class SharedMemoryRpcTransport : IRpcTransport, IDisposable
  {
    #region Defines
    private const string FREE_EVENT_NAME        = "RPCTRANSPORT_FREE_";        /*!< Freeing event base name for specific connection pair*/
    private const string SERVER_DATA_EVENT_NAME = "RPCTRANSPORT_SERVER_";      /*!< Server data event base name for specific connection pair*/
    private const string CLIENT_DATA_EVENT_NAME = "RPCTRANSPORT_CLIENT_";      /*!< Client data event base name for specific connection pair*/
    private const string KEEPALIVE_EVENT_NAME   = "RPCTRANSPORT_KEEPALIVE_";   /*!< Keep-alive event base name for specific connection pair*/
    private const string FILE_MAP_NAME          = "RPCTRANSPORT_FILE_";        /*!< File map base name for specific connection pair*/

    private const int IO_POLL_ABORT_WAIT_MS = 500;                             /*!< Polling interval for transmit/receive in ms*/
    private const int TRANSMIT_HEADER_BYTES = 64;                              /*!< Space in file map reserved for header*/

    private const int MAX_BYTES_TRANSMIT    = 32768;                           /*!< Number of data bytes in a single transfer*/
    private const int SHARED_MEM_SIZE       = MAX_BYTES_TRANSMIT + TRANSMIT_HEADER_BYTES; /*!< Complete file map size*/
    #endregion

    #region File scope static variables
    /// <summary>
    /// Automatic ids start here and are counted only inside this process, so they are not unique
    /// across processes.
    /// </summary>
    static private int s_NextUnusedId = 49152;

    #endregion

    #region Member variables
    //Events and memory map objects
    private WinCeEventHandle m_freeEvent       = null;
    private WinCeEventHandle m_serverDataAvailEvent = null;
    private WinCeEventHandle m_clientDataAvailEvent = null;
    private WinCeEventHandle m_keepAliveEvent  = null;
    private WinCeSharedMemory m_sharedMemory  = null;

    private int  m_id            = 0; //Belongs to specific connection id/object
    private bool m_isServer      = false;
    private bool m_isValid       = false;
    private bool m_isDisposed    = false;
    private bool m_abort         = false;
    private bool m_controlBuffer = false;

    #endregion

    #region Public methods
    /// <summary>
    /// Passing 0 picks the next automatic id. Creating the named objects is left to ServerAccept
    /// and ClientOpen.
    /// </summary>
    public SharedMemoryRpcTransport(int id)
    {
      if (id == 0)
      {
        // Find an unused id
        id = s_NextUnusedId;
        ++s_NextUnusedId;
      }

      m_id = id;

      //Construct the new event objects
      m_freeEvent       = new WinCeEventHandle(FREE_EVENT_NAME        + m_id);
      m_serverDataAvailEvent = new WinCeEventHandle(SERVER_DATA_EVENT_NAME  + m_id);
      m_clientDataAvailEvent = new WinCeEventHandle(CLIENT_DATA_EVENT_NAME  + m_id);
      m_keepAliveEvent  = new WinCeEventHandle(KEEPALIVE_EVENT_NAME   + m_id);

      m_sharedMemory    = new WinCeSharedMemory(FILE_MAP_NAME + m_id, SHARED_MEM_SIZE);
    }

    ~SharedMemoryRpcTransport()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Both close methods run, and only the one matching the current role frees anything.
    /// </summary>
    protected void Dispose(bool disposeManaged)
    {
      if (!m_isDisposed)
      {
        if (disposeManaged)
        {
          ClientClose();
          ServerClose();
          m_abort = true; // No longer connected
        }

        m_isDisposed = true;
      }
    }

    /// <summary>
    /// The client opens the objects the server created, so it fails until ServerAccept has made
    /// them. It does not open the keep-alive event.
    /// </summary>
    public bool ClientOpen()
    {
      bool success = false;

      if (!m_isValid && m_sharedMemory != null)
      {
        m_isValid  = m_freeEvent.Open();
        m_isValid  = m_isValid && m_serverDataAvailEvent.Open();
        m_isValid  = m_isValid && m_clientDataAvailEvent.Open();
        m_isValid  = m_isValid && m_sharedMemory.Attach();
      }

      if (m_isValid)
      {
        m_isServer = false;
        
        // Client signals to server that it has attached
        m_serverDataAvailEvent.Set();
        
        success = true;
      }

      return success;
    }

    public bool ClientClose()
    {
      bool success = false;

      if (!m_isServer)
      {
        DeallocateConnectionObjects();
        success = true;
      }

      return success;
    }

    /// <summary>
    /// Creates the named objects once, then waits in 500 ms polls until a client attaches or Abort
    /// is called.
    /// </summary>
    public bool ServerAccept()
    {
      bool success = false;

      if (!m_isValid && m_sharedMemory != null)
      {
        // Server creates all of the events and sets up the file map
        m_isValid = m_sharedMemory.Create();	
        m_isValid = m_isValid && m_keepAliveEvent.Create(false, false);
        m_isValid = m_isValid && m_serverDataAvailEvent.Create(false, false);
        m_isValid = m_isValid && m_clientDataAvailEvent.Create(false, false);
        m_isValid = m_isValid && m_freeEvent.Create(false, false);
      }

      if (m_isValid)
      {
        m_isServer = true;

        // Wait for the client to be ready for communication
        bool connected = false;
        while (!connected)
        {
          if (m_serverDataAvailEvent.WaitTimeout(IO_POLL_ABORT_WAIT_MS))
          {
            // Let the client send us data if it wants to
            m_freeEvent.Set();
            
            connected = true;
            success = true;
          }
          else
          {
            if (m_abort)
            {
              connected = true;
              success   = false;
            }
          }
        }
      }

      return success;
    }

    public bool ServerClose()
    {
      bool success = false;

      if (m_isServer)
      {
        DeallocateConnectionObjects();

        success = true;
      }

      return success;
    }

    public int GetOptimalBufferSize()
    {
      return MAX_BYTES_TRANSMIT;
    }

    public int GetConnectionId()
    {
      return m_id;
    }

    /// <summary>
    /// Appends to any bytes already in shared memory until the 32768-byte limit; the caller must
    /// loop on bytesWritten. Flush hands the data over.
    /// </summary>
    public bool Write(byte[] buf, int bufCount, out int bytesWritten)
    {
      bool success = false;
      bytesWritten = 0;

      if (m_isValid)
      {
        bool loop = false;
        while (!loop)
        {
          // Wait for the other side to empty the contents of the memory map
          if (m_controlBuffer || m_freeEvent.WaitTimeout(IO_POLL_ABORT_WAIT_MS))
          {
            // We are in control of the communication buffer now
            m_controlBuffer = true;

            // Write to the shared memory
            IntPtr ptr = m_sharedMemory.BaseAddress;

            // The first bytes of the shared memory is reserved for header info (bytes in transfer)
            int bytesStored = Marshal.ReadInt32(ptr);
            // An out-of-range count in the header is treated as an empty buffer.
            if (bytesStored < 0 || bytesStored > MAX_BYTES_TRANSMIT)
            {
              bytesStored = 0;
            }

            // Check to see if we are sending too much...
            int bytesToStore = (bufCount > MAX_BYTES_TRANSMIT - bytesStored)  ?  (MAX_BYTES_TRANSMIT - bytesStored)  :  bufCount;
            if (bytesToStore < 0)
            {
              bytesToStore = 0;
            }

            // Move the shared memory pointer past the first 64 bytes to write the data to the proper location
            IntPtr ptrData = new IntPtr(ptr.ToInt64() + TRANSMIT_HEADER_BYTES + bytesStored);

            // Transfer the data into the shared memory
            Marshal.Copy(buf, 0, ptrData, bytesToStore);

            // Notify the shared memory
            Marshal.WriteInt32(ptr, bytesStored + bytesToStore);
            bytesWritten = bytesToStore;

            success = true;
            loop    = true;
          }
          else
          {
            if (m_abort)
            {
              loop    = true;
              success = false;
            }
          }
        }
      }

      return success;
    }

    public bool Write(System.Array buf, int bufOffset, int bufCount, out int bytesWritten)
    {
      // Convert the source to a byte array for the byte[] overload.
      byte[] newBuf = new byte[bufCount];
      Buffer.BlockCopy(buf, bufOffset, newBuf, 0, bufCount);

      return Write(newBuf, bufCount, out bytesWritten);
    }

    /// <summary>
    /// Takes the whole transfer: any bytes beyond numToRead are discarded when the count is reset
    /// to 0 and the buffer is released.
    /// </summary>
    public bool Read(byte[] buf, int bufOffset, int numToRead, out int bytesRead)
    {
      bool success = false;
      bytesRead = 0;

      if (m_isValid)
      {
        WinCeEventHandle eventWait = m_isServer ? m_serverDataAvailEvent : m_clientDataAvailEvent;

        // Check up on the signal event (sender says data is available)
        bool loop = false;
        while (!loop)
        {
          if (eventWait.WaitTimeout(IO_POLL_ABORT_WAIT_MS))
          {
            // Read the signaled data 
            IntPtr ptr = m_sharedMemory.BaseAddress;

            int bytesToProcess = Marshal.ReadInt32(ptr);
            if (bytesToProcess < 0)
            {
              bytesToProcess = 0;
            }
            else if (bytesToProcess > MAX_BYTES_TRANSMIT)
            {
              bytesToProcess = MAX_BYTES_TRANSMIT;
            }
            int transferAmount = bytesToProcess > numToRead  ?  numToRead  :  bytesToProcess;
            // The copy goes to bufOffset of buf and is limited to the room left there.
            if (transferAmount > buf.Length - bufOffset)
            {
              transferAmount = buf.Length - bufOffset;
            }
            if (transferAmount < 0)
            {
              transferAmount = 0;
            }

            // Move the shared memory pointer past the first 64 bytes to read the data
            IntPtr ptrData = new IntPtr(ptr.ToInt64() + TRANSMIT_HEADER_BYTES);

            Marshal.Copy(ptrData, buf, bufOffset, transferAmount);
            bytesRead = transferAmount;

            // Notify that this side has completed reading
            Marshal.WriteInt32(ptr, 0);
            m_freeEvent.Set();

            success = true;
            loop    = true;
          }
          else
          {
            if (m_abort)
            {
              loop    = true;
              success = false;
            }
          }
        }
      }

      return success;
    }

    /// <summary>
    /// Reads into a temporary array and copies it to bufOffset; a read of zero bytes returns false.
    /// </summary>
    public bool Read(System.Array buf, int bufOffset, int numToRead, out int bytesRead)
    {
      bool success = false;

      byte[] newBuf = new byte[numToRead];
      if (Read(newBuf, 0, numToRead, out bytesRead))
      {
        Buffer.BlockCopy(newBuf, 0, buf, bufOffset, bytesRead);
        success = bytesRead > 0;
      }

      return success;
    }

    /// <summary>
    /// Gives up control of the buffer and wakes the reader on the other side.
    /// </summary>
    public bool Flush()
    {
      bool success = false;

      if (m_isValid)
      {
        // Let the other side take control of the shared buffer
        m_controlBuffer = false;

        WinCeEventHandle eventWait = m_isServer ? m_clientDataAvailEvent : m_serverDataAvailEvent;
        eventWait.Set();

        success = true;
      }

      return success;
    }

    /// <summary>
    /// Seen only after the current 500 ms wait ends, so the stop can take up to that long.
    /// </summary>
    public bool Abort()
    {
      // Aborts a ServerAccept, Read or Write that is waiting
      m_abort = true;
      return true;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Leaves every handle null; later calls then fail, since m_isValid is false.
    /// </summary>
    private void DeallocateConnectionObjects()
    {
      if (m_freeEvent != null)
      {
        m_freeEvent.Dispose();
        m_freeEvent = null;
      }

      if (m_serverDataAvailEvent != null)
      {
        m_serverDataAvailEvent.Dispose();
        m_serverDataAvailEvent = null;
      }

      if (m_clientDataAvailEvent != null)
      {
        m_clientDataAvailEvent.Dispose();
        m_clientDataAvailEvent = null;
      }

      if (m_keepAliveEvent != null)
      {
        m_keepAliveEvent.Dispose();
        m_keepAliveEvent = null;
      }

      if (m_sharedMemory != null)
      {
        m_sharedMemory.Dispose();
        m_sharedMemory = null;
      }

      m_isValid = false;
    }

    #endregion

  }
}
