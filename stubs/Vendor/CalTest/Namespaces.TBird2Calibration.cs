// Stand-in for vendor namespaces that the TBird2 calibration module (001) names only in using lines.
// A namespace reaches another assembly only when it holds a type, so each gets an internal marker class.
namespace Agilent.Etms.MeasurementDrivers.Standalone { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.Configuration { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.Tables { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.Trace { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.ModuleCommon.LocalizationSupport { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Standalone.FiberCombiner { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMDeveloper.ComponentModel { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMDeveloper.ComponentModel.SubmoduleIntegration { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMDeveloper.Core.Facilities { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMFramework.DeviceManagement.DeviceModel { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMFramework.TestStand.AddIns.CodeModules.Standalone { internal class CalibrationNamespaceMarker { } }
namespace Agilent.TMComponents.AssemblyUtils { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.Internal { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.TelorDataAccess { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.Filters { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.DataTypes { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.InstrumentDrivers { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.SystemCalibratorInstruments { internal class CalibrationNamespaceMarker { } }
namespace Agilent.Etms.Drivers.RemoteAccess.RPC { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.CalTestEventArgs { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.MeasurementInputOutput { internal class CalibrationNamespaceMarker { } }
namespace Agilent.Apa.MfgTools.MfgUtils.TestData2 { internal class CalibrationNamespaceMarker { } }
namespace Agilent.Etms.Common.Utilities { internal class CalibrationNamespaceMarker { } }
namespace Agilent.CalTest.Common.UserControls { internal class CalibrationNamespaceMarker { } }
