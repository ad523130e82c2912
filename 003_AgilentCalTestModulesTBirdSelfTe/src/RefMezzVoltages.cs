using System;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.TBirdSelfTest.Utilities;
using Agilent.CalTest.StdLib;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.DutDrivers.SS;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
{
    /// <summary>
    /// Contains code for the Ref Mezz Voltages Test as required by the CalTestModule it inherits from.
    /// </summary>
    [CalTestAlgorithm(401, "Ref Mezz Voltages Test", OperationTypeEnum.None, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    internal class RefMezzVoltages : TBirdSelfTestBase
    {
        public RefMezzVoltages(IContainer container)
            : base(container)
        {
        }

        public RefMezzVoltages()
            : base()
        {
        }

        /// <summary>
        /// Pairs a test condition name with the ABUS node read for it; the name is also the label
        /// passed to limits, pause and results.
        /// </summary>
        public struct testParams
        {
            public string testConditionName; // Test Condition Name
            public string abusName;          // ABUS Node Name

            public testParams(string condName, string abusNode)
            {
                testConditionName = condName;
                abusName = abusNode;
            }

        }; // struct testParams

        public override PrimaryOutcome UserRun(object[] passParameters)
        {
            InitSelfTestUtils();

            bool my_pass = false;    // track number of measurements that passed
            bool my_restart = false; // whether or not to restart the operation
            bool my_repeat = false;  // Track if "repeat" was selected
            double objDatum = -99999;    // measurement to be evaluated
            double dbTemp = 0;           // Board temperature variable

            // Array to hold the measured values

            double[] result = new double[4];

            int currentIndex = 0; // Index of current test condition

            // Each entry's position is its condition index for limits, pausing and results, so
            // reordering entries changes which limit each node is checked against.
            testParams[] tc = new testParams[] 
            {     
                new testParams("+3.3VF Voltage", "REFM: +3.3VF"),  
                new testParams("+5V Reference Voltage", "REFM: +5V_REF"),
                new testParams("-5VF Voltage", "REFM: -5VF"),
                new testParams("Reference Mezz Ground", "REFM: ACOM"),
	        };

            int OpIdSave = OperationNumber;

            base.SetProgressBarTotalSteps(4);

            // The board temperature is read once, before any loop, so a retry or repeat reuses
            // this value rather than reading the sensor again.
            dbTemp = ((EsgCompatibleDutBase)Dut).AbusRead("REFM: DB_TEMP_SENSE", 1024, 20, 0);
            // Converts the sensor reading to degrees C as (V * 1000 - 500) / 10; for example 0.75
            // V gives (750 - 500) / 10 = 25 C.
            dbTemp *= 1000;
            dbTemp -= 500;
            dbTemp /= 10;

            string Mysprintf = string.Format("Measured Reference Mezzanine board temperature is {0} C.\n", dbTemp);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

            PrimaryOutcome myOutcome;

            do
            {
                ((TBirdDutBase)Dut).CheckInstErrors();

                // The outcome is reset on every repeat pass, so only the last pass decides the
                // returned result.
                myOutcome = PrimaryOutcome.Pass;

                my_repeat = false;

                // The loop stops early when the user picks repeat or abort; conditions not yet
                // reached get no result and no progress step in that pass.
                for (int i = 0; ((i < tc.Length) && (!my_repeat) && (!AbortRequested)); i++)
                {
                    currentIndex = i; // tells AddTestResult and PauseForUser which condition was being measured.

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, Environment.NewLine);

                    Mysprintf = string.Format("Test Condition: {0}", tc[i].testConditionName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                    Mysprintf = string.Format("  ABUS Node: {0}", tc[i].abusName);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                    do
                    {
                        // The retry loop stores each reading in result[i], so only the last
                        // retry's value is kept and recorded.
                        result[i] = ((EsgCompatibleDutBase)Dut).AbusRead(tc[i].abusName, 1024, 20, 0);

                        Mysprintf = string.Format("  ** Raw Abus Data: {0} Volts", result[i]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ExtraVerbose, Mysprintf);

                        objDatum = result[i];

                        // Test Limit Checking
                        if (!CompareDatumToLimits(currentIndex, ref objDatum, dbTemp, tc[i].testConditionName))
                            myOutcome = PrimaryOutcome.Fail;

                        // Pause for the user and set the retry and repeat flag, if necessary.
                        CheckFlagsAndPause(currentIndex, objDatum, tc[i].testConditionName, out my_restart,
                            out my_repeat, out my_pass);

                    } while (my_restart); // while the user has indicated s/he wants to retry this measurement.

                    // Add the result to the ResultsCollection
                    AddTestResult(currentIndex, objDatum, tc[i].testConditionName);
                    IncrementProgress();

                } // for (int i = 0; (!my_repeat && (i < tc.Length)); i++)

                // Abort takes precedence over Pass or Fail for this pass, even if some conditions
                // were measured.
                if (AbortRequested) myOutcome = PrimaryOutcome.Cancel;
                // Write a new line to the log file due to "Repeat" loop ending.
                LoggingUtils.WriteTextBasedOnVerbosity(
                        LogVerbosityEnum.Normal, Environment.NewLine);
                ((TBirdDutBase)Dut).CheckInstErrors();
            } while (my_repeat); // while the user has indicated s/he wants to repeat the test.

            return myOutcome;

        } // public override PrimaryOutcome UserRun()

    } // class RefMezzVoltages : TBirdSelfTestBase
} // namespace Agilent.CalTest.Modules.TBirdSelfTest.Measurements
