/*
 * Runs the TBird instrument self tests inside the CalTest framework and decides which of them
 * apply to the connected instrument. GetOperationGroupName maps each operation number to a board
 * group by hundreds. FilterOperations skips operations by checking DUT hardware IDs, installed
 * options, whether a rear panel board is present and the "Pretest" flag, all read through a
 * DUTInfoService that GetService creates once and keeps in the container. On the first Perform
 * call, a TBirdDatapointService is added to the container; it loads the self-test limits and is
 * disposed with the module. WriteLogfileHeader records mStartTime and WriteLogfileFooter reads it,
 * so each run's header must come before its footer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.ComponentModel;
using System.ComponentModel.Design;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.DutDrivers.SS;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.Common.Services;
using Agilent.CalTest.Common;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Agilent.CalTest.Modules.TBirdSelfTest
{
    /// <summary>
    /// Wrapper class for TBird self tests module
    /// </summary>
    public class TBirdSelfTestModule : TmrCalTestModule
    {
        /// <summary>
        /// Kept after it is added to the container so that Dispose can release it.
        /// </summary>
        private WrapperServices.TBirdDatapointService mTBirdDatapointService;
        private SubModuleService mSubModuleService;
        private Dictionary<string, List<string>> mExpectedFlagsAndValues;
        /// <summary>
        /// Set by WriteLogfileHeader and read by WriteLogfileFooter to work out the elapsed time;
        /// it stays at DateTime.MinValue until a header has been written.
        /// </summary>
        private DateTime mStartTime;

        /// <summary>
        /// Set the initial state of the wrapped services in this module
        /// to false. Once they are added to the container, this is set to true.
        /// </summary>
        private bool mWrappedServicesCreated = false;

        /// <summary>
        /// Instantiates a new instance of the TBirdSelfTestModule class
        /// </summary>
        public TBirdSelfTestModule()
            : base()
        {
            // Empty
        }

        /// <summary>
        /// Gets the submodule service
        /// </summary>
        protected override SubModuleService SubModuleService
        {
            get
            {
                // Created on first access from the container's equipment service, then reused on
                // every later read, including the DUT lookup in WriteLogfileHeader.
                if ((this.mSubModuleService == null))
                {
                    this.mSubModuleService = new WrapperServices.SubModuleService(((IEquipmentService)(this.GetService(typeof(IEquipmentService)))));
                }
                return this.mSubModuleService;
            }
        }

        /// <summary>
        /// Gets the expected flags and values
        /// </summary>
        public override Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get
            {
                if ((this.mExpectedFlagsAndValues == null))
                {
                    this.mExpectedFlagsAndValues = new Dictionary<string, List<string>>();
                    // "Interactive Debug" is the only expected flag, and it has four allowed
                    // levels.
                    this.mExpectedFlagsAndValues.Add("Interactive Debug", new List<string>(new string[] {
                                "Off",
                                "Low",
                                "Medium",
                                "High"}));
                }
                return this.mExpectedFlagsAndValues;
            }
        }

        /// <summary>
        /// Get operation group name from the given operation ID
        /// </summary>
        /// <param name="operationID">Operation ID</param>
        /// <returns>String of the operation group name</returns>
        public override string GetOperationGroupName(int operationID)
        {
            // Each board group has a block of 100 numbers, e.g. 603 falls in 600–699 and gives the
            // ACL name. Numbers from 1600 to 8999, 10000 and above, and anything below 100 all
            // fall through to the generic name.
            if (((operationID >= 100)
                        && (operationID < 200)))
            {
                return "PSI: PS Interface Self Tests";
            }
            else if (((operationID >= 200)
                        && (operationID < 300)))
            {
                return "INF: Infrastructure Board Self Tests";
            }
            else if (((operationID >= 300)
                        && (operationID < 400)))
            {
                return "REF: Reference Main Self Tests";
            }
            else if (((operationID >= 400)
                        && (operationID < 500)))
            {
                return "REFM: Reference Mezz Self Tests";
            }
            else if (((operationID >= 500)
                        && (operationID < 600)))
            {
                return "DAC: Dac Board Self Tests";
            }
            else if (((operationID >= 600)
                        && (operationID < 700)))
            {
                return "ACL: Cleanup Loop Self Tests";
            }
            else if (((operationID >= 700)
                        && (operationID < 800)))
            {
                return "MID: RF Deck Interface Self Tests";
            }
            else if (((operationID >= 800)
                        && (operationID < 900)))
            {
                return "LBM: Low-Band Module Self Tests";
            }
            else if (((operationID >= 900)
                        && (operationID < 1000)))
            {
                return "M20X: 20 GHz Multiplier Module Self Tests";
            }
            else if (((operationID >= 1000)
                        && (operationID < 1100)))
            {
                return "AMF: Agile Mod Filter Self Tests";
            }
            else if (((operationID >= 1100)
                        && (operationID < 1200)))
            {
                return "M40X: 40 GHz Doubler Self Tests";
            }
            else if (((operationID >= 1200)
                        && (operationID < 1300)))
            {
                return "HBD: High-Band Detector Self Tests";
            }
            else if (((operationID >= 1300)
                        && (operationID < 1400)))
            {
                return "RPL: Rear Panel Board Self Tests";
            }
            else if (((operationID >= 1400)
                        && (operationID < 1500)))
            {
                return "EAT: Electronic Attenuator Self Tests";
            }
            else if (((operationID >= 1500)
                        && (operationID < 1600)))
            {
                // The 1500 block uses the same "RPL" prefix as the 1300 block; FilterOperations
                // lets at most one of these two blocks run, depending on option CC3.
                return "RPL: Ethernet Rear Panel Board Self Tests";
            }
            else if (((operationID >= 9000)
                        && (operationID < 10000)))
            {
                return "Diagnostic Self Tests";
            }
            else
            {
                return "TBird Self Tests";
            }
        }

        /// <summary>
        /// FilterOperations
        /// </summary>
        /// <param name="info">Operation specific information</param>
        /// <param name="t">Type to filter</param>
        /// <returns>True if the operation is to be filtered out</returns>
        protected override bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            // Returns true to skip an operation. The checks run in order and the first one that
            // matches decides, so an operation not matched by any check runs.
            bool version = false;
            DUTInfoService dutInfo = ((DUTInfoService)(GetService(typeof(IDUTInfoService))));
            int acl_hwid;
            int hbd_hwid;

            // Operation 303 is skipped in every configuration, including the Reference pretest.
            if ((info.OperationNumber == 303))
            {
                return true;
            }

            try
            {
                // If the ACL hardware ID can't be read or converted, 0 is used. That skips 610 and
                // keeps the 603–613 set.
                acl_hwid = Convert.ToInt32(dutInfo.ModuleHWID("ACL"));
            }
            catch
            {
                acl_hwid = 0;
            }

            // ACL hardware IDs 0–2 skip only 610, ID 3 keeps every ACL test, and IDs of 4 and up
            // skip the ten operations listed below (601, 602 and 607 still run).
            if ((acl_hwid < 3) && (info.OperationNumber == 610))
            {
                return true;
            }

            if (((acl_hwid >= 4)
                        && ((info.OperationNumber == 603)
                        || ((info.OperationNumber == 604)
                        || ((info.OperationNumber == 605)
                        || ((info.OperationNumber == 606)
                        || ((info.OperationNumber == 608)
                        || ((info.OperationNumber == 609)
                        || ((info.OperationNumber == 610)
                        || ((info.OperationNumber == 611)
                        || ((info.OperationNumber == 612) || (info.OperationNumber == 613))))))))))))
            {
                return true;
            }

            try
            {
                hbd_hwid = Convert.ToInt32(dutInfo.ModuleHWID("HBD"));
            }
            catch
            {
                // If the HBD hardware ID can't be read, 3 is used, which puts the DUT in the odd
                // group, so 1202 is skipped.
                hbd_hwid = 3;
            }

            // Odd HBD IDs 1, 3 and 5 skip 1202 and even IDs 2, 4 and 6 skip 1201. Any other value,
            // such as 0 or 7, keeps both.
            if ((((hbd_hwid == 1)
                        || ((hbd_hwid == 3)
                        || (hbd_hwid == 5)))
                        && (info.OperationNumber == 1202)))
            {
                return true;
            }

            if ((((hbd_hwid == 2)
                        || ((hbd_hwid == 4)
                        || (hbd_hwid == 6)))
                        && (info.OperationNumber == 1201)))
            {
                return true;
            }

            // Without option CC3 the 1501–1506 block is skipped, and with CC3 the 1301–1302 block
            // is skipped, so only one rear panel test set can run.
            if ((!dutInfo.OptionPresent("CC3")
                        && ((info.OperationNumber == 1501)
                        || ((info.OperationNumber == 1502)
                        || ((info.OperationNumber == 1503)
                        || ((info.OperationNumber == 1504)
                        || ((info.OperationNumber == 1505)
                        || (info.OperationNumber == 1506))))))))
            {
                return true;
            }

            if ((dutInfo.OptionPresent("CC3")
                        && ((info.OperationNumber == 1301)
                        || (info.OperationNumber == 1302))))
            {
                return true;
            }

            string modulehwid;
            try
            {
                // If the RPL module name lookup throws, "NOT PRESENT" is used, which skips both
                // rear panel blocks below. A module name that is literally "NOT PRESENT" has the
                // same effect.
                modulehwid = dutInfo.ModuleName("RPL");
            }
            catch
            {
                modulehwid = "NOT PRESENT";
            }

            if ((modulehwid == "NOT PRESENT")
                        && ((info.OperationNumber == 1301)
                        || ((info.OperationNumber == 1302)
                        || ((info.OperationNumber == 1501)
                        || ((info.OperationNumber == 1502)
                        || ((info.OperationNumber == 1503)
                        || ((info.OperationNumber == 1504)
                        || ((info.OperationNumber == 1505)
                        || (info.OperationNumber == 1506)))))))))
            {
                return true;
            }

            // 1101 and 1102 run only when option 54E or option 540 is installed.
            if (((!dutInfo.OptionPresent("54E")
                        && !dutInfo.OptionPresent("540"))
                        && ((info.OperationNumber == 1101)
                        || (info.OperationNumber == 1102))))
            {
                return true;
            }

            // 1401 runs only when option AT1 or option AT2 is installed.
            if (((!dutInfo.OptionPresent("AT1")
                        && !dutInfo.OptionPresent("AT2"))
                        && (info.OperationNumber == 1401)))
            {
                return true;
            }

            string[] revision = new string[4];

            try
            {
                // FWRevision is split on dots. Fewer than three fields or a non-numeric field
                // throws into the catch.
                revision = dutInfo.FWRevision.Split('.');
                // Compares the second and third fields numerically, e.g. "B.01.20" gives 1 and 20,
                // so version becomes true; "B.01.19" leaves it false.
                if (((Convert.ToInt32(revision[1]) > 1)
                            || ((Convert.ToInt32(revision[1]) == 1)
                            && (Convert.ToInt32(revision[2]) >= 20))))
                {
                    version = true;
                }
            }
            catch
            {
                revision = new string[4];
                revision[0] = "B";
                revision[1] = "00";
                revision[2] = "00";
                revision[3] = "000";
            }

            // With the Pretest flag set to "Reference", only operations 300–499 (the REF and REFM
            // groups) survive. This check comes last, so earlier skips such as 303 still apply
            // inside that range.
            if ((ConfigurationService.GetFlag("Pretest") == "Reference"))
            {
                if (!(((info.OperationNumber >= 300)
                            && ((info.OperationNumber < 400) ||
                    ((info.OperationNumber >= 400)
                                && (info.OperationNumber < 500))))))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Perform
        /// </summary>
        /// <param name="operationID">Op ID number in integer type</param>
        /// <param name="vars">Variable list</param>
        /// <returns>Cal/test status enum</returns>
        public override CalTestStatusEnum Perform(int operationID, params object[] vars)
        {
            // On the first call the wrapped services are registered before any operation runs. The
            // flag stops them from being added twice.
            if (!this.mWrappedServicesCreated)
            {
                AddTmrServicesToContainer();
            }
            return base.Perform(operationID, vars);
        }

        /// <summary>
        /// Gets the default service for the given service type
        /// </summary>
        /// <param name="serviceType">Type</param>
        /// <param name="service">IComponent</param>
        /// <returns>IComponent of default service type</returns>
        protected override IComponent GetDefaultService(Type serviceType, IComponent service)
        {
            // Requests for the datapoint service interface, or for the TBird type itself, get a
            // new TBirdDatapointService; every other type goes to the base implementation.
            if (typeof(IDatapointService).IsAssignableFrom(serviceType) || typeof(WrapperServices.TBirdDatapointService).IsAssignableFrom(serviceType))
            {
                // The DUT is looked up through a new SubModuleService, not the cached property,
                // with throwing enabled, so a missing DUT stops service creation. Building the
                // service loads the limits file at once.
                service = new WrapperServices.TBirdDatapointService((IConfigurationService)GetService(typeof(IConfigurationService)), (TBirdDutDriver)new WrapperServices.SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService))).GetSubmodule(this, "DUT", typeof(TBirdDutDriver), true));
                return service;
            }
            return base.GetDefaultService(serviceType, service);
        }

        /// <summary>
        /// Add the iTmr Services to the container
        /// </summary>
        protected override void AddTmrServicesToContainer()
        {
            // The base services are registered first; then the datapoint service is built, added
            // and stored exactly once.
            base.AddTmrServicesToContainer();

            if (!this.mWrappedServicesCreated)
            {
                // Create the Datapoint service
                IComponent service = null;
                service = GetDefaultService(typeof(IDatapointService), service);
                Add(service);
                mTBirdDatapointService = ((WrapperServices.TBirdDatapointService)(service));

                // Set the TmrDatapointService created bool
                this.mWrappedServicesCreated = true;
            }
        }

        /// <summary>
        /// Gets a requested service object of the specified service type.
        /// </summary>
        /// <param name="serviceType">Type</param>
        /// <returns>
        /// The object that implements component class of type specified and that has been
        /// added to this container.
        /// </returns>
        public override object GetService(Type serviceType)
        {
            IComponent service = null;
            // DUT info requests are answered here. The first component in ComponentList that
            // implements IDUTInfoService is returned.
            if ((serviceType == typeof(IDUTInfoService)))
            {
                if ((this.ComponentList.Count > 0))
                {
                    foreach (IComponent item in this.ComponentList)
                    {
                        if (serviceType.IsAssignableFrom(item.GetType()))
                        {
                            service = item;
                            break;
                        }
                    }
                }
                if ((service == null))
                {
                    // If no such component exists, one is created and added to the container, so
                    // later calls, such as those from FilterOperations, get the same instance.
                    service = new DUTInfoService(this);
                    this.Add(service);
                }
            }
            else
            {
                // Every other service type is resolved by the base container.
                service = ((IComponent)(base.GetService(serviceType)));
            }

            return service;
        }

        /// <summary>
        /// Releases all resources used by this Component.
        /// </summary>
        public override void Dispose()
        {
            // The base container is disposed first, then the datapoint service stored by
            // AddTmrServicesToContainer.
            base.Dispose();

            if (this.mTBirdDatapointService != null)
                this.mTBirdDatapointService.Dispose();
        }

        /// <summary>
        /// Writes logfile header at beginning of each measurement run
        /// </summary>
        /// <param name="measurement">TmrMeasurementModule</param>
        public override void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
            // Stores the start time that WriteLogfileFooter uses for the elapsed time.
            this.mStartTime = DateTime.Now;
            string msg = "";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, string.Format("\n{0,-20}{1} {2}", "Start Timestamp: ", this.mStartTime.ToLongTimeString(), this.mStartTime.ToShortDateString()));
            // Labels are left-aligned in 20 columns, and the operation number is zero-padded to
            // four digits, e.g. operation 603 gives "TBirdSelfTestModule0603Log.txt".
            msg = string.Format("{0,-20}{1}{2:d4}Log.txt", "Logfile Name: ", this.GetType().Name, measurement.OperationNumber);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);
            msg = string.Format("{0,-20}{1}", "Module Name: ", measurement.GetType().Assembly.GetName().Name);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);
            msg = string.Format("{0,-20}{1}", "Module Version: ", measurement.GetType().Assembly.GetName().Version.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);
            // Takes the first AssemblyDescriptionAttribute of the measurement's assembly; indexing
            // [0] throws if the assembly has none.
            AssemblyDescriptionAttribute descInfo = (AssemblyDescriptionAttribute)measurement.GetType().Assembly.GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0];
            msg = string.Format("{0,-20}{1}", "Module Description: ", descInfo.Description);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);
            string moduleName = GetOperationGroupName(measurement.OperationNumber);
            msg = string.Format("{0,-20}{1}", "Group Name: ", moduleName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);
            msg = string.Format("{0,-20}{1}", "Test Name: ", measurement.OperationName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, msg);

            // Gets the DUT through the cached SubModuleService with throwing enabled, then has it
            // print its instrument details under the header.
            ITBirdAdjustment dut = ((ITBirdAdjustment)SubModuleService.GetSubmodule(this, "DUT", typeof(ITBirdAdjustment), true));
            dut.DisplayInstrumentInfo();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, "");
        }

        /// <summary>
        /// Writes logfile footer at end of each measurement run
        /// </summary>
        /// <param name="measurement">TmrMeasurementModule</param>
        /// <param name="outcome">CalTestStatusEnum</param>
        public override void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
            string msg = measurement.OperationName;
            string info = "";
            DateTime stopTime = DateTime.Now;
            stopTime = DateTime.Now;
            // Measured from mStartTime, which the matching WriteLogfileHeader call set.
            TimeSpan elapsedTime = stopTime - this.mStartTime;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, string.Format("\n{0,-20}{1} {2}", "Stop Timestamp: ", stopTime.ToLongTimeString(), stopTime.ToShortDateString()));
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, string.Format("{0,-20}{1}", "Elapsed Time:", elapsedTime.ToString()));
            info = string.Format("{0,-20}", "Cal/Test Status: ");
            // The outcome's enum name is written in upper case after a padded "Cal/Test Status:"
            // label.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Quiet, info + outcome.ToString().ToUpper());
        }
    }
}
