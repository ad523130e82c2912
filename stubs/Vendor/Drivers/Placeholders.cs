// Stand-in for vendor namespaces that the DUT drivers (004) name only in using lines. A namespace
// reaches another assembly only when it holds a type, so each gets an internal marker class.
namespace Agilent.Etms.Drivers.Interfaces.CF { internal class DrvNamespaceMarker { } }
namespace Agilent.Etms.Drivers.Standalone { internal class DrvNamespaceMarker { } }
namespace Agilent.Etms.DutDrivers.Standalone { internal class DrvNamespaceMarker { } }
namespace Agilent.Etms.Measurements.Verifications { internal class DrvNamespaceMarker { } }
namespace Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF { internal class DrvNamespaceMarker { } }
namespace Agilent.Apa.MfgTools.MfgUtils.CF { internal class DrvNamespaceMarker { } }
