/*
 * Calls the SWD command object from a powered host's driver parameters directly. Writes, reads and
 * compares return false on success and true on failure, and block transfers go through TAR and
 * DRW.
 */
using AlgoSwd;
using AlgoSwdDesignStmStm32U5;
using static AlgoSwd.SwdRegisterBits;

// The soft processor's command API (001), called as the driver calls it.
public class LibraryTests
{
    private static AlgoSwdDesignStm32U5 Library(out AlgoStmStm32U5.AlgoStm32U5Parameters parameters)
    {
        parameters = Setup.Powered().Driver.Stm32U5Parameters;
        return parameters.AlgoSwdDesign32U5;
    }

    [Fact]
    public void ByteCodeIsTheEmbeddedImage()
    {
        Assert.Equal(File.ReadAllBytes("SdkSwdDesignStm32U5.bin"), Library(out _).GetByteCode());
    }

    [Fact]
    public void StagedBlockWriteReadAndVerifyGoThroughTarAndDrw()
    {
        var swd = Library(out var parameters);
        var data = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
        // CSW gets 32-bit accesses with address increment on top of the driver's initial value, so
        // one TAR write serves a whole block.
        Assert.False(swd.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, parameters.ApCswInitValue | SWD_AP_CSW_32BIT | SWD_AP_CSW_ADDRINC));

        swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x2000_0000);
        Assert.False(swd.SWD_WriteBlock(SwdCommand.SWD_AP_DRW_WR, data, 0, 16, 0));

        var read = new byte[16];
        // TAR is written again before each block so read and verify start where the write started.
        swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x2000_0000);
        Assert.False(swd.SWD_ReadBlock(SwdCommand.SWD_AP_DRW_RD, read, 0, 16));
        Assert.Equal(data, read);

        swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x2000_0000);
        Assert.False(swd.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, data, 0, 16).Fail);
        data[5] ^= 0xFF;
        swd.SWD_Write32(SwdCommand.SWD_AP_TAR_WR, 0x2000_0000);
        var response = swd.SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, data, 0, 16);
        Assert.True(response.Fail);
        // Flipping data[5] changes the word at offset 4, so the reported address is 0x2000_0000 +
        // 4.
        Assert.Contains("Address:0x20000004", response.ResponseString);

        Assert.True(new AlgoSwdDesignStm32U5(new ProcessorStillComparing()).SWD_VerifyBlock(SwdCommand.SWD_AP_DRW_RD, data, 0, 16).Fail);
    }

    // Takes the block compare command but never finishes it: the status word stays busy.
    private class ProcessorStillComparing : AlgoPhy.VhdlMB3_V03Api
    {
        public override void MBWriteMemory(uint value, uint address, bool debug)
        {
            // Only the write of 6 to address 0x04 is replaced, by a write of 3 to address 0x00;
            // every other write reaches the base model unchanged.
            if (address == 0x04 && value == 6)
                base.MBWriteMemory(3, 0x00, debug);
            else
                base.MBWriteMemory(value, address, debug);
        }
    }

    [Fact]
    public void CoreRegisterWrittenComparesEqual()
    {
        var swd = Library(out var parameters);

        Assert.False(swd.SWD_WriteCore(parameters.NvicBaseAddress, CORTEXMX_WR_XPSR, XPSR_THUMB_BIT));

        Assert.False(swd.SWD_CompareCore(parameters.NvicBaseAddress, CORTEXMX_WR_XPSR, XPSR_THUMB_BIT, XPSR_THUMB_BIT));
        // The mask comes last: 0 under the thumb-bit mask differs from what was written, so this
        // fails.
        Assert.True(swd.SWD_CompareCore(parameters.NvicBaseAddress, CORTEXMX_WR_XPSR, 0, XPSR_THUMB_BIT));
    }

    [Fact]
    public void MemoryWordWrittenReadsBackAndComparesUnderItsMask()
    {
        var swd = Library(out _);
        uint value = 0;

        Assert.False(swd.SWD_WriteMemSet(0x2000_0000, 0xCAFE_F00D));

        Assert.False(swd.SWD_ReadMemSet(ref value, 0x2000_0000));
        Assert.Equal(0xCAFE_F00Du, value);
        Assert.False(swd.SWD_CompareMemSet(0x2000_0000, 0xCAFE_0000, 0xFFFF_0000));
        // Under 0xFFFF_0000 only 0xCAFE is compared and matches; the full mask also compares
        // 0xF00D with 0x0000 and fails.
        Assert.True(swd.SWD_CompareMemSet(0x2000_0000, 0xCAFE_0000, 0xFFFF_FFFF));
    }
}
