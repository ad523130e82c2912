// Namespaces of the TBird calibration project that 001's files import but that hold no type here.
namespace Agilent.CalTest.TBirdCalibration.Measurements.Internal { }
namespace Agilent.CalTest.TBirdCalibrationModule.Measurements { }
namespace Agilent.CalTest.Modules.TBirdCalibrationModule.Measurements { }
namespace Agilent.CalTest.Modules.TBirdCalibrationModule.Measurements.Internal { }
