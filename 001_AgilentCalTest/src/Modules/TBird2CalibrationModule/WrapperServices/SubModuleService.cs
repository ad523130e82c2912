namespace Agilent.CalTest.Modules.TBird2CalibrationModule.WrapperServices
{
    #region Using Directives

	using System.Reflection;
	using Agilent.CalTest.ModuleCommon;
	using System;

    #endregion

    /// <summary>
    /// Provides a wrapper to handle the different submodules that can be used in different
    /// environments.  For example, the power meter, spectrum analyzer and signal
    /// generator may have different proxies depending on whether we are talking to
    /// the hardware directly or through some RPC mechanism.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    public class SubModuleService : Agilent.CalTest.Common.Services.SubModuleService
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="eqService">
        /// Equipment service to use for finding the submodules
        /// </param>
        public SubModuleService(Agilent.CalTest.ModuleCommon.IEquipmentService eqService) :
            base(eqService)
        {
        }

		public override object GetSubmodule(object requestor, string moduleName, Type type, bool throwException)
		{
			object submodule = null;
            //get the submodule from the base class GetSubmodule
            submodule = base.GetSubmodule(requestor, moduleName, type, false);
            // The default error is built before any lookup, so a miss with throwException set
            // reports the name and type even when no exception was raised.
            System.Exception retError = new System.Exception(string.Format("SubModuleService could not find a match for {0} of type {1}", moduleName, type.Name));

		
		    // if the submodule is null, it's not a generic type
		    if (submodule == null)
		    {
			    try
			    {
				    Agilent.Etms.Drivers.Interfaces.IDirectIO sic = null;
				
				    //now we have to identify if it's a special type
				    // IDirectIO is the general type that can be talked to, we will check each type override and ignore IDirectIO

				    // this is a specific type, try to become the specific type
				    if (type.IsAssignableFrom(typeof(Agilent.Etms.DutDrivers.SS.TBird2DutDriver)))
				    {

					    #region special type 
					    if (submodule == null)
					    {
						    // A null device leaves submodule null, so the caller sees the prebuilt
						    // error only when throwException is set.
						    sic = (Agilent.Etms.Drivers.Interfaces.IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));
                            if (sic != null)
                            {
                                submodule = new RpcDrivers.RpcTBird2DutDriver(sic);
                            }
					    }
					    #endregion
				    }
				    else
                    {
						//call GetDevice to get the specific instrument, verify its IDirectIO
						sic = (Agilent.Etms.Drivers.Interfaces.IDirectIO)mEquipmentService.GetDevice(moduleName, typeof(Agilent.Etms.Drivers.Interfaces.IDirectIO));

						// IsAssignableFrom matches the requested type or any base of the concrete
						// driver, so asking for a broad interface can land in the first matching
						// branch.
						if (type.IsAssignableFrom(typeof(Agilent.Etms.MeasurementDrivers.Interfaces.IPowerSensor)))
						{
							submodule = new Agilent.Etms.MeasurementDrivers.PowerSensorWithEPM(sic);
							if (this.ConfigurationService != null)
							{
								// Only a flag of B or 2 selects the second channel; any other
								// value, including lowercase after ToUpper, falls to channel 1.
								string chStr = ConfigurationService.GetFlag(moduleName + " Channel").ToUpper();
								// ToUpper has already run, so this check comes after any failure
								// on a missing flag; that failure lands in the catch and becomes
								// the thrown error.
								if (chStr != null)
								{
									switch (chStr)
									{
										case "B":
										case "2":
											((Agilent.Etms.MeasurementDrivers.PowerSensorWithEPM)submodule).Channel = Agilent.Etms.Drivers.Interfaces.PwrMtrChannel.Channel2;
											break;
										default:
											//default to 1
											((Agilent.Etms.MeasurementDrivers.PowerSensorWithEPM)submodule).Channel = Agilent.Etms.Drivers.Interfaces.PwrMtrChannel.Channel1;
											break;
									}
								}
							}
						}
						else if (type.IsAssignableFrom(typeof(Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer)))
						{
							submodule = new Agilent.Etms.MeasurementDrivers.XsaSpectrumAnalyzer(sic);
						}
						//xsa driver replacement for SA
						else if (type.IsAssignableFrom(typeof(Agilent.Etms.MeasurementDrivers.XsaSpectrumAnalyzer)))
						{
							// Callers that ask for the concrete analyzer class get the same driver
							// as those asking for the interface.
							submodule = new Agilent.Etms.MeasurementDrivers.XsaSpectrumAnalyzer(sic);
						}

				    }
			    }
			    catch (System.Exception e)
			    {
				    // don't pass this along, but save it 
				    retError = e;
			    }
		    }

            // if no submodule was found, throw the error
            if ((submodule == null) && throwException)
                throw retError;

			return (submodule);
		}
    }
}
