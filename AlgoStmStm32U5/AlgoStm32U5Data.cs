/*
 * Low-level JTAG and SWD steps for reaching an STM32U5 through the MB3_V03 FPGA design: reading
 * the JTAG ID, switching to SWD and powering the debug port, halting the core across a reset,
 * unlocking flash, raising the clocks, and formatting bytes for logs and device info. The
 * constructor only stores the owning driver. Init must then supply the FPGA API and the shared
 * parameter block, since every device method goes through one of them. The bool methods return
 * true from a failed check and false once they reach their end.
 */
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.Logger;
using System;
using System.Diagnostics;
using System.Text;
using static AlgoSwd.SwdRegisterBits;

namespace AlgoStmStm32U5
{
    public class AlgoStm32U5Data
    {
        /// <summary>
        /// Owning driver, set by the one-argument constructor; the parameterless constructor leaves
        /// it null.
        /// </summary>
        public AlgoStm32U5 Ref;

        /// <summary>
        /// Both stay null until Init. ReadJtagId and the EX10 reset pin in EnterDebugMode use _api,
        /// and all SWD traffic goes through _params.AlgoSwdDesign32U5.
        /// </summary>
        private VhdlMB3_V03Api _api;
        private AlgoStm32U5Parameters _params;

        //----------------------------------------------------------------------------
        // * JTAG Utility values
        //----------------------------------------------------------------------------
        public static uint CLKEN1_SET_ADDR => 0x4000D018;
        public static uint CLKEN1_SET_MSC => 0x20000;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        //----------------------------------------------------------------------------
        // * CLASS DECLARATION
        //----------------------------------------------------------------------------
        public AlgoStm32U5Data()
        {
        }

        //----------------------------------------------------------------------------
        // * CLASS CONSTRUCTOR Method
        //----------------------------------------------------------------------------
        public AlgoStm32U5Data(AlgoStm32U5 classRef)
        {
            Ref = classRef;
        }

        //----------------------------------------------------------------------------
        // * Class Init Method
        //----------------------------------------------------------------------------
        public void Init(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameter)
        {
            _api = api;
            _params = parameter;
        }

        //--------------------------------------------------------------------
        //    UnlockFlash
        //--------------------------------------------------------------------  
        public bool UnlockFlashResetErrorBits()
        {
            //unlock sequence
            if (_params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_KEYR, Stm32U5RegisterValues.FLASH_KEY1) == true)
                return true;
            // KEY1 is written before KEY2. Only then is FLASH_CR_LOCK required to read 0,
            // FLASH_SR_ERRBITS written to FLASH_SR and the FLASH_SR_MSK bits required to read 0.
            // The first call returning true ends the method with true, which the erase operation
            // turns into an EraseError.
            if (_params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_KEYR, Stm32U5RegisterValues.FLASH_KEY2) == true)
                return true;

