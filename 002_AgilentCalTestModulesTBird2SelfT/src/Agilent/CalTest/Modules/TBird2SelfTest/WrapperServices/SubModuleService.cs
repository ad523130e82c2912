/*
 * Extends the common submodule lookup with a fallback: when the base service finds nothing and the
 * requested type accepts a TBird2DutDriver, it gets an IDirectIO device under the module name and
 * wraps it in an RpcTBird2DutDriver.
 */
using System;
using System.ComponentModel;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.InstrumentFramework;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.DutDrivers.Standalone;

namespace Agilent.CalTest.Modules.TBird2SelfTest.WrapperServices {
	[DesignerCategory("Code")]
	public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService {
      public SubModuleService(IEquipmentService eqService)
			: base(eqService) { }

		public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException) {
			// The base lookup is asked not to throw, so the fallback can run when it finds
			// nothing.
			object sm = base.GetSubmodule(requestor, moduleName, type, false);
			Exception ex = new Exception(String.Format("SubModuleService could not find a match for {0} of type {1}",
				moduleName, type.Name));
			if ( sm == null ) {
				try {
					if ( type.IsAssignableFrom(typeof(TBird2DutDriver)) ) {
						if ( sm == null ) {
							Agilent.Etms.Drivers.Interfaces.IDirectIO ior = (Agilent.Etms.Drivers.Interfaces.IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));
							if ( ior != null ) {
								sm = new RpcDrivers.RpcTBird2DutDriver(ior);
							}
						}
					}
				} catch ( Exception exc ) {
					ex = exc;
				}
			}
			// Throws only when both lookups fail and the caller asked for it: the exception from
			// the device lookup if one occurred, otherwise a message naming the module and type.
			if ( sm == null && throwException ) throw ex;
			return sm;
		}
	} // class
} // namespace
