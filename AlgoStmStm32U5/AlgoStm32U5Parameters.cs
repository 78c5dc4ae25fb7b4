/*
 * Holds the settings read by the flash operations and the ID check. They reach the SWD design
 * through AlgoSwdDesign32U5, and ProgDelay goes to every DMA block write.
 */
using AlgoSwd;
using AlgoSwdDesignStmStm32U5;

//***********************************************************************************
// Description:  Algorithm Parameters
// ***********************************************************************************


namespace AlgoStmStm32U5
{

    [Serializable]
    public class AlgoStm32U5Parameters : SwdParameters
    {
        public AlgoSwdDesignStm32U5 AlgoSwdDesign32U5;
        public uint ProgDelay;

        public uint FlashStartAddressBank2 { get; set; }
        public uint OptionBytesStartAddress { get; set; }
        public uint McuPackageData { get; set; }

        public AlgoStm32U5Parameters()
        {
            // Starts null, so it must be assigned before any operation runs.
            AlgoSwdDesign32U5 = null;
            ProgDelay = 45;
        }
    }

}
