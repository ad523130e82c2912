// Project namespaces that only using directives name.
namespace Agilent.CalTest.Modules.TBirdSelfTest.Tools { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.Exceptions { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.DriverExtensions { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.Configuration { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.MetaData { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.Properties { }
namespace Agilent.CalTest.Modules.TBirdSelfTest.DutInterfaces { }
