/*
 * Mass-erases the STM32U5 flash as the driver's erase operation. Run unlocks flash and clears
 * error bits through the shared data helper, writes the erase bits, starts the erase and polls for
 * end of operation. It then writes FLASH_CR and clears FLASH_SR_EOP, and each failure is thrown as
 * a ViperException with EraseError. The remaining members give fixed answers: Validate true, Test
 * false and the data methods null.
 */
using AlgoFoundation;
using System;
using System.Collections.ObjectModel;
using AlgoPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoStmStm32U5
{
    [Serializable]
    public class AlgoStm32U5Erase : IRun, IOperation
    {
        private readonly VhdlMB3_V03Api _api;
        private AlgoStm32U5Parameters _params;
        private AlgoStm32U5Data _swdData;
        /// <summary>
        /// Defaults to true; only the Enabled setter changes it.
        /// </summary>
        private bool _enabled = true;

        public AlgoStm32U5Erase(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameter, AlgoStm32U5Data swdData)
        {
            _api = api;
            _params = parameter;
            _swdData = swdData;
        }

        public void Run()
        {
            uint val = 0;

            if (_swdData.UnlockFlashResetErrorBits() == true)
                throw new ViperExceptions.ViperException(ErrorCodes.EraseError, " Failed to unlock the flash... ");

            // The erase bits are written alone first, and START is added in a second write that
            // keeps them set.
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_CR, Stm32U5RegisterValues.FLASH_CR_MER | Stm32U5RegisterValues.FLASH_CR_MER2 | Stm32U5RegisterValues.FLASH_CR_EOPIE);   // mass erase
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_CR, Stm32U5RegisterValues.FLASH_CR_MER | Stm32U5RegisterValues.FLASH_CR_MER2 | Stm32U5RegisterValues.FLASH_CR_EOPIE | Stm32U5RegisterValues.FLASH_CR_START);    // Start mass erase
            System.Threading.Thread.Sleep(100);

            // After a fixed 100 ms pause, FLASH_SR is compared for FLASH_SR_EOP under FLASH_SR_MSK
            // with 100000 as the last argument; a true result is thrown as an erase timeout.
            if (_params.AlgoSwdDesign32U5.SWD_CompareMemSet(Stm32U5Registers.FLASH_SR, Stm32U5RegisterValues.FLASH_SR_EOP, Stm32U5RegisterValues.FLASH_SR_MSK, 100000))
                throw new ViperExceptions.ViperException(ErrorCodes.EraseError, " Exceeded Erase Main Array timeout ... ");

            // val is never read from the device and stays 0, so the masked value written to
            // FLASH_CR is 0.
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_CR, (val & 0xFEFFFFFB));
            _params.AlgoSwdDesign32U5.SWD_WriteMemSet(Stm32U5Registers.FLASH_SR, Stm32U5RegisterValues.FLASH_SR_EOP);          // clear flash_sr
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return true;
        }

        public bool Optional => false;

        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name => "Chip Erase";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        virtual public bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
    }
}
