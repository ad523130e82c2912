using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Agilent.SS.Host.Compact.Rpc
{
	/// <summary>
	/// Wraps a named mapping backed by the page file and one writable view of it.
	/// </summary>
	class WinCeSharedMemory : IDisposable
	{
    private const int PAGE_READWRITE = 0x04;
    private const int FILE_MAP_WRITE = 0x0002;

    /// Return Type: HANDLE->void*
    ///hFile: HANDLE->void*
    ///lpFileMappingAttributes: LPSECURITY_ATTRIBUTES->_SECURITY_ATTRIBUTES*
    ///flProtect: DWORD->unsigned int
    ///dwMaximumSizeHigh: DWORD->unsigned int
    ///dwMaximumSizeLow: DWORD->unsigned int
    ///dwName: LPCWSTR->WCHAR*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "CreateFileMapping", SetLastError=true)]
    static extern IntPtr CreateFileMapping(IntPtr fileHandle, IntPtr attribs, int protection, int sizeHigh, int sizeLow, string name);

    /// Return Type: LPVOID->void*
    ///hFileMappingObject: HANDLE->void*
    ///dwDesiredAccess: DWORD->unsigned int
    ///dwOffsetHigh: DWORD->unsigned int
    ///dwOffsetLow: DWORD->unsigned int
    ///dwNumberOfBytesToMap: DWORD->unsigned int
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "MapViewOfFile")]
    static extern IntPtr MapViewOfFile(IntPtr mapObjHandle, int access, int offsetHigh, int offsetLow, int numBytesToMap);

    /// Return Type: BOOL->int
    ///lpBaseAddress: LPCVOID->void*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "UnmapViewOfFile")]
    static extern bool UnmapViewOfFile(IntPtr baseAddress);

    /// Return Type: BOOL->int
    ///hObject: HANDLE->void*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "CloseHandle", SetLastError=true)]
    static extern bool CloseHandle(IntPtr handle);

    #region Member variables

    IntPtr m_sharedMemHandle = IntPtr.Zero;
    IntPtr m_sharedMemPtr = IntPtr.Zero;

    string m_name;
    int m_memSize;

    bool m_disposed = false;

    #endregion

		#region Public methods

    public WinCeSharedMemory(string name, int memSize)
		{
      m_name    = name;
      m_memSize = memSize;
		}

    ~WinCeSharedMemory()
    {
      Dispose(false);
    }

    /// <summary>
    /// Zero until Create or Attach succeeds, and again after Dispose.
    /// </summary>
    public IntPtr BaseAddress
    {
      get
      {
        return m_sharedMemPtr;
      }
    }


    public bool Create()
    {
      return SetupSharedMemory(true);
    }

    public bool Attach()
    {
      return SetupSharedMemory(false);
    }
    #endregion

    #region Private methods

    /// <summary>
    /// Uses one CreateFileMapping call for both roles. Create needs the name to be new; Attach
    /// needs it to already exist, and error 183 tells which case it is.
    /// </summary>
    private bool SetupSharedMemory(bool create)
    {
      bool success = false;

      if (m_sharedMemHandle == IntPtr.Zero)
      {
        // No previously created memory for that specific ptr object...
        IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // A size of m_memSize with a high part of 0; the file handle of -1 asks for memory backed
        // by the page file rather than a file.
        m_sharedMemHandle = CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, 0, m_memSize, m_name);
        if (m_sharedMemHandle != IntPtr.Zero)
        {
          // If the memobj already exists, a create has failed, while an attach
          // expects it to exist
          bool exists = Marshal.GetLastWin32Error() == 183;
          if (exists != create)
          {
            // Since we were able to get the file map, we can now map it
            m_sharedMemPtr = MapViewOfFile(m_sharedMemHandle,
                                                  FILE_MAP_WRITE,
                                                  0, 0,
                                                  0);
            // If mapping fails the handle stays open, so later calls skip setup and return false.
            if (m_sharedMemPtr != IntPtr.Zero)
            {
              success = true;
            }
          }
          else
          {
            CloseHandle(m_sharedMemHandle);
            m_sharedMemHandle = IntPtr.Zero;
          }
        }
      }

      return success;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposeManaged)
    {      
      if (!m_disposed)
      {
        // The view is unmapped before its handle is closed.
        if (m_sharedMemHandle != IntPtr.Zero)   //dispose unmanaged resources
        {
          UnmapViewOfFile(m_sharedMemPtr);
          m_sharedMemPtr = IntPtr.Zero;
          
          CloseHandle(m_sharedMemHandle);
          m_sharedMemHandle = IntPtr.Zero;
        }
      }
      m_disposed = true;
    }


    #endregion
	}
}
