using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;

namespace RpcDrivers
{
    /// <summary>
    /// The TBird2 DUT driver as the calibration and self-test modules build it on the instrument,
    /// over the RpcDirectIO that the host registers as the "DUT" device.
    /// </summary>
    public class RpcTBird2DutDriver : TBird2DutDriver
    {
        public RpcTBird2DutDriver(IDirectIO directIO)
            : base(directIO)
        {
            // On the instrument the modules run as internal alignments: no service preset.
            InternalAlignment = true;
        }
    }
}
