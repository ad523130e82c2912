/*
 * Turns CalTest RPC calls into calls on the loaded TmrCalTestModule and copies the module's
 * strings into the caller's byte buffers, cut to the sizes given, with the counts passed back as
 * out parameters. Module calls go through call(), which turns any exception into a logged false,
 * so a bad id gives a failed reply instead of escaping the dispatch. Only the id listings use
 * opType; name, group, recover type and Perform ignore it. Perform also wraps the module run in
 * OpenRecord and CloseRecord on the support client. The module's condition writes go through
 * HostServices to WriteRecordWithLimits, so they arrive while that record is open.
 */
using System;
using System.Text;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.SS.Host.Compact.RpcServices
{
  /// <summary>
  /// The host's CalTest service over the loaded module. opType selects the operations of one
  /// OperationTypeEnum kind; 0 (None) selects them all.
  /// </summary>
  public class CalTestRpcDispatch : ICalTestRpcDispatch
  {
    private TmrCalTestModule m_module;
    private CalTestSupportRpcClient m_support;

    public CalTestRpcDispatch(TmrCalTestModule module, CalTestSupportRpcClient support)
    {
      m_module = module;
      m_support = support;
    }

    public bool GetNumOperationIds(int opType, out int count)
    {
      int[] ids = null;
      // The ids are fetched again by GetOperationIds, so the count and the list agree only if the
      // module answers the same both times.
      bool ret = call(() => ids = m_module.GetOperationIds((OperationTypeEnum)opType));
      // On failure ids stays null, so the count is set to 0 instead of being read from it.
      count = ret ? ids.Length : 0;
      return ret;
    }

    public bool GetOperationIds(int opType, int maxNumIdsToReturn, int[] idArray, out int numIdsReturned)
    {
      int[] ids = null;
      bool ret = call(() => ids = m_module.GetOperationIds((OperationTypeEnum)opType));
      // For example, 7 ids and a maximum of 5 return the first 5 and numIdsReturned 5. idArray
      // must hold that many, or Array.Copy throws outside call().
      numIdsReturned = ret ? Math.Min(ids.Length, maxNumIdsToReturn) : 0;
      if (ret)
      {
        Array.Copy(ids, idArray, numIdsReturned);
      }
      return ret;
    }

    public bool GetOperationName(int opType, int operationId, int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
    {
      string name = null;
      bool ret = call(() => name = m_module.GetOperationName(operationId));
      // On an exception name stays null, so the reply carries 0 bytes along with false.
      nameBufNumReturned = toBytes(name, nameBufSize, nameBuf);
      return ret;
    }

    public bool GetOperationGroupName(int opType, int operationId, int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
    {
      string name = null;
      bool ret = call(() => name = m_module.GetOperationGroupName(operationId));
      nameBufNumReturned = toBytes(name, nameBufSize, nameBuf);
      return ret;
    }

    public bool GetOperationRecoverType(int opType, int operationId, out int recoverType)
    {
      int recover = 0;
      // The recover type stays 0 when the module throws.
      bool ret = call(() => recover = (int)m_module.GetOperationRecoverType(operationId));
      recoverType = recover;
      return ret;
    }

    /// <summary>
    /// Runs the operation inside a record of the instrument's, closed with the CalTestStatusEnum
    /// value of the outcome (Error when the module does not have the operation).
    /// </summary>
    public bool Perform(int opType, int operationId)
    {
      bool success;
      // Starting at Error means an exception in the module closes the record with Error.
      // OpenRecord's success is not checked, so CloseRecord runs in every case.
      CalTestStatusEnum status = CalTestStatusEnum.Error;
      m_support.OpenRecord(operationId, out success);
      bool ret = call(() => status = m_module.Perform(operationId));
      // Goes through HostLog, so the outcome also reaches the instrument's log.
      Console.WriteLine("Operation {0}: {1}", operationId, status);
      m_support.CloseRecord(operationId, (int)status, out success);
      return ret;
    }

    public bool GetModuleVersion(int versionBufSize, byte[] versionBuf, out int versionBufNumReturned)
    {
      // Not wrapped in call(), so an exception here reaches the RPC server.
      versionBufNumReturned = toBytes(m_module.GetType().Assembly.GetName().Version.ToString(), versionBufSize, versionBuf);
      return true;
    }

    public bool GetModuleName(int nameBufSize, byte[] nameBuf, out int nameBufNumReturned)
    {
      nameBufNumReturned = toBytes(m_module.GetType().Assembly.GetName().Name, nameBufSize, nameBuf);
      return true;
    }

    /// <summary>
    /// The names and values are decoded as ASCII over exactly the given sizes. The
    /// ConfigurationService must be a ConfigurationService, or the cast throws outside call().
    /// </summary>
    public bool SetFlag(byte[] nameBuf, int nameBufSize, byte[] flagBuf, int flagBufSize)
    {
      ((ConfigurationService)m_module.ConfigurationService).SetFlag(Encoding.ASCII.GetString(nameBuf, 0, nameBufSize),
                                                                   Encoding.ASCII.GetString(flagBuf, 0, flagBufSize));
      return true;
    }

    public bool GetFlag(byte[] nameBuf, int nameBufSize, int flagBufSize, byte[] flagBuf, out int flagBufNumReturned)
    {
      flagBufNumReturned = toBytes(m_module.ConfigurationService.GetFlag(Encoding.ASCII.GetString(nameBuf, 0, nameBufSize)), flagBufSize, flagBuf);
      return true;
    }

    /// <summary>
    /// Runs a module call; an exception (an id the module does not have, say) is logged and gives false.
    /// </summary>
    private static bool call(Action action)
    {
      try
      {
        action();
        return true;
      }
      catch (Exception e)
      {
        // Written through HostLog, so the message also reaches the instrument's log.
        Console.WriteLine("CalTest: {0}", e.Message);
        return false;
      }
    }

    private static int toBytes(string text, int bufSize, byte[] buf)
    {
      // The count is in characters, which equals bytes under ASCII, and no terminator is added.
      // For example, "Power" into a 3-byte buffer writes "Pow" and returns 3; null or an empty
      // string returns 0 and leaves the buffer untouched.
      int count = text == null ? 0 : Math.Min(text.Length, bufSize);
      if (count > 0)
      {
        Encoding.ASCII.GetBytes(text, 0, count, buf, 0);
      }
      return count;
    }
  }
}
