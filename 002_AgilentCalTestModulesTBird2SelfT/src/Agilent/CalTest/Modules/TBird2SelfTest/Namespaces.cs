// Namespaces of the project that the self tests name only in using lines; they hold no types.
namespace Agilent.Etms.DutDrivers.SS.Standalone { }
namespace Agilent.Etms.DutDrivers.SS.TBird { }
namespace Agilent.CalTest.Modules.TBird2SelfTest.Utilities.TBird.PowerBacksSelftest { }
namespace Agilent.CalTest.Modules.Common { }
