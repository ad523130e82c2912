using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using RpcDrivers;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.TBirdSelfTest.WrapperServices
{
    /// <summary>
    /// The submodule service to get instances of drivers
    /// </summary>
    [DesignerCategory("Code")]
    public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {
        /// <summary>
        /// Constructor for the submodule service
        /// </summary>
        /// <param name="eqService">Equipment service for lower level submodules</param>
        public SubModuleService(IEquipmentService eqService) : base (eqService)
        {
        }

        /// <summary>
        /// Get the submodule requested by the requestor
        /// </summary>
        /// <param name="requestor">Requstor</param>
        /// <param name="moduleName">Module name</param>
        /// <param name="type">Driver type</param>
        /// <param name="throwException">Throw exception or not</param>
        /// <returns>Object of the submodule</returns>
        public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
        {
            // Base lookup with exceptions suppressed. The fallback below runs only when the base
            // finds nothing.
            object submodule = base.GetSubmodule(requestor, moduleName, type, false);
            // Prepared up front so that the thrown error names the module and type when no driver
            // is found and no exception was caught.
            Exception innerException = new Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));

            if ((submodule == null))
            {
                try
                {
                    // The fallback applies only when the requested type can accept a
                    // TBirdDutDriver. It wraps the device's IDirectIO in an RPC driver.
                    if (type.IsAssignableFrom(typeof(TBirdDutDriver)))
                    {
                        if ((submodule == null))
                        {
                            IDirectIO directIODut = ((IDirectIO)(this.mEquipmentService.GetDevice(moduleName, typeof(IDirectIO))));
                            if ((directIODut != null))
                            {
                                submodule = new RpcTBirdDutDriver(directIODut);
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    // A failure while building the fallback driver replaces the default message,
                    // so the caller sees the real cause.
                    innerException = exp;
                }
            }

            // When throwException is false, a failed lookup returns null instead of throwing.
            if ((submodule == null && throwException))
                throw innerException;

            return submodule;
        }
    }
}
