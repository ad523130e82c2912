// Part of the instrument stand-in's front end: the firmware's client of the host's CalTest service,
// written in the style of 005's CalTestSupportRpcClient with the function codes CalTestRpcServer serves.
using System;
using Agilent.SS.Host.Compact.Rpc;

namespace Instrument
{
public class CalTestRpcClient : RpcClient
    {

    public CalTestRpcClient(IRpcTransport transport) : base(20130925, transport)
    {
    }


    public Boolean GetNumOperationIds(int opType, out int count)
    {
		Boolean ret = beginCall(1, 0);
		ret = ret && put(new int[] {opType}, 1);
		ret = ret && processResponse();
		int[] _count = new int[1]; ret = ret && get(_count, 1); count=_count[0];
		endCall();
		return ret;
    }


    public Boolean GetOperationIds(int opType, int bufferCount, int[] buffer, out int operationIdsCount)
    {
		Boolean ret = beginCall(2, 0);
		ret = ret && put(new int[] {opType}, 1);
		ret = ret && put(new int[] {bufferCount}, 1);
		ret = ret && processResponse();
		ret = ret && get(buffer, bufferCount);
		int[] _count = new int[1]; ret = ret && get(_count, 1); operationIdsCount=_count[0];
		endCall();
		return ret;
    }


    public Boolean GetOperationName(int opType, int operationId, int bufferCount, byte[] name, out int count)
    {
		return getOperationText(3, opType, operationId, bufferCount, name, out count);
    }


    public Boolean GetOperationGroupName(int opType, int operationId, int bufferCount, byte[] name, out int count)
    {
		return getOperationText(4, opType, operationId, bufferCount, name, out count);
    }


    private Boolean getOperationText(int funcCode, int opType, int operationId, int bufferCount, byte[] text, out int count)
    {
		Boolean ret = beginCall(funcCode, 0);
		ret = ret && put(new int[] {opType}, 1);
		ret = ret && put(new int[] {operationId}, 1);
		ret = ret && put(new int[] {bufferCount}, 1);
		ret = ret && processResponse();
		ret = ret && get(text, bufferCount);
		int[] _count = new int[1]; ret = ret && get(_count, 1); count=_count[0];
		endCall();
		return ret;
    }


    public Boolean GetOperationRecoverType(int opType, int operationId, out int recoverType)
    {
		Boolean ret = beginCall(5, 0);
		ret = ret && put(new int[] {opType}, 1);
		ret = ret && put(new int[] {operationId}, 1);
		ret = ret && processResponse();
		int[] _recoverType = new int[1]; ret = ret && get(_recoverType, 1); recoverType=_recoverType[0];
		endCall();
		return ret;
    }


    public Boolean Perform(int opType, int operationId)
    {
		Boolean ret = beginCall(6, 0);
		ret = ret && put(new int[] {opType}, 1);
		ret = ret && put(new int[] {operationId}, 1);
		ret = ret && processResponse();
		endCall();
		return ret;
    }


    public Boolean GetModuleName(int bufferCount, byte[] name, out int count)
    {
		return getModuleText(8, bufferCount, name, out count);
    }


    public Boolean GetModuleVersion(int bufferCount, byte[] version, out int count)
    {
		return getModuleText(7, bufferCount, version, out count);
    }


    private Boolean getModuleText(int funcCode, int bufferCount, byte[] text, out int count)
    {
		Boolean ret = beginCall(funcCode, 0);
		ret = ret && put(new int[] {bufferCount}, 1);
		ret = ret && processResponse();
		ret = ret && get(text, bufferCount);
		int[] _count = new int[1]; ret = ret && get(_count, 1); count=_count[0];
		endCall();
		return ret;
    }


    public Boolean SetFlag(byte[] name, int nameCount, byte[] value, int valueCount)
    {
		Boolean ret = beginCall(9, 0);
		ret = ret && put(new int[] {nameCount}, 1);
		ret = ret && put(name, nameCount);
		ret = ret && put(new int[] {valueCount}, 1);
		ret = ret && put(value, valueCount);
		ret = ret && processResponse();
		endCall();
		return ret;
    }


    public Boolean GetFlag(byte[] name, int nameCount, int valueBufferCount, byte[] value, out int count)
    {
		Boolean ret = beginCall(10, 0);
		ret = ret && put(new int[] {nameCount}, 1);
		ret = ret && put(name, nameCount);
		ret = ret && put(new int[] {valueBufferCount}, 1);
		ret = ret && processResponse();
		ret = ret && get(value, valueBufferCount);
		int[] _count = new int[1]; ret = ret && get(_count, 1); count=_count[0];
		endCall();
		return ret;
    }

}
}
