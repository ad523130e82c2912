/*
 * Wraps a named Windows CE event through coredll.dll calls. One side makes the event with Create,
 * and the other reaches it by name with Open. Either call acts only while no handle is held. Set
 * signals the event, and WaitTimeout and WaitForever report whether the wait ended with the event
 * signalled. Dispose or the finalizer closes the handle at most once.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;

namespace Agilent.SS.Host.Compact.Rpc
{
  class WinCeEventHandle : IDisposable
  {
    private const int EVENT_ALL_ACCESS = 0x1F0003;
    private const int INFINITE         = -1;
    private const int WAIT_OBJECT_0    = 0;
    private const int EVENT_RESET      = 2;
    private const int EVENT_SET        = 3;

    /// Return Type: HANDLE->void*
    ///lpEventAttributes: LPSECURITY_ATTRIBUTES->_SECURITY_ATTRIBUTES*
    ///bManualReset: BOOL->int
    ///bInitialState: BOOL->int
    ///lpName: LPCWSTR->WCHAR*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "CreateEvent", SetLastError=true)]
    static extern IntPtr CreateEvent(IntPtr attribs, bool manualReset, bool initialState, string name);

    /// Return Type: HANDLE->void*
    ///dwDesiredAccess: DWORD->unsigned int
    ///bInheritHandle: BOOL->int
    ///lpName: LPCWSTR->WCHAR*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "OpenEvent")]
    static extern IntPtr OpenEvent(int access, bool inherit, string name);

    /// Return Type: BOOL->int
    ///hObject: HANDLE->void*
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "CloseHandle", SetLastError=true)]
    static extern bool CloseHandle(IntPtr handle);

    /// Return Type: BOOL->int
    ///hEvent: HANDLE->void*
    ///dwFlag: DWORD->unsigned int
    [System.Runtime.InteropServices.DllImport("coredll.dll", EntryPoint = "EventModify")]
    static extern bool EventModify(IntPtr handle, int operation);

    /// Return Type: DWORD->unsigned int
    ///hHandle: HANDLE->void*
    ///dwMilliseconds: DWORD->unsigned int
    [System.Runtime.InteropServices.DllImportAttribute("coredll.dll", EntryPoint = "WaitForSingleObject", SetLastError=true)]
    static extern int WaitForSingleObject(IntPtr handle, int msecs);

    #region Member variables

    /// <summary>
    /// Zero means no handle is held. Create and Open act only while it is zero, and Dispose returns
    /// it to zero.
    /// </summary>
    IntPtr m_event = IntPtr.Zero;
    string m_name;
    bool m_disposed = false;

    #endregion


    #region Public methods

    public WinCeEventHandle(string name)
    {
      m_name = name;
    }

    ~WinCeEventHandle()
    {
      Dispose(false);
    }

    public bool Create(bool manualReset, bool initialState)
    {
      bool success = false;

      if (m_event == IntPtr.Zero)
      {
        // Null attributes; the name is what lets a separate Open reach this same event.
        m_event = CreateEvent(IntPtr.Zero, manualReset, initialState, m_name);
        if (m_event.ToInt64() != 0)
        {
          // if event already exists, creation has failed
          if (Marshal.GetLastWin32Error() != 183)
          {
            success = true;
          }
          else
          {
            // The handle to the existing event is released and zeroed, so this object can still
            // try Create or Open again.
            CloseHandle(m_event);
            m_event = IntPtr.Zero;
          }
        }
      }

      return success;
    }

    public bool Open()
    {
      bool success = false;

      if (m_event == IntPtr.Zero)
      {
        m_event = OpenEvent(EVENT_ALL_ACCESS, false, m_name);
        if (m_event.ToInt64() != 0)
        {
          success = true;
        }
      }

      return success;
    }

    public void Set()
    {
      // Without a handle Set does nothing, so a signal sent before Create or Open is dropped with
      // no error.
      if(m_event != IntPtr.Zero)
      {
        SetEvent(m_event);
      }
    }

    public bool WaitTimeout(int msecs)
    {
      // For example, -1, the INFINITE value, becomes 0, so the wait checks once and returns at
      // once.
      msecs = msecs < 0  ?  0  :  msecs;  // ensure not to wait forever
      return WaitForSingle(msecs);
    }

    public bool WaitForever()
    {
      return WaitForSingle(INFINITE);
    }

    #endregion

    #region Private methods

    private bool WaitForSingle(int msecs)
    {
      bool retStatus = false;

      // With no handle it does not wait at all and reports false.
      if (m_event != IntPtr.Zero)
      {
        int result   = WaitForSingleObject(m_event, msecs);
        // Only WAIT_OBJECT_0 counts as signalled; a timeout or failure code gives false.
        retStatus = (result == WAIT_OBJECT_0);
      }

      return retStatus;
    }

    private bool SetEvent(IntPtr handle)
    {
      // The set operation goes through EventModify with the EVENT_SET code.
      return EventModify(handle, EVENT_SET);
    }

    private bool ResetEvent(IntPtr handle)
    {
      return EventModify(handle, EVENT_RESET);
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
        // The flag is ignored here because the handle is the only resource held, so Dispose and
        // the finalizer close it the same way.
        if (m_event != IntPtr.Zero)   //dispose unmanaged resources
        {
          CloseHandle(m_event);
          m_event = IntPtr.Zero;
        }
      }
      m_disposed = true;
    }

    #endregion

  }
}
