/*
 * Hosts the TBird2 self-test operations in the CalTest module framework and controls how services
 * are resolved and how each test's log is framed. Before the first Perform, the module registers
 * its own datapoint service. That service is built from the configuration service and the DUT
 * driver obtained through the local SubModuleService wrapper, and a reference is kept so Dispose
 * can release it. GetService creates a single DUTInfoService on demand, which FilterOperations
 * uses to flag HBD operations and operations 801 to 808. WriteLogfileHeader records a start time
 * that WriteLogfileFooter later subtracts to report elapsed time, so the header must be written
 * first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMFramework.InstrumentFramework;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.DataPointClasses;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBird2SelfTest.WrapperServices;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.HardwareTests;
using Agilent.Etms.DutDrivers.SS;
using System.Reflection;

namespace Agilent.CalTest.Modules.TBird2SelfTest {
	/// <summary>
	/// CalTest module holding the TBird2 self tests.
	/// </summary>
	public class TBird2SelfTestModule : TmrCalTestModule {
		/// <summary>
		/// Set once the wrapped datapoint service has been added to the container; both Perform and
		/// AddTmrServicesToContainer check it so the service is added only once.
		/// </summary>
		private bool mWrappedServicesCreated = false;
		private TBird2DatapointService mTBird2DatapointService;
		private Agilent.CalTest.Common.Services.SubModuleService mSubModuleService;
		private Dictionary<string, List<string>> mExpectedFlagsAndValues;
		/// <summary>
		/// Written by WriteLogfileHeader and read by WriteLogfileFooter to compute elapsed time;
		/// until a header is written it holds DateTime's default value.
		/// </summary>
		private DateTime mStartTime;

      /// <summary>
      /// Create a new instance of the TBird2SelfTestModule.
      /// </summary>
		public TBird2SelfTestModule()
			: base() { }

		/// <summary>
		/// Built on first access from the equipment service and cached, so every caller gets the
		/// same wrapper, which can fall back to an RPC DUT driver when the base lookup finds
		/// nothing.
		/// </summary>
		protected override Agilent.CalTest.Common.Services.SubModuleService SubModuleService {
			get {
				if ( mSubModuleService == null ) {
					mSubModuleService = new WrapperServices.SubModuleService((Agilent.CalTest.ModuleCommon.IEquipmentService)GetService(typeof(IEquipmentService)));
				}
				return mSubModuleService;
			}
		}

		/// <summary>
		/// Built once on first access; the only flag offered is "Interactive Debug", with four
		/// levels from Off to High.
		/// </summary>
		public override Dictionary<string, List<string>> ExpectedFlagsAndValues {
			get {
				if ( mExpectedFlagsAndValues == null ) {
					mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
					mExpectedFlagsAndValues.Add("Interactive Debug", new List<string>(new string[] { "Off", "Low", "Medium", "High" }));
				}
				return mExpectedFlagsAndValues;
			}
      }


      /// <summary>
      /// Maps an operation number to its group by hundreds block, e.g. 702 falls in 700–799 and
      /// returns the HBD group; 9000–9999 is the diagnostic group, and anything outside the listed
      /// ranges, such as 50 or 1300, gets the generic TBird2 name.
      /// </summary>
      public override string GetOperationGroupName(int operationID)
      {
         if ((operationID >= 100) && (operationID < 200)) return "PSI: Power Supply Self Tests";
         else if ((operationID >= 200) && (operationID < 300)) return "ARB: Baseband IF Generator Self Tests";
         else if ((operationID >= 300) && (operationID < 400)) return "MB: Motherboard Self Tests";
         else if ((operationID >= 400) && (operationID < 500)) return "LOG: Fixed LO Generator Self Tests";
         else if ((operationID >= 500) && (operationID < 600)) return "ALUM1: Linear Upconverter #1 Self Tests";
         else if ((operationID >= 600) && (operationID < 700)) return "ALUM2: Linear Upconverter #2 Self Tests";
         else if ((operationID >= 700) && (operationID < 800)) return "HBD: High-Band Detector Self Tests";
         else if ((operationID >= 800) && (operationID < 900)) return "UPC: 44GHz Upconverter Self Tests";
         else if ((operationID >= 900) && (operationID < 1000)) return "AMF: Agile Mod Filter Self Tests";
         else if ((operationID >= 1000) && (operationID < 1100)) return "LBM: Low-Band Module Self Tests";
		   else if ((operationID >=1200)&&(operationID<1300)) return "RPL: Rear Panel Self Tests";
		   else if ((operationID >=1100)&&(operationID<1200)) return "EAT: Electronic Attenuator Self Tests";
		   else if ((operationID >= 9000) && (operationID < 10000)) return "Diagnostic Self Tests";
         else return "TBird2 Self Tests";
      }

		/// <summary>
		/// Returns true for operation 702 when the HBD hardware ID is 1, for 701 when it is 2, and
		/// for 801 to 808 when option 540 is absent; every other operation returns false.
		/// </summary>
		protected override bool FilterOperations(CalTestAlgorithmAttribute info, Type t) {
			// using the DUT info service to determine HBD configuration so that correct
			// Self-Test can be ran. 
			DUTInfoService DUTServiceInfo = (DUTInfoService)GetService(typeof(IDUTInfoService));
			int moduleIndex;
			// If the HBD hardware ID cannot be read or converted to an integer, index 1 is
			// assumed, which flags operation 702.
			try { moduleIndex = Convert.ToInt32(DUTServiceInfo.ModuleHWID("HBD")); }
			catch { moduleIndex = 1; }
			if (moduleIndex == 1 && info.OperationNumber == 702) return true;	// 702 = HBD2 ... if wrong TBird is marked for test, NO TEST
			else if (moduleIndex == 2 && info.OperationNumber == 701) return true;	// 701 = HBD1
         else if ((DUTServiceInfo.OptionPresent("540") == false) && ((info.OperationNumber == 801) ||
            (info.OperationNumber == 802) || (info.OperationNumber == 803) || (info.OperationNumber == 804) ||
            (info.OperationNumber == 805) || (info.OperationNumber == 806) || (info.OperationNumber == 807) ||
            (info.OperationNumber == 808))) return true;
			else return false;
		}

      /// <summary>
      ///	Makes sure the wrapped services have been added to the container before
      ///	the operation is performed.
      /// </summary>
      public override CalTestStatusEnum Perform(int operationID, object[] vars)
      {
			// The wrapped services are added on the first operation so the container is complete
			// before the base class runs the measurement.
			if ( !mWrappedServicesCreated ) {
				AddTmrServicesToContainer();
			}
			return base.Perform(operationID, vars);
      }

		/// <summary>
		/// Any request for IDatapointService or TBird2DatapointService gets a new
		/// TBird2DatapointService; other service types fall through to the base class.
		/// </summary>
		protected override IComponent GetDefaultService(Type serviceType, IComponent service) {
			if ( typeof(IDatapointService).IsAssignableFrom(serviceType)
				|| typeof(TBird2DatapointService).IsAssignableFrom(serviceType) ) {
				// The DUT driver comes from a fresh wrapper SubModuleService with throwException
				// true, so a missing DUT throws here rather than yielding a null driver.
				service = new TBird2DatapointService((IConfigurationService)GetService(typeof(IConfigurationService)),
												(TBird2DutDriver)new WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)))
												.GetSubmodule(this, "DUT", typeof(TBird2DutDriver), true));
				return service;
			} else {
                return base.GetDefaultService(serviceType, service);
			}
		} // method


      /// <summary>
      /// Overriden to also create the wrapped datapoint service
      /// </summary>
      protected override void AddTmrServicesToContainer()
      {
         base.AddTmrServicesToContainer();
         if (!mWrappedServicesCreated) {
				IComponent defaultDPService = null;
				// Asking for IDatapointService takes the first branch of GetDefaultService, so the
				// returned component is a TBird2DatapointService and the cast below holds.
				defaultDPService = GetDefaultService(typeof(IDatapointService), defaultDPService);
				Add(defaultDPService);
            mTBird2DatapointService = (TBird2DatapointService)defaultDPService;
            mWrappedServicesCreated = true;
         }
		}

		/// <summary>
		/// For IDUTInfoService, returns the first component in ComponentList that implements it;
		/// otherwise it creates a DUTInfoService and adds it to the container so later calls reuse
		/// it. Every other type is delegated to the base class.
		/// </summary>
		public override object GetService(Type serviceType) {
			IComponent availableService = null;
			if ( serviceType == typeof(IDUTInfoService) ) {
				if ( ComponentList.Count > 0 ) {
					foreach ( IComponent component in ComponentList ) {
						if ( serviceType.IsAssignableFrom(component.GetType()) ) {
							availableService = component;
							break;
						}
					}
				}
				if ( availableService == null ) {
					availableService = new DUTInfoService(this);
					Add(availableService);
				}
			} else {
				availableService = (IComponent)base.GetService(serviceType);
			}
			return availableService;
		}

		/// <summary>
		/// overriden to test to see if the TBird2DatapointService exists.  If it does,
		/// call IDispose on it. ComponentModule.Dispose does not (and probably should not)
		/// call IDispose on child classes, but it does call IDispose on components that are
		/// in its ServiceContainer.
		/// </summary>
      public override void Dispose()
      {
			// Base disposal runs first; the datapoint service is disposed afterward, and only if
			// AddTmrServicesToContainer created it.
			base.Dispose();
			if ( mTBird2DatapointService != null ) mTBird2DatapointService.Dispose();
      }

      /// <summary>
      /// Overriden to log on each line
      /// </summary>
      /// <param name="measurement"></param>
      public override void WriteLogfileHeader(TmrMeasurementModule measurement)
      {
			// Saved for WriteLogfileFooter, which subtracts it to report elapsed time.
			mStartTime = DateTime.Now;
			String header = "";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, String.Format("\n{0,-20}{1} {2}", "Start Timestamp: ", mStartTime.ToLongTimeString(), mStartTime.ToShortDateString()));

			// The logfile name joins the runtime class name with the operation number padded to
			// four digits, e.g. operation 801 gives TBird2SelfTestModule0801Log.txt.
			header = String.Format("{0,-20}{1}{2:d4}Log.txt", "Logfile Name: ", this.GetType().Name, measurement.OperationNumber);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			header = String.Format("{0,-20}{1}", "Module Name: ", measurement.GetType().Assembly.GetName().Name);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			header = String.Format("{0,-20}{1}", "Module Version: ", measurement.GetType().Assembly.GetName().Version.ToString());
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			// Indexing [0] requires the measurement's assembly to carry an
			// AssemblyDescriptionAttribute; without one the array is empty and this line throws.
			AssemblyDescriptionAttribute assemblyDescriptionAttribute =
				 (AssemblyDescriptionAttribute)measurement.GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
			header = String.Format("{0,-20}{1}", "Module Description: ", assemblyDescriptionAttribute.Description);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			String operationGroupName = GetOperationGroupName(measurement.OperationNumber);
			header = String.Format("{0,-20}{1}", "Group Name: ", operationGroupName);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			header = String.Format("{0,-20}{1}", "Test Name: ", measurement.OperationName);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, header);

			// The DUT is fetched through the wrapped SubModuleService with throwException true, so
			// a missing DUT aborts the header after the lines already written.
			ITBird2Adjustment adj = (ITBird2Adjustment)SubModuleService.GetSubmodule(this, "DUT", typeof(ITBird2Adjustment), true);
			adj.DisplayInstrumentInfo();

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, "");
      }

      /// <summary>
      /// Overriden to log on each line
      /// </summary>
      /// <param name="measurement"></param>
      public override void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
      {
         string name = measurement.OperationName;
			String footer = "";
			DateTime stop = DateTime.Now;
			stop = DateTime.Now;
			// Relies on mStartTime from WriteLogfileHeader for the same measurement; if no header
			// was written, elapsed time is measured from DateTime's default value.
			TimeSpan delta = stop - mStartTime;
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, String.Format("\n{0,-20}{1} {2}", "Stop Timestamp: ", stop.ToLongTimeString(), stop.ToShortDateString()));
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, String.Format("{0,-20}{1}", "Elapsed Time:", delta.ToString()));
			footer = String.Format("{0,-20}", "Cal/Test Status: ");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogLotsa, footer + outcome.ToString().ToUpper());
      }
	} // class
}	// namespace