            // Verify that FLASH_CR_LOCK (debloquage)
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(Stm32U5Registers.FLASH_CR, 0, Stm32U5RegisterValues.FLASH_CR_LOCK, 0) == true)
                return true;

            //clear the errors
            if (_params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_SR, Stm32U5RegisterValues.FLASH_SR_ERRBITS) == true)
                return true;

            //verify clear error completed
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(Stm32U5Registers.FLASH_SR, 0, Stm32U5RegisterValues.FLASH_SR_MSK, 0) == true)
                return true;

            return false;
        }

        //--------------------------------------------------------------------
        //    JTAG Read Id
        //--------------------------------------------------------------------      
        public uint ReadJtagId()
        {
            // Prepares the sequencer on pins EX6, EX5, EX9 and EX17 and clears earlier sequences
            // before this one is added.
            _api.Seq_Initialize(1000000, 0, false, "EX6", "EX5", "EX9", "EX17");

            _api.Seq_ClearSequences();
            // Data out is read below at index 2, which in this array is the third frame, the only
            // one with a 32-bit shift length.
            Seq_FrameData[] sequence =
            {
                new Seq_FrameData { DataIn = 0, CtrlIn = 0x00000FFF, ShiftLength = 16 }, // data in / data out
                new Seq_FrameData { DataIn = 0x000000F0, CtrlIn = 0x0000E803, ShiftLength = 18 },  // tap path 
                new Seq_FrameData { DataIn = 0x0, CtrlIn = 0x80000000, ShiftLength = 32 }, 
                new Seq_FrameData { DataIn = 0x0, CtrlIn = 0x00000006, ShiftLength = 6 },
            };

            int sequenceIndex = _api.Seq_AddSequence(sequence);

            // The do-while runs the sequence at least once and stops at the first ID that is
            // neither 0 nor 0xFFFFFFFF. After 500 ms it returns the last value read, which
            // DoEmptySocketTest then treats as an empty socket.
            Stopwatch timeOut = new Stopwatch();
            timeOut.Start();

            uint id;
            do
            {
                _api.Seq_RunSequence(sequenceIndex, true);
                id = _api.Seq_GetDataOut(sequenceIndex, 2);
                if ((id != 0) && (id != 0xffffffff))
                {
                    Logger.Info("JTAG - ID = 0x{0:X8}", id);  // unit testing need access to ID
                }

                if ((id != 0) && (id != 0xffffffff))
                {
                    break;
                }
            }
            while (timeOut.ElapsedMilliseconds <= 500);

            return id;
        }

        //--------------------------------------------------------------------
        //    SWD Connection
        //--------------------------------------------------------------------                   
        public bool ConnectSwd()
        {
            // After the switch to SWD, any debug port IDCODE other than 0x0BE12477 ends the method
            // with true before anything is written.
            _params.AlgoSwdDesign32U5.SwitchJtagToSwd();

            uint value = 0;
            _params.AlgoSwdDesign32U5.SWD_Read32(SwdCommand.SWD_DP_IDCODE_RD, ref value);
            if (value != 0x0BE12477)
            {
                Logger.Error(String.Format(" SWD init error: Expected CorteX M0 ID = 0x0BE12477 - from chip:{0:X8} ", value));
                return true;
            }

            // Requests system and debug power-up, and returns true when the compare on the
            // CSYSDBGPWRUP_MSK bits reports failure.
            _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_DP_CTRLSTAT_WR, SWD_DP_CTRLSTAT_CSYSPWRUPREQ | SWD_DP_CTRLSTAT_CDBGPWRUPREQ | SWD_DP_CTRLSTAT_ORUNDETECT);
            if (_params.AlgoSwdDesign32U5.SWD_Compare32(SwdCommand.SWD_DP_CTRLSTAT_RD, SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK, SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK))
            {
                Logger.Error(String.Format(" SWD init error: Expected 0x{0:X8} ", SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK));
                return true;
            }

            // Bank 0xF0 of the access port chosen by setAP holds the IDR. The AP read is posted,
            // so its value comes back through the DP RDBUFF read that follows. An AP_ID mismatch
            // is only logged and the method carries on.
            _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0xF0);
            _params.AlgoSwdDesign32U5.SWD_Read32(SwdCommand.SWD_AP_IDR_RD, ref value);
            _params.AlgoSwdDesign32U5.SWD_Read32(SwdCommand.SWD_DP_RDBUFF_RD, ref value);

            if (value != _params.AP_ID)
            {
                Logger.Error(String.Format(" SWD init error: Expected CorteX APID = 0x{0:X8} - from chip: 0x{1:X8}", _params.AP_ID, value));
            }

            // SELECT goes back to bank 0 so the CSW write reaches that bank's register.
            _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_DP_SELECT_WR, _params.ApSelectInitVal | 0);
            _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SWD_AP_CSW_32BIT);

            // read PID and CPUID: ARM core private peripheral register
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref value, _params.NvicBaseAddress + SwdAddressOffset.CPUID_ADDR_OFFSET);

            // The CPUID read into value is not checked; returning false signals a completed
            // connection.
            return false;
        }

        //--------------------------------------------------------------------
        //    SWD Debug Enable
        //--------------------------------------------------------------------   
        public bool EnterDebugMode()
        {
            // Force Reset to exit from Low Power mode
            _api.SetPin("EX10", false);

            // To avoid IWDG running unsupervised when entering Debug Mode
            _params.IWDGon = false;
            
            // Vector Catch Enable core reset
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, DEMCR_VC_CORERESET);

            // halt Cortex-MX
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, DHCSR_C_DEBUGEN | DHCSR_C_HALT);

            //  reset core
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.AIRCR_ADDR_OFFSET, AIRCR_SYSRESETREQ);

            // Vector catch and halt are written before the AIRCR reset request so the core can
            // stop as it leaves reset; EX10 is held low through this 10 ms wait and released
            // afterwards.
            System.Threading.Thread.Sleep(10);

            // Release Reset
            _api.SetPin("EX10", true);
            System.Threading.Thread.Sleep(1);

            // Returns true when the DHCSR_S_HALT compare reports failure, leaving IWDGon false.
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(_params.NvicBaseAddress + SwdAddressOffset.DHCSR_ADDR_OFFSET, 
                                                            DHCSR_S_HALT, 
                                                            DHCSR_S_HALT))
            {
                Logger.Error(string.Format(" chip is not in HALT status: Expected 0x{0:X8}", DHCSR_S_HALT));
                return true;
            }

            // set Thumb bit > fix HardFault pb ... ??? not set by default on this chip
            _params.AlgoSwdDesign32U5.SWD_WriteCore(_params.NvicBaseAddress, CORTEXMX_WR_XPSR, XPSR_THUMB_BIT);
            _params.AlgoSwdDesign32U5.SWD_CompareCore(_params.NvicBaseAddress, CORTEXMX_WR_XPSR, XPSR_THUMB_BIT, XPSR_THUMB_BIT);

            // clear Vector Catch Enable core reset
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(_params.NvicBaseAddress + SwdAddressOffset.DEMCR_ADDR_OFFSET, 0x00);

            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(0x46020CF4, 0x800000);

            // Run only if IWDG on ...
            // stm32 IWDG registers at address 0x40003000
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(0x4002201C, 0x0100, 0x0100, 1))
            {
                // Reached only when the compare on 0x4002201C with mask 0x0100 returns true. The
                // writes to 0x40003000 and 0x40003004 keep this order, with a 10 ms pause before
                // the final 0xAAAA; after that, SetWdogRegsiter(0x01) is called and IWDGon becomes
                // true.
                _params.AlgoSwdDesign32U5.SWD_WriteMemSet(0x40003000, 0x5555);
                _params.AlgoSwdDesign32U5.SWD_WriteMemSet(0x40003004, 0x0007);

                System.Threading.Thread.Sleep(10);

                _params.AlgoSwdDesign32U5.SWD_WriteMemSet(0x40003000, 0xAAAA);

                Logger.Info(" IWDG is on... ");
                _params.AlgoSwdDesign32U5.SetWdogRegsiter(0x01);
                _params.IWDGon = true;
            }

            return false;
        }

        /// <summary>
        /// Sets bit 0x100 of RCC_CR, ORed into the value just read so other bits are kept, and
        /// returns true when the compare of mask 0x500 (bits 0x100 and 0x400) against 0x500 reports
        /// failure. Only after that is bit 0 of RCC_CFGR1 set and the SWD clock raised to
        /// 12,000,000 Hz, which is 48 MHz divided by 4.
        /// </summary>
        public bool IncreaseCpuClock()
        {
            uint rccCr = 0, rccCfgr1 = 0, rccCfgr2 = 0;

            // read RCC configuration
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref rccCr, Stm32U5Registers.RCC_CR, "1: Read RCC_CR");
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref rccCfgr1, Stm32U5Registers.RCC_CFGR1, "1: Read RCC_CFGR1");
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref rccCfgr2, Stm32U5Registers.RCC_CFGR2, "1: Read RCC_CFGR2");

            // RCC_CR HSIDIV /16 - to reach 48MHz
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.RCC_CR, rccCr | 0x100);
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(Stm32U5Registers.RCC_CR, 0x500, 0x500, 10))
                return true;

            // RCC_CFGR1 = Use HSI as the system clock
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.RCC_CFGR1, rccCfgr1 | 0x1);

            // RSC Config
            _params.AlgoSwdDesign32U5.SetSwdClockSpeed(12000000);        // MCU 48 MHz / 4 = FCLK in Hz

            return false;
        }

        /// <summary>
        /// Puts the AP number in bits 31..24 of the DP SELECT value, and ConnectSwd ORs the bank
        /// into the low byte. So setAP(1) gives 0x01000000, then 0x010000F0 for the IDR read. It
        /// must be called before ConnectSwd to take effect there.
        /// </summary>
        public void setAP(uint ap)
        {
            _params.ApSelectInitVal = ap << 24;
        }

        /// <summary>
        /// Each byte becomes a space and two upper-case hex digits, so {0x0A, 0xFF} gives " 0A FF";
        /// an empty array gives an empty string and a null one throws NullReferenceException.
        /// </summary>
        public string ConvertByteToString(byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte item in buffer)
            {
                sb.Append(String.Format(" {0:X2}", item));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Formats the device unique ID as stored in memory.
        /// </summary>
        /// <param name="one">Low Data</param>
        /// <param name="two">High Data</param>
        /// <param name="three">Reserved Data</param>
        /// <returns>Formatted Device Unique ID</returns>
        public string FormatUniqueId(uint one, uint two, uint three)
        {
            // Each word goes in least significant byte first: one = 0x11223344 fills bytes 0..3
            // with 44 33 22 11, two fills 4..7 and three fills 8..11. The result is 36 characters
            // with a leading space.
            byte[] uniqueId = new byte[12];

            for (int i = 0; i < 4; i++)
            {
                uniqueId[i] = (byte)((one >> (i * 8)) & 0xff);
                uniqueId[i + 4] = (byte)((two >> (i * 8)) & 0xff);
                uniqueId[i + 8] = (byte)((three >> (i * 8)) & 0xff);
            }

            return ConvertByteToString(uniqueId);
        }

        /// <summary>
        /// Unlike ConvertByteToString, the space follows each byte, leaving a trailing space; a
        /// null buffer logs startText alone.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(startText);
            if (buffer != null)
            {
                foreach (byte item in buffer)
                {
                    sb.Append(String.Format("{0:X2} ", item));
                }
            }

            Logger.Info(sb.ToString());
        }

     }
}
