// Stand-in for the vendor measurement-instrument drivers (Agilent.Etms.MeasurementDrivers) that the
// TBird2 calibration module's submodule service can build: a power meter with an EPM front end and a
// spectrum analyzer, each over the IDirectIO the equipment service gives. No 001 operation asks for one.
using Agilent.Etms.Drivers.Interfaces;

namespace Agilent.Etms.Drivers.Interfaces
{
    public enum PwrMtrChannel { Channel1 = 1, Channel2 = 2 }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IPowerSensor { }
    public interface ISpectrumAnalyzer { }
}

namespace Agilent.Etms.MeasurementDrivers
{
    using Agilent.Etms.MeasurementDrivers.Interfaces;

    public class PowerSensorWithEPM : IPowerSensor
    {
        public PowerSensorWithEPM(IDirectIO directIO) { DirectIO = directIO; }
        public IDirectIO DirectIO { get; }
        public PwrMtrChannel Channel { get; set; } = PwrMtrChannel.Channel1;
    }

    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        public XsaSpectrumAnalyzer(IDirectIO directIO) { DirectIO = directIO; }
        public IDirectIO DirectIO { get; }
    }
}
