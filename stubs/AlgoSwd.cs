// Stand-in for the programmer framework's SWD driver base (AlgoSwd): the driver settings a host
// reads, the operation lists it runs, and the ARM-defined SWD request bytes and debug register bits.
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoSwd
{
    public abstract class AlgoSwd
    {
        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public VoltageLevels IoVoltageLevels { get; set; }
        public int AlgoTypeVersion { get; set; }
        public int Version { get; set; }
        public int AlgoFlavor { get; set; }
        public int DeviceId { get; set; }
        public long DriverId { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<string> AdapterIds { get; set; }
        public long PageSize { get; set; }
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public JobProcess JobProcessEnum { get; set; }
        public JobBceProcessErase JobBceProcessEnum { get; set; }

        /// <summary>
        /// The programmer hardware the host hands to the driver before Init.
        /// </summary>
        public FpgaDesign FpgaApi { get; set; }
        public VhdlMB3_V03Api FpgaApiMb3V03 { get; set; }

        public Dut Dut { get; } = new Dut();

        /// <summary>
        /// The socket number, the same as Dut.Id.
        /// </summary>
        public int DutId
        {
            get { return Dut.Id; }
            set { Dut.Id = value; }
        }

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IOperation> PreRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PreRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperations { get; } = new List<IOperation>();
        public List<IOperation> PostRegionOperationsSet2 { get; } = new List<IOperation>();
        public List<MemoryRegionV4> MemoryRegions { get; } = new List<MemoryRegionV4>();

        public abstract void Init();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract bool DoContinuityTest();

        public abstract bool DoEmptySocketTest();

        public abstract string CollectDeviceInfo();

        /// <summary>
        /// Packs the device ID into the upper bits and version, type version and flavor into a byte each.
        /// </summary>
        protected static long CalculateDriverId(int deviceId, int version, int algoTypeVersion, int algoFlavor)
        {
            return ((long)deviceId << 24) | ((long)(byte)version << 16) | ((long)(byte)algoTypeVersion << 8) | (byte)algoFlavor;
        }

        protected static List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',').ToList();
        }

        protected static List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',').ToList();
        }

        /// <summary>
        /// Runs Validate of every operation in the lists; true when all of them are valid.
        /// </summary>
        protected static bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IOperation>[] operationLists)
        {
            var valid = true;
            foreach (var operation in operationLists.SelectMany(list => list))
            {
                valid &= operation.Validate(errors);
            }
            return valid;
        }
    }

    public class SwdParameters
    {
        public int DutId;
        public VoltageLevels IoVoltage;
        public uint ApSelectInitVal;
        public uint ApCswInitValue;
        public uint NvicBaseAddress;
        public uint DwtBaseAddress;
        public uint FlashStartAddress;
        public uint McuId;
        public uint McuFlashSize;
        public uint DP_ID;
        public uint AP_ID;
        public bool IWDGon;
    }

    /// <summary>
    /// SWD request bytes: start, APnDP, RnW, A[3:2], parity, stop, park.
    /// </summary>
    public static class SwdCommand
    {
        public const uint SWD_DP_IDCODE_RD = 0xA5;
        public const uint SWD_DP_CTRLSTAT_WR = 0xA9;
        public const uint SWD_DP_CTRLSTAT_RD = 0x8D;
        public const uint SWD_DP_SELECT_WR = 0xB1;
        public const uint SWD_DP_RDBUFF_RD = 0xBD;
        public const uint SWD_AP_CSW_WR = 0xA3;
        public const uint SWD_AP_TAR_WR = 0x8B;
        public const uint SWD_AP_DRW_WR = 0xBB;
        public const uint SWD_AP_DRW_RD = 0x9F;
        // IDR is in AP bank 0xF at A[3:2] = 3, so its request equals DRW read.
        public const uint SWD_AP_IDR_RD = 0x9F;
    }

    public static class SwdRegisterBits
    {
        public const uint SWD_DP_CTRLSTAT_ORUNDETECT = 1u << 0;
        public const uint SWD_DP_CTRLSTAT_CDBGPWRUPREQ = 1u << 28;
        public const uint SWD_DP_CTRLSTAT_CSYSPWRUPREQ = 1u << 30;
        public const uint SWD_DP_CTRLSTAT_CSYSDBGPWRUP_MSK = (1u << 31) | (1u << 29);
        public const uint SWD_AP_CSW_32BIT = 0x02;
        public const uint SWD_AP_CSW_ADDRINC = 0x10;
        public const uint DHCSR_C_DEBUGEN = 0xA05F_0001;
        public const uint DHCSR_C_HALT = 0xA05F_0002;
        public const uint DHCSR_S_HALT = 1u << 17;
        public const uint DEMCR_VC_CORERESET = 1u << 0;
        public const uint AIRCR_SYSRESETREQ = 0x05FA_0004;
        // DCRSR: REGWnR (bit 16) with REGSEL 0b10000, xPSR.
        public const uint CORTEXMX_WR_XPSR = 0x0001_0010;
        public const uint XPSR_THUMB_BIT = 1u << 24;
    }

    /// <summary>
    /// Offsets from the NVIC base 0xE000E000.
    /// </summary>
    public static class SwdAddressOffset
    {
        public const uint CPUID_ADDR_OFFSET = 0xD00;
        public const uint AIRCR_ADDR_OFFSET = 0xD0C;
        public const uint DHCSR_ADDR_OFFSET = 0xDF0;
        public const uint DEMCR_ADDR_OFFSET = 0xDFC;
    }
}
