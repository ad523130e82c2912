using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;

namespace RpcDrivers
{
    /// <summary>
    /// The TBird DUT driver as the self-test module builds it on the instrument, over the
    /// RpcDirectIO that the host registers as the "DUT" device.
    /// </summary>
    public class RpcTBirdDutDriver : TBirdDutDriver
    {
        public RpcTBirdDutDriver(IDirectIO directIO)
            : base(directIO)
        {
        }
    }
}
