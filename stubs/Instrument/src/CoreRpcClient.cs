// Part of the instrument stand-in's front end: the firmware's client of the host's Core service,
// written in the style of 005's CalTestSupportRpcClient with the function codes CoreRpcServer serves.
using System;
using Agilent.SS.Host.Compact.Rpc;

namespace Instrument
{
public class CoreRpcClient : RpcClient
    {

    public CoreRpcClient(IRpcTransport transport) : base(20101026, transport)
    {
    }


    public Boolean GetServiceCount(out int serviceCount)
    {
		Boolean ret = beginCall(2, 0);
		ret = ret && processResponse();
		int[] _serviceCount = new int[1]; ret = ret && get(_serviceCount, 1); serviceCount=_serviceCount[0];
		endCall();
		return ret;
    }


    public Boolean GetServiceData(int serviceId, int bufSize, byte[] buf, out int serviceRevision, out int connectId)
    {
		Boolean ret = beginCall(3, 0);
		ret = ret && put(new int[] {serviceId}, 1);
		ret = ret && put(new int[] {bufSize}, 1);
		ret = ret && processResponse();
		ret = ret && get(buf, bufSize);
		int[] _serviceRevision = new int[1]; ret = ret && get(_serviceRevision, 1); serviceRevision=_serviceRevision[0];
		int[] _connectId = new int[1]; ret = ret && get(_connectId, 1); connectId=_connectId[0];
		endCall();
		return ret;
    }


    public Boolean ConnectClient(byte[] hostName, int hostNameSize, int clientProtocolRevision, int sixtyFourBit, out Boolean supportsDotNet, out int clientServerProtocolRevision)
    {
		Boolean ret = beginCall(4, 0);
		ret = ret && put(new int[] {hostNameSize}, 1);
		ret = ret && put(hostName, hostNameSize);
		ret = ret && put(new int[] {clientProtocolRevision}, 1);
		ret = ret && put(new int[] {sixtyFourBit}, 1);
		ret = ret && processResponse();
		Boolean[] _supportsDotNet = new Boolean[1]; ret = ret && get(_supportsDotNet, 1); supportsDotNet=_supportsDotNet[0];
		int[] _revision = new int[1]; ret = ret && get(_revision, 1); clientServerProtocolRevision=_revision[0];
		endCall();
		return ret;
    }


    public Boolean StopServices()
    {
		Boolean ret = beginCall(6, 0);
		ret = ret && processResponse();
		endCall();
		return ret;
    }

}
}
