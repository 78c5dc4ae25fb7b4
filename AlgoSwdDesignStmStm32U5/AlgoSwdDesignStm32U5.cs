/*
 * Drives SWD operations through a command mailbox in the memory reached by `_api.MBReadMemory` and
 * `MBWriteMemory`. Each operation writes its arguments into fixed parameter registers, then writes
 * a code from `MbCommands` into the command word, then polls the status word until a result or a
 * poll limit. Single-word and memset operations share `WaitCommandExecution`; the block, core and
 * DMA operations run their own loops with their own limits and sleeps. Methods returning bool give
 * true on failure, and those returning `MbApiResponse` set `Fail` and a message. DMA writes and
 * verifies only start the command, and `SWD_WaitBlockDma` polls for their outcome.
 */
using System;
using System.Threading;
using AlgoBase;
using AlgoPhy;
using DataIO.Logger;
using AlgoSwdDesignStmStm32U5.Properties;

namespace AlgoSwdDesignStmStm32U5
{
    /// <summary>
    /// Holds no state of its own beyond the injected API, so every call goes straight to the
    /// mailbox registers. Calls must not overlap, since all operations share the same command,
    /// status and parameter words.
    /// </summary>
    public class AlgoSwdDesignStm32U5 : IMicroBlaze
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private readonly VhdlMB3_V03Api _api;
        public AlgoSwdDesignStm32U5(VhdlMB3_V03Api api)
        {
            _api = api;
        }

        /// <summary>
        /// Returns the byte array stored in the project resources; nothing else in this class reads
        /// it.
        /// </summary>
        public byte[] GetByteCode()
        {
            return Resources.SdkSwdDesignStm32U5;
        }

        /// <summary>
        /// Codes written to `MB_COMMAND_WORD`; writing one starts that operation with whatever
        /// parameters were written just before.
        /// </summary>
        private class MbCommands
        {
            public const uint SWD_WRITE = 1;
            public const uint SWD_READ = 2;
            public const uint SWD_COMPARE = 3;
            public const uint SWD_WRITE_BLK = 4;
            public const uint SWD_READ_BLK = 5;
            public const uint SWD_COMPARE_BLK = 6;
            public const uint SWD_WRITE_MEMSET = 7;
            public const uint SWD_READ_MEMSET = 8;
            public const uint SWD_COMPARE_MEMSET = 9;
            public const uint SWD_WRITE_CORE = 10;
            public const uint SWD_READ_CORE = 11;
            public const uint SWD_COMPARE_CORE = 12;
            public const uint SWD_WRITE_BLK_DBL = 13;
            public const uint SWD_DELAY = 14;
            public const uint SWD_INIT = 16;
            public const uint SWD_SET_SWD_CLK_SPEED = 17;
            public const uint SWD_Verify_DMA = 32;
            public const uint SWD_Write_DMA = 33;
            public const uint SWD_Read_DMA = 34;
        }

        /// <summary>
        /// Byte addresses of the mailbox words, four bytes apart. `PARAM_*` carry inputs, and
        /// `STATUS_*` carry failure details that the verify and DMA paths read back after a status
        /// of 1.
        /// </summary>
        public class MbRegister
        {
            public const uint MB_STATUS_WORD = 0x0000;
            public const uint MB_COMMAND_WORD = 0x0004;
            public const uint MB_DATA_LENGTH = 0x0008;
            public const uint MB_ADDRESS = 0x000C;
            public const uint MB_DATA = 0x0010;
            public const uint MB_SR_REG = 0x0014;
            public const uint MB_CR_REG = 0x0018;
            public const uint MB_WDOG_REG = 0x001C;
            public const uint MB_SWD_CLK_SPEED = 0x0020;
            public const uint MB_PARAM_A = 0x0030;
            public const uint MB_PARAM_B = 0x0034;
            public const uint MB_PARAM_C = 0x0038;
            public const uint MB_PARAM_D = 0x003C;
            public const uint MB_PARAM_E = 0x0040;
            public const uint MB_PARAM_F = 0x0044;
            public const uint MB_STATUS_A = 0x50;
            public const uint MB_STATUS_B = 0x54;
            public const uint MB_STATUS_C = 0x58;
            public const uint MB_STATUS_D = 0x5C;
            public const uint MB_STATUS_E = 0x60;
            public const uint MB_STATUS_F = 0x64;
            public const uint MB_STATUS_G = 0x68;
            public const uint MB_STATUS_H = 0x6C;

