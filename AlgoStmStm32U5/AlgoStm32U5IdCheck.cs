using System.Collections.ObjectModel;
using AlgoBase;
using AlgoSwd;
using DataIO.Logger;
using ViperExceptions;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;
using static AlgoSwdDesignStmStm32U5.AlgoSwdDesignStm32U5;

namespace AlgoStmStm32U5
{
    /// <summary>
    /// Check the Algo mode id during boot up.
    /// </summary>
    [Serializable]
    public class AlgoStm32U5IdCheck : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        /// <summary>
        /// This mask is not used by Run, which uses its own local masks.
        /// </summary>
        protected static readonly uint DI_PART_MASK = 0x3F3FFFFF;
        protected static readonly uint DI_FLASH_SIZE_MASK = 0xFFFF;
        private readonly VhdlMB3_V03Api _api;
        private AlgoStm32U5Parameters _params;
        private AlgoStm32U5Data _swdData;


        [Configurable("Check REV_ID - Enable:", ConfigurationAccess.RW, "check box if you want to check also the REV_ID")]
        public bool CheckRevId { get; set; }

        [Configurable("REV_ID", ConfigurationAccess.RW, "Set the REV_ID for verification", ConfigurationPresentation.Decimal)]
        [DependentConfigurable("Check REV_ID - Enable:", Condition.IsChecked, true)]
        public ushort McuRefId { get; set; }

        public AlgoStm32U5IdCheck(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameter, AlgoStm32U5Data swdStm32U5Data)
        {
            _api = api;
            _params = parameter;
            _swdData = swdStm32U5Data;

            CheckRevId = false;
            McuRefId = 0;
        }

        private bool _enabled = true;

        public void Run()
        {
            // This selects access port 0 before anything else touches the debug link.
            _swdData.setAP(0);

            uint temp = 0;

            //First, we need to initialize the memory set the the MB instructions.
            MicroBlazeHandler.LoadByteCode(_params.AlgoSwdDesign32U5, _api);

            //Next, we need to perform an initial handshake with the byte code.
            HandshakeWithMbCodeAtStartup();

            // Writing 0 to the command word after the handshake is followed by a 10 ms pause
            // before the SWD connect, which gives the byte code time to act.
            _api.MBWriteMemory(0, MbRegister.MB_COMMAND_WORD, false);
            Thread.Sleep(10);

            // ConnectSwd and EnterDebugMode return true on failure.
            if (_swdData.ConnectSwd())
            {
                throw new ViperException(ErrorCodes.SWD_ERROR, " Error in ConnectSwd() ");
            }

            if (_swdData.EnterDebugMode())
            {
                throw new ViperException(ErrorCodes.SWD_ERROR, " Error in EnterDebugMode() ");
            }
            // By default only the 12-bit DEV_ID is compared.
            uint di_part_mask = 0xFFF;
            uint mcuID = _params.McuId;
            string mcuIdErrorText = " MCUID: DEV_ID Error - Expected:";

            if (CheckRevId)
            {
                // With the revision check on, bits 16 to 31 are also compared. For example, McuId
                // 0x482 with REV_ID 0x2001 expects 0x20010482. Bits 12 to 15 stay masked out.
                di_part_mask = 0xffff0fff;
                // McuRefId is shifted left by 16 before the cast, so the whole ushort lands in the
                // upper half.
                mcuID = mcuID + (uint)(McuRefId << 16);
                mcuIdErrorText = " MCUID: DEV_ID or REV_ID Error - Expected:";
            }

            // SWD_CompareMemSet returns true on a mismatch, and so does every comparison below.
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(0xE0044000, mcuID, di_part_mask, 0) == true)
            {
                throw new ViperException(ErrorCodes.SWD_ERROR_COMPARE, String.Format("{0} 0x{1:X8}", mcuIdErrorText, mcuID));
            }
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(0x0BFA07A0, _params.McuFlashSize, AlgoStm32U5IdCheck.DI_FLASH_SIZE_MASK, 0) == true)
            {
                throw new ViperException(ErrorCodes.SWD_ERROR_COMPARE, String.Format(" MCUID Error, Expected 0x{0:X8}", _params.McuFlashSize));
            }
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(0x0BFA0500, _params.McuPackageData, 0x1F, 0) == true)
            {
                throw new ViperException(ErrorCodes.SWD_ERROR_COMPARE, String.Format(" MCU Package Data Error, Expected 0x{0:X8}", _params.McuPackageData));
            }

            // The same temp variable is reused for all three reads. Each value is copied into Ref
            // before the next read overwrites it.
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref temp, 0x0BFA0700, "DEV_UNIQUE_IDR 1", false); // Device Unique ID
            _swdData.Ref.UniqueOne = temp;
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref temp, 0x0BFA0704, "DEV_UNIQUE_IDR 2", false); // Device Unique ID
            _swdData.Ref.UniqueTwo = temp;
            _params.AlgoSwdDesign32U5.SWD_ReadMemSet(ref temp, 0x0BFA0708, "DEV_UNIQUE_IDR 3", false); // Device Unique ID
            _swdData.Ref.UniqueThree = temp;

            // The clock is raised only after the identity checks pass, so a wrong chip is rejected
            // at the starting speed.
            if (_swdData.IncreaseCpuClock())
            {
                throw new ViperException(ErrorCodes.SWD_ERROR, " Failed to update clock speed. ");
            }

        }

        /// <summary>
        /// This is a two-step handshake with up to 10 polls for each reply. There is no delay
        /// between polls, so the timeout depends on link speed.
        /// </summary>
        private void HandshakeWithMbCodeAtStartup()
        {
            // This first read of the data word is overwritten before it is tested.
            uint val = _api.MBReadMemory(MbRegister.MB_DATA, false);

            for (int trys = 0; trys < 10; trys++)
            {
                val = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (val == MbRegister.HS_CODE1)
                {
                    break;
                }
            }

            if (val != MbRegister.HS_CODE1)
            {
                throw new ViperException(ErrorCodes.MbByteCode, " MB - ByteCode did not start up. ");
            }
            // Writing command 15 is sent only after the start-up signature is seen. The reply is
            // then awaited on the same status word.
            _api.MBWriteMemory(15, MbRegister.MB_COMMAND_WORD, false);

            // Read until the response.
            for (int trys = 0; trys < 10; trys++)
            {
                val = _api.MBReadMemory(MbRegister.MB_STATUS_WORD, false);
                if (val == MbRegister.HS_CODE2)
                {
                    break;
                }
            }

            if (val != MbRegister.HS_CODE2)
            {
                throw new ViperException(ErrorCodes.MbByteCode, " MB - ByteCode did not react to first initial handshake. ");
            }
        }


        /// <summary>
        /// Valiate function
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        /// <summary>
        /// Is op optional?
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Is op enabled?
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// Name of the operation.
        /// </summary>
        public string Name
        {
            get { return "ID Check"; }
        }

        /// <summary>
        /// Set the modification pin.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        /// <summary>
        /// Test operation.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Get method (required by the interface)
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Put method.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Get method (required by the interface)
        /// </summary>
        /// <param name="msg">dummy parameter</param>
        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
