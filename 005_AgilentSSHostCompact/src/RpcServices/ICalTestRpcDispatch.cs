/*
 * Declares calls on operations grouped by an integer opType: count and list their ids, read each
 * id's name, group name and recover type, and run one with Perform. Every method returns bool and
 * passes results through out parameters or caller-supplied byte or int arrays.
 */
namespace Agilent.SS.Host.Compact.RpcServices {
  public interface ICalTestRpcDispatch {
    bool GetNumOperationIds(int opType,  out int count);

    bool GetOperationIds(int opType,  int maxNumIdsToReturn,  int[] idArray,  out int numIdsReturned);

    bool GetOperationName(int opType,  int operationId,  int nameBufSize,  byte[] nameBuf,  out int nameBufNumReturned);

    bool GetOperationGroupName(int opType,  int operationId,  int nameBufSize,  byte[] nameBuf,  out int nameBufNumReturned);

    bool GetOperationRecoverType(int opType,  int operationId,  out int recoverType);

    bool Perform(int opType,  int operationId);

    bool GetModuleVersion(int versionBufSize,  byte[] versionBuf,  out int versionBufNumReturned);

    bool GetModuleName(int nameBufSize,  byte[] nameBuf,  out int nameBufNumReturned);

    bool SetFlag(byte[] nameBuf,  int nameBufSize,  byte[] flagBuf,  int flagBufSize);

    /// <summary>
    /// Unlike SetFlag, the flag size comes before the flag buffer here, and the count of bytes
    /// returned comes back separately.
    /// </summary>
    bool GetFlag(byte[] nameBuf,  int nameBufSize,  int flagBufSize,  byte[] flagBuf,  out int flagBufNumReturned);
  }
}
