/*
 * Checks which id fields the id check compares, which error each failure throws, what the driver
 * queues for a job and flow, and which voltages power-up sets.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoStmStm32U5;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

// The rules and error paths the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Gives the code of the thrown ViperException; the test fails if nothing, or another exception
    /// type, is thrown.
    /// </summary>
    private static ErrorCodes Fails(Action action) => Assert.Throws<ViperException>(action).ErrorCode;

    [Fact]
    public void IdCheckComparesDevIdAndRevIdOnlyWhenAsked()
    {
        var host = Setup.Powered();
        var idCheck = (AlgoStm32U5IdCheck)host.Driver.PreRegionOperations[0];
        host.Api.TargetWords[0xE004_4000] = 0x2001_0481;

        idCheck.CheckRevId = true;
        idCheck.McuRefId = 0x2001;
        idCheck.Run();
        // With 0x2001_0481, the upper half 0x2001 is compared with McuRefId only while CheckRevId
        // is set, so 0x2002 fails here and passes once it is cleared.
        idCheck.McuRefId = 0x2002;
        Assert.Equal(ErrorCodes.SWD_ERROR_COMPARE, Fails(idCheck.Run));
        idCheck.CheckRevId = false;
        idCheck.Run();

        // The lower half is compared whatever CheckRevId says: 0x0482 in place of 0x0481 fails
        // even with it cleared.
        host.Api.TargetWords[0xE004_4000] = 0x2001_0482;
        Assert.Equal(ErrorCodes.SWD_ERROR_COMPARE, Fails(idCheck.Run));
    }

    [Fact]
    public void IdCheckFailsOnAWrongDebugPortOrWithoutByteCode()
    {
        var host = Setup.Powered();
        host.Api.DpIdCode = 0x6BE1_2477;
        // A different debug port id fails with the general SWD_ERROR, not a compare error.
        Assert.Equal(ErrorCodes.SWD_ERROR, Fails(host.Driver.PreRegionOperations.Cast<IRun>().First().Run));

        var withoutByteCode = new AlgoStm32U5IdCheck(new ProcessorIgnoringByteCode(), host.Driver.Stm32U5Parameters, host.Driver.Stm32U5Data);
        // With the byte code never loaded, the id check stops with MbByteCode.
        Assert.Equal(ErrorCodes.MbByteCode, Fails(withoutByteCode.Run));
    }

    private class ProcessorIgnoringByteCode : VhdlMB3_V03Api
    {
        public override void MBLoadByteCode(byte[] byteCode)
        {
        }
    }

    [Fact]
    public void EraseFailsAndLeavesFlashAloneWhileFlashStaysLocked()
    {
        var host = Setup.Powered();
        host.Api.TargetWords[0x4002_2028] = 0x8000_0000;
        host.Api.Flash[0] = 0x00;

        // Erase throws EraseError before changing the array: byte 0 keeps 0x00 instead of becoming
        // 0xFF.
        Assert.Equal(ErrorCodes.EraseError, Fails(host.Erase));
        Assert.Equal(0x00, host.Api.Flash[0]);
    }

    [Fact]
    public void OperationQueueFollowsTheJob()
    {
        var driver = new Host().Driver;
        DriverOperationType[] Queued(ExecutionFlowType flow, params int[] regions) => driver.ConstructOperationQueue(flow, regions).Select(operation => operation.Type).ToArray();

        driver.JobProcessEnum = JobProcess.Program;
        driver.JobBceProcessEnum = JobBceProcessErase.Erase;
        Assert.Equal(new[] { DriverOperationType.Pre, DriverOperationType.Erase, DriverOperationType.Program, DriverOperationType.Verify }, Queued(ExecutionFlowType.Page, 0, 1));
        // Program and verify are queued only for the regions passed; with none, the same job
        // queues just pre and erase.
        Assert.Equal(new[] { DriverOperationType.Pre, DriverOperationType.Erase }, Queued(ExecutionFlowType.Page));

        driver.JobProcessEnum = JobProcess.Verify;
        driver.JobBceProcessEnum = JobBceProcessErase.None;
        Assert.Equal(new[] { DriverOperationType.Pre, DriverOperationType.Verify }, Queued(ExecutionFlowType.Page, 1));

        // PretestOnly with no regions gives ConfigurationError, though with regions it queues
        // device info.
        Assert.Equal(ErrorCodes.ConfigurationError, Fails(() => Queued(ExecutionFlowType.PretestOnly)));
    }

    [Fact]
    public void PowerUpFollowsTheIoLevelAndPowerDownSwitchesOff()
    {
        var api = new VhdlMB3_V03Api();
        foreach (var (level, volts) in new[] { (VoltageLevels.None, 0f), (VoltageLevels._1V8, 1.8f), (VoltageLevels._2V5, 2.5f), (VoltageLevels._3v3, 3.3f) })
        {
            var driver = new AlgoStm32U5 { FpgaApi = api, IoVoltageLevels = level };
            driver.Init();
            driver.PowerUp.Run();
            // Vcc and Vio both follow the IO level: None gives 0 V, each other level its named
            // voltage.
            Assert.Equal((volts, volts), (api.Vcc, api.Vio));
            driver.PowerDown.Run();
            Assert.Equal((0f, 0f), (api.Vcc, api.Vio));
        }
    }
}