            public const uint HS_CODE1 = 0x120055AA;
            public const uint HS_CODE2 = 0x6700AA55;
         
        }
        /// <summary>
        /// Address of the word buffer used by `SWD_ReadBlock` and `SWD_VerifyBlock`. Word `n` of a
        /// block lives at this address plus `4*n`, matching the byte offset.
        /// </summary>
        private static uint _mbBufferAddress = 0x100;

        /// <summary>
        /// Waits in two phases and returns the last value read, with 0 meaning success to every
        /// caller. The first phase polls the command word up to 100 times without sleeping, waiting
        /// for it to clear as a sign the command was taken. If it never clears, the command value
        /// itself is returned, which callers treat as failure.
        /// </summary>
        private uint WaitCommandExecution()
        {
            var status = 1u;
            for (var i = 0; i < 100; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_COMMAND_WORD);
                if (status == 0)
                {
                    break;
                }
            }

            if (status != 0)
            {
                Logger.Info(" !!! WaitCommandExecution - MB did not reset the CMD:{0:X} !!! ", status);
                return status;
            }

            // The second phase stops on status 0, 1 or 2. The first 101 polls (i = 0..100) run
            // without a pause, then each later poll sleeps 1 ms, so a stuck status gives up after
            // roughly 9.9 s and returns that status.
            for (var i = 0; i < 10000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0 || status == 1 || status == 2)
                {
                    break;
                }
                if (i > 100) // not the first 100 time.. to speed-up tests..
                {
                    Thread.Sleep(1);
                }
             }
            return status;
        }

        /// <summary>
        /// Writes the value directly, without issuing a command or waiting.
        /// </summary>
        public void SetWdogRegsiter(uint value)
        {
            _api.MBWriteMemory(value, MbRegister.MB_WDOG_REG, false);
        }

        /// <summary>
        /// The speed is placed in its register before the command word is written, so the command
        /// sees the new value. Returns the raw `WaitCommandExecution` status.
        /// </summary>
        public uint SetSwdClockSpeed(uint value)
        {

            _api.MBWriteMemory(value, MbRegister.MB_SWD_CLK_SPEED, false);
            _api.MBWriteMemory(MbCommands.SWD_SET_SWD_CLK_SPEED, MbRegister.MB_COMMAND_WORD, false);
            return WaitCommandExecution();
        }

        /// <summary>
        /// Clears the watchdog register to 0 before issuing `SWD_INIT`, then returns the raw wait
        /// status.
        /// </summary>
        public uint SwitchJtagToSwd()
        {
            _api.MBWriteMemory(0, MbRegister.MB_WDOG_REG, false);
            _api.MBWriteMemory(MbCommands.SWD_INIT, MbRegister.MB_COMMAND_WORD, false);
            return WaitCommandExecution();
        }

        /// <summary>
        /// `PARAM_A` carries the clock count and `PARAM_B` the microsecond delay. Returns the raw
        /// status rather than a bool.
        /// </summary>
        public uint SWD_Delay(uint clocks, uint usDelay)
        {
            _api.MBWriteMemory(clocks, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(usDelay, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.SWD_DELAY, MbRegister.MB_COMMAND_WORD, false);
            return WaitCommandExecution();
        }

        /// <summary>
        /// `pReadData32` is loaded from `MB_DATA` even when the status shows failure, so callers
        /// must check the return value (true = failed) before trusting it.
        /// </summary>
        public bool SWD_Read32(uint reqPacket, ref uint pReadData32, bool debug = false)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD, false);
            var status = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            if (debug)
            {
                Logger.Info("SWD_Read32 - Status:{0:X} - Send CMD:0x{1:X8} - Return Value:{2:X8} ", status, reqPacket,
                    pReadData32);
            }
            return status != 0;
        }

        /// <summary>
        /// Issues the same `SWD_READ` command as `SWD_Read32` and compares the masked bits. The
        /// result depends only on the data: true when they differ. For example, a read of `0x1234`
        /// with expected `0x1200` and mask `0xFF00` returns false.
        /// </summary>
        public bool SWD_Compare32(uint reqPacket, uint pCompareData32, uint pCompareMask32)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(MbCommands.SWD_READ, MbRegister.MB_COMMAND_WORD, false);
            WaitCommandExecution();
            var ret = _api.MBReadMemory(MbRegister.MB_DATA);
            return (ret & pCompareMask32) != (pCompareData32 & pCompareMask32);
        }

        /// <summary>
        /// Request in `PARAM_A`, data in `PARAM_B`. Returns true when the wait ends with a nonzero
        /// status.
        /// </summary>
        public bool SWD_Write32(uint reqPacket, uint dataPacket)
        {
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(dataPacket, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.SWD_WRITE, MbRegister.MB_COMMAND_WORD, false);
            var status = WaitCommandExecution();
            return status != 0;
        }

        /// <summary>
        /// Polls only the status word, up to 100 times with 1 ms sleeps. The buffer is read back
        /// afterwards whatever the status, so its contents are meaningful only when false is
        /// returned.
        /// </summary>
        public bool SWD_ReadBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            uint status = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);
            _api.MBWriteMemory(MbCommands.SWD_READ_BLK, MbRegister.MB_COMMAND_WORD, false);
            for (var i = 0; i < 100; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            // Each pass consumes one 32-bit word and advances `i` by four in total, so `length`
            // should be a multiple of four and `buffer` must hold `length` bytes from `offset`.
            // Bytes are stored low byte first: a word `0x12345678` becomes 78 56 34 12. With
            // length 8, passes start at `i = 0` and `i = 4`, reading buffer addresses `0x100` and
            // `0x104`.
            for (uint i = 0; i < length; i++)
            {
                var data = _api.MBReadMemory(_mbBufferAddress + i);
                buffer[offset + i] = (byte)(data);
                i++;
                buffer[offset + i] = (byte)(data >> 8);
                i++;
                buffer[offset + i] = (byte)(data >> 16);
                i++;
                buffer[offset + i] = (byte)(data >> 24);
            }

            return status != 0;
        }

        public MbApiResponse SWD_VerifyBlock(uint reqPacket, byte[] buffer, uint offset, uint length)
        {
            var ret = new MbApiResponse();
            uint status = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);

            _api.MBWriteMemory(_mbBufferAddress, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);
            // Packs four buffer bytes per word, low byte first, before issuing the compare. The
            // word is written at `_mbBufferAddress + i - 3` because `i` has already advanced to
            // the word's last byte: for the first word `i` is 3, giving `0x100`.
            uint i;
            for (i = 0; i < length; i++)
            {
                uint value = buffer[offset + i];
                i++;
                value += (uint)buffer[offset + i] << 8;
                i++;
                value += (uint)buffer[offset + i] << 16;
                i++;
                value += (uint)buffer[offset + i] << 24;
                _api.MBWriteMemory(value, _mbBufferAddress + i - 3, false);
            }
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_BLK, MbRegister.MB_COMMAND_WORD, false);
            // Up to 100 polls with 1 ms sleeps. Status 1 means a mismatch, reported from
            // `STATUS_B` (expected), `STATUS_A` (actual) and `STATUS_C` (address). Status 0 leaves
            // the response as first constructed.
            for (var j = 0; j < 100; j++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0)
                {
                    break;
                }
                if (status == 1)
                {
                    var expected = _api.MBReadMemory(MbRegister.MB_STATUS_B);
                    var actual = _api.MBReadMemory(MbRegister.MB_STATUS_A);
                    var address = _api.MBReadMemory(MbRegister.MB_STATUS_C);
                    ret.ResponseString = string.Format("Verify Fail - Expected:0x{0:X8}, Actual:0x{1:X8}, Address:0x{2:X8}",
                        expected, actual, address);
                    ret.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }
            // A status above 1 after the loop means the compare did not finish in time.
            if (status > 1)
            {
                ret.ResponseString = string.Format("Verify TimeOut Fail - Value:0x{0:X}", status);
                ret.Fail = true;
            }
            return ret;
        }

        /// <summary>
        /// Only starts the compare and returns at once with `Fail` false. `SWD_WaitBlockDma` must
        /// then be called to learn whether it passed.
        /// </summary>
        public MbApiResponse SWD_StartVerifyBlockDma(uint startAddress, uint length)
        {
            var ret = new MbApiResponse();
            ret.Fail = false;
            ret.ResponseString = "Verify operation in progress";
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);
            _api.MBWriteMemory(MbCommands.SWD_Verify_DMA, MbRegister.MB_COMMAND_WORD, false);
            return ret;
        }

        /// <summary>
        /// Loads the address, length, `SR`/`CR` values, CSW value and delay before the command
        /// word, because writing the command starts the transfer. Returns immediately; completion
        /// comes from `SWD_WaitBlockDma`.
        /// </summary>
        public MbApiResponse SWD_StartWriteBlockDma(uint SrReg, uint CrReg, uint startAddress, uint length, uint cswValue, uint delayValue)
        {
            var ret = new MbApiResponse();
            ret.Fail = false;
            ret.ResponseString = "Write operation in progress";

            // Start Write
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);
            _api.MBWriteMemory(SrReg, MbRegister.MB_SR_REG, false);
            _api.MBWriteMemory(CrReg, MbRegister.MB_CR_REG, false);
            _api.MBWriteMemory(cswValue, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(delayValue, MbRegister.MB_PARAM_B, false);

            _api.MBWriteMemory(MbCommands.SWD_Write_DMA, MbRegister.MB_COMMAND_WORD, false);

            return ret;
        }

        /// <summary>
        /// `Fail` starts true and is cleared only when a status of 0 is read, so running out of
        /// polls can never report success. Polls up to 1000 times with 10 ms sleeps, about 10 s in
        /// all.
        /// </summary>
        public MbApiResponse SWD_WaitBlockDma(uint startAddress, uint length)
        {
            uint status = 0;
            var ret = new MbApiResponse
            {
                Fail = true,
                ResponseString = "DMA Operation in Progress"
            };
            for (var i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0)
                {
                    ret.ResponseString = "pass";
                    ret.Fail = false;
                    break;
                }
                // Status 1 is a reported failure; `STATUS_D` adds the mask to the expected, actual
                // and address values.
                if (status == 1)
                {
                    var expected = _api.MBReadMemory(MbRegister.MB_STATUS_B);
                    var actual = _api.MBReadMemory(MbRegister.MB_STATUS_A);
                    var address = _api.MBReadMemory(MbRegister.MB_STATUS_C);
                    var mask = _api.MBReadMemory(MbRegister.MB_STATUS_D);
                    ret.ResponseString = string.Format("DMA Operation Fail - Expected:0x{0:X8}, Actual:0x{1:X8}, Address:0x{2:X8}, Mask:0x{3:X8}",
                        expected, actual, address, mask);
                    ret.Fail = true;
                    break;
                }
                Thread.Sleep(10);
            }

            // A status above 1 after the loop means the operation was still running when polling
            // stopped. The same status registers are read so the message shows their current
            // contents.
            if (status > 1)
            {
                var expected = _api.MBReadMemory(MbRegister.MB_STATUS_B);
                var actual = _api.MBReadMemory(MbRegister.MB_STATUS_A);
                var address = _api.MBReadMemory(MbRegister.MB_STATUS_C);
                var mask = _api.MBReadMemory(MbRegister.MB_STATUS_D);
                ret.ResponseString = string.Format("Verify TimeOut Fail - Expected:0x{0:X8}, Actual:0x{1:X8}, Address:0x{2:X8}, Mask:0x{3:X}",
                    expected, actual, address, mask);
                ret.Fail = true;
            }

            return ret;
        }

        /// <summary>
        /// The command word is written before `StartReadDmaTransfer` so the device side begins the
        /// read that the DMA transfer then receives into `data`. `length` is cast to uint for the
        /// register and passed unchanged to the transfer.
        /// </summary>
        public MbApiResponse SWD_ReadBlockDma(uint startAddress, int length, byte[] data)
        {
            uint status = 0;
            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} ", startAddress, length);
            var ret = new MbApiResponse()
            {
                Fail = false,
                ResponseString = "Read operation in progress"
            };
            _api.MBWriteMemory(startAddress, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory((uint)length, MbRegister.MB_DATA_LENGTH, false);
            _api.MBWriteMemory(MbCommands.SWD_Read_DMA, MbRegister.MB_COMMAND_WORD, false);

            _api.StartReadDmaTransfer(data, length);

            // Up to 2000 polls with 1 ms sleeps, logging every status read. Status 0 passes,
            // status 1 fails, and anything else left after the loop is reported as a timeout.
            for (var i = 0; i < 2000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                Logger.Info("SWD_ReadBlockDma - Status Value: {0:X} ", status);
                if (status == 0)
                {
                    ret.ResponseString = "pass";
                    ret.Fail = false;
                    break;
                }
                if (status == 1)
                {
                    ret.ResponseString = "Read Fail";
                    ret.Fail = true;
                    break;
                }
                Thread.Sleep(1);
            }

            if (status > 1)
            {
                ret.ResponseString = string.Format("Read TimeOut Fail - Value:0x{0:X}", status);
                ret.Fail = true;
            }

            Logger.Info("SWD_ReadBlockDma - Start Address:{0:X} - Length :0x{1:X} - Return from  ", startAddress, length);

            return ret;
        }

        /// <summary>
        /// Same as `SWD_WriteBlock`, but issues `SWD_WRITE_BLK_DBL` instead of `SWD_WRITE_BLK`.
        /// </summary>
        public bool SWD_WriteBlockDouble(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay)
        {
            return SWD_WriteBlockMethod(reqPacket, buffer, offset, length, progDelay, true);
        }

        public bool SWD_WriteBlock(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay)
        {
            return SWD_WriteBlockMethod(reqPacket, buffer, offset, length, progDelay, false);
        }

        /// <summary>
        /// Stages the data at fixed word address `0x3000`, not `_mbBufferAddress`, and writes that
        /// address into `MB_ADDRESS`. Each word is written at `0x3000` plus its byte offset, low
        /// byte first, so `length` must be a multiple of four within `buffer`.
        /// </summary>
        private bool SWD_WriteBlockMethod(uint reqPacket, byte[] buffer, uint offset, uint length, uint progDelay, bool writeDouble)
        {
            uint status = 1;
            _api.MBWriteMemory(reqPacket, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(progDelay, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(0x3000, MbRegister.MB_ADDRESS, false);
            _api.MBWriteMemory(length, MbRegister.MB_DATA_LENGTH, false);
            for (var i = 0u; i < length; i += 4u)
            {
                uint value = buffer[offset + i];
                value += (uint)buffer[offset + i + 1] << 8;
                value += (uint)buffer[offset + i + 2] << 16;
                value += (uint)buffer[offset + i + 3] << 24;
                _api.MBWriteMemory(value, 0x3000u + i, false);
            }
            _api.MBWriteMemory(writeDouble ? MbCommands.SWD_WRITE_BLK_DBL : MbCommands.SWD_WRITE_BLK, MbRegister.MB_COMMAND_WORD, false);

            // Up to 1000 polls with 10 ms sleeps. Any nonzero status at the end, including a
            // reported failure, returns true.
            for (var i = 0; i < 1000; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (status == 0)
                {
                    break;
                }
                Thread.Sleep(10);
            }

            return status != 0;
        }

        /// <summary>
        /// Address goes in `PARAM_A`, and the value comes back in `MB_DATA`, which is copied even
        /// on failure. `str` is used only in the debug log line.
        /// </summary>
        public bool SWD_ReadMemSet(ref uint pReadData32, uint address, string str = "", bool debugLog = false)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(MbCommands.SWD_READ_MEMSET, MbRegister.MB_COMMAND_WORD, false);
            var status = WaitCommandExecution();
            pReadData32 = _api.MBReadMemory(MbRegister.MB_DATA);
            if (debugLog)
            {
                Logger.Info(" Status:{0:X} - Read MemSet - Address:0x{1:X8} - Return Value:{2:X8} - {3} ", status,
                    address, pReadData32, str);
            }
            return status != 0;
        }

        /// <summary>
        /// Address in `PARAM_A`, value in `PARAM_B`. Returns true when the wait status is nonzero.
        /// </summary>
        public bool SWD_WriteMemSet(uint address, uint data)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_MEMSET, MbRegister.MB_COMMAND_WORD, false);
            var status = WaitCommandExecution();
            return status != 0;
        }

        /// <summary>
        /// `maxRetries` is passed through `PARAM_D` to the device side; this method itself waits
        /// once. A nonzero wait status is logged and returns true without comparing. Otherwise the
        /// result is true only when the masked expected and returned values differ.
        /// </summary>
        public bool SWD_CompareMemSet(uint address, uint expected, uint mask, uint maxRetries = 0)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_C, false);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_D, false);
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_MEMSET, MbRegister.MB_COMMAND_WORD, false);
            var status = WaitCommandExecution();
            var result = _api.MBReadMemory(MbRegister.MB_DATA);

            if (status != 0)
            {
                Logger.Info(" Status:{0:X} - Compare MemSet - FAILED - Return Value:{1:X8} - Expected:0x{2:X8} - Mask:0x{3:X8}", status, result, expected, mask);
                return true;
            }
            return !((expected & mask) == (result & mask));
        }

        /// <summary>
        /// Uses its own wait instead of `WaitCommandExecution`: up to 100 polls of the status word
        /// with 1 ms sleeps, without the command-word phase. Returns true if the status never
        /// reached 0.
        /// </summary>
        public bool SWD_WriteCore(uint address, uint coreReg, uint data)
        {
            uint status = 1;
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(data, MbRegister.MB_PARAM_C, false);
            _api.MBWriteMemory(MbCommands.SWD_WRITE_CORE, MbRegister.MB_COMMAND_WORD, false);
            for (var i = 0; i < 100; i++)
            {
                status = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (status == 0)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            return status != 0;
        }

        /// <summary>
        /// The status polling only delays the read; its value is not used, so the result comes
        /// solely from comparing masked `expected` against `MB_DATA`. True means they differ.
        /// </summary>
        public bool SWD_CompareCore(uint address, uint coreReg, uint expected, uint mask, uint maxRetries = 0)
        {
            _api.MBWriteMemory(address, MbRegister.MB_PARAM_A, false);
            _api.MBWriteMemory(coreReg, MbRegister.MB_PARAM_B, false);
            _api.MBWriteMemory(expected, MbRegister.MB_PARAM_C, false);
            _api.MBWriteMemory(mask, MbRegister.MB_PARAM_D, false);
            _api.MBWriteMemory(maxRetries, MbRegister.MB_PARAM_E, false);
            _api.MBWriteMemory(MbCommands.SWD_COMPARE_CORE, MbRegister.MB_COMMAND_WORD, false);
            for (var i = 0; i < 100; i++)
            {
                var value = _api.MBReadMemory(MbRegister.MB_STATUS_WORD);
                if (value == 0)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            var result = _api.MBReadMemory(MbRegister.MB_DATA);
            return (expected & mask) != (result & mask);
        }
    }
}
