// Stand-in for vendor namespaces that the TBird2 calibration module (001) names only in using lines.
// A namespace reaches another assembly only when it holds a type, so each gets an internal marker class.
namespace Agilent.Etms.MeasurementDrivers.Standalone { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.Configuration { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.Tables { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.Trace { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.ModuleCommon.LocalizationSupport { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Standalone.FiberCombiner { internal class M001NamespaceMarker { } }
namespace Agilent.TMDeveloper.ComponentModel { internal class M001NamespaceMarker { } }
namespace Agilent.TMDeveloper.ComponentModel.SubmoduleIntegration { internal class M001NamespaceMarker { } }
namespace Agilent.TMDeveloper.Core.Facilities { internal class M001NamespaceMarker { } }
namespace Agilent.TMFramework.DeviceManagement.DeviceModel { internal class M001NamespaceMarker { } }
namespace Agilent.TMFramework.TestStand.AddIns.CodeModules.Standalone { internal class M001NamespaceMarker { } }
namespace Agilent.TMComponents.AssemblyUtils { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.Internal { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.TelorDataAccess { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.Filters { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.DataTypes { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.InstrumentDrivers { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.SystemCalibratorInstruments { internal class M001NamespaceMarker { } }
namespace Agilent.Etms.Drivers.RemoteAccess.RPC { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.CalTestEventArgs { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.MeasurementInputOutput { internal class M001NamespaceMarker { } }
namespace Agilent.Apa.MfgTools.MfgUtils.TestData2 { internal class M001NamespaceMarker { } }
namespace Agilent.Etms.Common.Utilities { internal class M001NamespaceMarker { } }
namespace Agilent.CalTest.Common.UserControls { internal class M001NamespaceMarker { } }
