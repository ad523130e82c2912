using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.Common.BaseTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.DutDrivers.SS;
using Agilent.SS.Host.Compact.RpcServices;

namespace Agilent.CalTest.Modules.TBird2SelfTest.WrapperServices
{
    /// <summary>
    /// The default datapoint service for the TBird2 self tests: the limits of a test and condition
    /// are read from the instrument through its CalTestSupport service (ReadLimits).
    /// </summary>
    [DesignerCategory("Code")]
    internal class TBird2DatapointService : DatapointService
    {
        private CalTestSupportRpcClient mTestSupport;

        /// <summary>
        /// Instantiates a new instance of the TBird2DatapointService class
        /// </summary>
        /// <param name="configurationService">Configuration service</param>
        /// <param name="dut">TBird2 DUT driver, whose RPC link reaches the instrument</param>
        public TBird2DatapointService(IConfigurationService configurationService, TBird2DutDriver dut)
        {
            mTestSupport = ((RpcDrivers.RpcDirectIO)dut.DirectIO).TestSupportRpc;
        }

        /// <summary>
        /// The limits of the operation's test number and the first condition's index; NaN limits
        /// when the instrument cannot be asked.
        /// </summary>
        public override void GetLimits(object operation, Dictionary<string, object> conditions, out double lowerLimit, out double upperLimit)
        {
            int opNum = ((TmrMeasurementModule)operation).OperationNumber;
            object[] condValues = new object[conditions.Count];
            conditions.Values.CopyTo(condValues, 0);

            if (!mTestSupport.ReadLimits(opNum, (int)condValues[0], out lowerLimit, out upperLimit))
            {
                lowerLimit = Double.NaN;
                upperLimit = Double.NaN;
            }
        }

        /// <summary>
        /// The instrument serves no temperature compensation data, so no condition has any: false,
        /// with target and tc left as they are.
        /// </summary>
        public override bool GetTempComp(object operation, Dictionary<string, object> conditions, ref double target, ref double tc)
        {
            return false;
        }
    }
}
