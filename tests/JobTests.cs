/*
 * Drives each job through the host. Most tests start from Setup.Powered, write
 * host.Api.TargetWords or host.Api.Flash directly, run a job, then check the simulated flash or
 * the job's result. Reported addresses are flash offsets plus 0x0800_0000.
 */
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

// One test a job, run by the example's host as the programmer runs it.
public class JobTests
{
    /// <summary>
    /// Puts three words at 0x0BFA_0700, 0x0BFA_0704 and 0x0BFA_0708, which the id check must read
    /// back in that order.
    /// </summary>
    private static Host PoweredWithUniqueId()
    {
        var host = Setup.Powered();
        host.Api.TargetWords[0x0BFA_0700] = 0x1122_3344;
        host.Api.TargetWords[0x0BFA_0704] = 0x5566_7788;
        host.Api.TargetWords[0x0BFA_0708] = 0x99AA_BBCC;
        return host;
    }

    [Fact]
    public void EmptySocketTestTellsAChipFromAnEmptySocket()
    {
        Assert.False(new Host().Driver.DoEmptySocketTest());
        Assert.True(new Host(chipInSocket: false).Driver.DoEmptySocketTest());
    }

    [Fact]
    public void IdCheckPassesAndReadsTheUniqueId()
    {
        var host = PoweredWithUniqueId();

        ((IRun)host.Driver.PreRegionOperations[0]).Run();

        Assert.Equal(new uint[] { 0x1122_3344, 0x5566_7788, 0x99AA_BBCC }, new[] { host.Driver.UniqueOne, host.Driver.UniqueTwo, host.Driver.UniqueThree });
    }

    [Fact]
    public void EraseLeavesBothBanksBlank()
    {
        var host = Setup.Powered();
        Array.Fill(host.Api.Flash, (byte)0x00);

        host.Erase();

        Assert.True(host.Api.Flash.All(b => b == 0xFF));
    }

    [Fact]
    public void ProgramWritesBank1AndBank2AtTheirAddresses()
    {
        var host = Setup.Powered();
        var image = Setup.Image(0x20_0000 + 0x1000);

        host.Program(image);

        // Image offsets map straight to flash offsets: the first 0x1000 bytes land at 0 and the
        // last 0x1000 at 0x20_0000; bytes in between go unchecked.
        Assert.Equal(image[..0x1000], host.Api.Flash[..0x1000]);
        Assert.Equal(image[0x20_0000..], host.Api.Flash[0x20_0000..(0x20_0000 + 0x1000)]);
    }

    [Fact]
    public void VerifyPassesOnProgrammedDataAndNamesTheFirstDifference()
    {
        var host = Setup.Powered();
        var image = Setup.Image(0x2000);
        host.Program(image);

        host.Verify(image);

        // Flipping byte 0x1235 changes the word at offset 0x1234, so the error names 0x0800_0000 +
        // 0x1234 = 0x08001234.
        image[0x1235] ^= 0xFF;
        var error = Assert.Throws<ViperException>(() => host.Verify(image));
        Assert.Equal(ErrorCodes.SWD_ERROR_WRITE, error.ErrorCode);
        Assert.Contains("Address:0x08001234", error.Message);
    }

    [Fact]
    public void ReadReturnsBothBanksOverSeveralTransfers()
    {
        var host = Setup.Powered();
        var image = Setup.Image(host.Api.Flash.Length);
        image.CopyTo(host.Api.Flash, 0);

        Assert.True(image.AsSpan().SequenceEqual(host.Read()));
    }

    [Fact]
    public void BlankCheckPassesAfterEraseAndFindsTheFirstProgrammedByte()
    {
        var host = Setup.Powered();
        host.Erase();
        Assert.Equal(-1, host.BlankCheck());

        // All 0xFF except byte 0x20_0010, so only that byte is left non-blank and the check
        // reports 0x0800_0000 + 0x20_0010.
        var image = Enumerable.Repeat((byte)0xFF, 0x20_0011).ToArray();
        image[0x20_0010] = 0x00;
        host.Program(image);

        Assert.Equal(0x0820_0010, host.BlankCheck());
    }

    [Fact]
    public void DeviceInfoRunsTheIdCheckAndReportsTheUniqueId()
    {
        var host = PoweredWithUniqueId();

        var queue = host.Driver.ConstructOperationQueue(ExecutionFlowType.PretestOnly, new[] { 0, 1 });
        Assert.Equal(new[] { DriverOperationType.Pre, DriverOperationType.GetDeviceInfo }, queue.Select(operation => operation.Type));

        // The id words appear lowest byte first: 0x1122_3344 shows as 44 33 22 11.
        Assert.Contains("\" 44 33 22 11 88 77 66 55 CC BB AA 99\"", host.Info());
    }
}
