using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Modules.TBirdSelfTest;
using Agilent.CalTest.ModuleCommon;
using Agilent.SS.Host.Compact;
using RpcDrivers;
using Xunit;

namespace Agilent.Tests
{
    /// <summary>
    /// The TBird self-test module on the CalTest module base, its DUT over RpcDirectIO to the
    /// instrument stand-in (TBird state file: ACL HWID 5, HBD HWID 2, no CC3, no 54E/540, AT1).
    /// </summary>
    [Collection("TBird self-test statics")]
    public class TBirdSelfTestTests
    {
        class Status : Component, IStatusService, IAbortService
        {
            public List<string> Results = new List<string>();
            public bool AbortRequested { get; set; }
            public void UpdateConditionStatus(object op, string cond, double datum, double upper, double lower, CalTestStatusEnum status)
                => Results.Add(cond + "=" + datum + ":" + status);
        }

        [Fact]
        public void ModuleListsItsFilteredOperationsAndMapsEachOutcome()
        {
            var module = new TBirdSelfTestModule();
            var status = new Status();
            var dut = (RpcDirectIO)DriverTests.Connect("abus INF: +12VD = 0.5").DirectIO;
            module.Add(status);
            module.Add(new HostServices(dut.TestSupportRpc, dut));

            // internal measurement classes are found (with 390, 391 and 408); 303 always, 610 and
            // 603-613 (ACL HWID 5), 1201 (HBD HWID 2), 1501-1506 (no CC3) and 1101-1102 (no 40 GHz
            // option) are dropped
            int[] ids = module.GetOperationIds(OperationTypeEnum.None);
            Assert.Equal(106 - 20, ids.Length);
            Assert.Contains(602, ids);
            Assert.Contains(1202, ids);
            Assert.Contains(1401, ids);
            Assert.Contains(1301, ids);
            Assert.DoesNotContain(303, ids);
            Assert.Empty(ids.Intersect(new[] { 603, 608, 610, 613, 1101, 1201, 1501 }));
            Assert.Equal("LB/HB Switch Voltages Test", module.GetOperationName(602));
            Assert.Equal(OperationRecoverTypeEnum.Begin, module.GetOperationRecoverType(602));
            Assert.Equal("INF: Infrastructure Board Self Tests", module.GetOperationGroupName(202));
            Assert.All(module.GetOperationIds(OperationTypeEnum.Adjustment), id => Assert.NotEqual(OperationTypeEnum.Measurement, module.GetOperationType(id)));

            Assert.Equal(CalTestStatusEnum.Pass, module.Perform(102));       // FPGA test register patterns
            Assert.Equal(CalTestStatusEnum.Fail, module.Perform(201));       // +12VD reads 0.5 V
            Assert.Equal("Power Supply Interface FPGA=1:Pass", status.Results[0]);
            status.AbortRequested = true;
            Assert.Equal(CalTestStatusEnum.Aborted, module.Perform(102));    // Canceled
            Assert.Throws<ArgumentException>(() => module.Perform(303));
        }
    }
}
