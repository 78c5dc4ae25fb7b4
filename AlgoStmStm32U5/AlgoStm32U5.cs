/*
 * Describes one STM32U5 flash device for the programmer and builds its driver objects. The
 * constructor fixes identity, page geometry and MCU constants. Init must run next: it builds the
 * shared parameter block and gives it, with the FPGA API, to the data helper, power sequences, id
 * check, erase and two flash banks. DoEmptySocketTest reads the JTAG ID between power-up and
 * power-down. ConstructOperationQueue orders those operations for a flow type and a set of enabled
 * regions, and CollectDeviceInfo returns the unique id words as JSON.
 */
using AlgoBase;
using AlgoFoundation;
using AlgoPhy;
using AlgoSwd;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlgoStmStm32U5
{
    public class AlgoStm32U5 : AlgoSwd.AlgoSwd, IDriverOperationQueue
    {
        public AlgoStm32U5Data Stm32U5Data { get; set; }
        /// <summary>
        /// Built in Init and handed to the data helper, power-up sequence, id check, erase and both
        /// flash regions.
        /// </summary>
        public AlgoStm32U5Parameters Stm32U5Parameters { get; set; }

        [MemoryRegion("ARM Cortex M33")]
        public AlgoStm32U5Flash McuFlashBank1 { get; set; }

        [MemoryRegion("ARM Cortex M33")]
        public AlgoStm32U5Flash McuFlashBank2 { get; set; }

        [Configurable("MCU ID", ConfigurationAccess.ReadOnly, "from Register 0xE0044000 - Mask: 0x00000FFF", Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint McuId { get; set; }

        [Configurable("Flash Size", ConfigurationAccess.ReadOnly, "from Register 0x0BFA07A0 - Mask: 0x0000FFFF", Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint McuFlashSize { get; set; }

        [Configurable("Package Data", ConfigurationAccess.ReadOnly, "from Register 0x0BFA0500 - Mask: 0x0000001F", Presentation = ConfigurationPresentation.Hexadecimal)]
        public uint McuPackageData { get; set; }

        /// <summary>
        /// Unique id words read by CollectDeviceInfo; FormatUniqueId writes each one least
        /// significant byte first.
        /// </summary>
        public uint UniqueOne { get; set; }

        public uint UniqueTwo { get; set; }

        public uint UniqueThree { get; set; }

        /// <summary>
        /// Reports false for every call without touching the device.
        /// </summary>
        public override bool DoContinuityTest()
        {
            return false;
        }

        /// <summary>
        /// The socket counts as empty when the ID read is 0 or 0xFFFFFFFF, the values ReadJtagId
        /// retries past for up to 500 ms. PowerUp and the data helper's API are only set in Init,
        /// so Init must have run.
        /// </summary>
        public override bool DoEmptySocketTest()
        {
            // use power_on to exit from reset state
            PowerUp.Run();

            uint id = Stm32U5Data.ReadJtagId();

            PowerDown.Run();

            if ((id == 0) || (id == 0xFFFFFFFF))
                return true;

            return false;
        }

        /// <summary>
        /// Only identity and geometry are set here; Init later reads the McuFlashSize, PageSize and
        /// NumUserPages values assigned below.
        /// </summary>
        public AlgoStm32U5()
        {
            Name = "STM32U5xx support";

            DriverFeature = "STM32U5xx support";

            Keywords = "Flash";

            Manufacturer = ManufacturerList.Stm;

            IoVoltageLevels = VoltageLevels.None;

            AlgoTypeVersion = 1;

            Version = 0;

            AlgoFlavor = 0;

            // per device
            DeviceId = 48555;

            // per device
            MemorySize = "4MByte";

            DeviceMenuName = "STM32U5A8NJH3Q";

            PartNamesString = "STM32U5A8NJH3Q,STM32U5A8NJH6Q";

            DevicePackage = "TFBGA216";

            AdapterListString = "210133";

            // Each bank holds 2048 pages of 1024 bytes, 2,097,152 bytes, so the two banks built in
            // Init give the 4 MByte stated in MemorySize.
            PageSize = 1024L;
            NumUserPages = 2048L;
            McuId = ArmMcuId.STM32U59X_5AX;
            McuFlashSize = FlashSize.FLASH_SIZE_4096K;
            McuPackageData = PackageInfo.TFBGA216_DSI_SMPS;

            // Must follow the DeviceId, Version, AlgoTypeVersion and AlgoFlavor assignments,
            // because their current values are combined into the id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ChipId = new byte[1];

            PinResourceFilter = new[] { "EX1", "EX2", "EX3", "EX5", "EX6", "EX7", "EX8", "EX9", "EX10", "EX12", "EX13", "EX14", "EX15", "EX16", "EX17" };

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("MB_3_V03", "2.1.4.51");

            Stm32U5Data = new AlgoStm32U5Data(this);

            JobBceProcessEnum = JobBceProcessErase.Erase;
        }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            FpgaApiMb3V03 = FpgaApi as VhdlMB3_V03Api;

            // Bank 2 starts McuFlashSize * 512 bytes above 0x08000000, so it follows the
            // flash-size constant set in the constructor; ApSelectInitVal 0 selects access port 0
            // until setAP changes it.
            Stm32U5Parameters = new AlgoStm32U5Parameters
            {
                DutId = DutId,

                IoVoltage = IoVoltageLevels,

                ApSelectInitVal = 0,

                ApCswInitValue = 0x03000040,

                NvicBaseAddress = 0xE000E000,

                DwtBaseAddress = 0xE0001000,

                FlashStartAddress = 0x08000000,

                FlashStartAddressBank2 = 0x08000000 + (McuFlashSize * 512),  // bank size = FLASH_SIZE*512KB/2

                McuId = McuId,

                McuFlashSize = McuFlashSize,

                McuPackageData = McuPackageData,

                OptionBytesStartAddress = 0x1FFFF800,

                AlgoSwdDesign32U5 = new AlgoSwdDesignStmStm32U5.AlgoSwdDesignStm32U5(FpgaApiMb3V03),

                ProgDelay = 5000,

                DP_ID = 0x6BE12477,

                AP_ID = 0x14770015
            };

            // init member objects
            Stm32U5Data.Init(FpgaApiMb3V03, Stm32U5Parameters);

            PowerUp = new AlgoStm32U5PowerUp(FpgaApiMb3V03, Stm32U5Parameters);
            PowerDown = new AlgoStm32U5PowerDown(FpgaApiMb3V03);

            // Pre-Region Operations
            PreRegionOperations.Add(new AlgoStm32U5IdCheck(FpgaApiMb3V03, Stm32U5Parameters, Stm32U5Data));

            // Erase
            EraseOperation = new AlgoStm32U5Erase(FpgaApiMb3V03, Stm32U5Parameters, Stm32U5Data);

            // Flash Region
            IDictionary<string, string> regionFeature = new Dictionary<string, string>();
            // This one dictionary sets MaxDmaTransferSize to 1048576 bytes (1 MiB) for both banks;
            // bank 1 is added to MemoryRegions before bank 2.
            regionFeature.Add("MaxDmaTransferSize", "1048576");
            McuFlashBank1 = new AlgoStm32U5Flash("Main memory Bank 1", Stm32U5Parameters.FlashStartAddress, NumUserPages, PageSize, regionFeature, FpgaApiMb3V03, Stm32U5Parameters, Stm32U5Data);
            MemoryRegions.Add(McuFlashBank1);

            McuFlashBank2 = new AlgoStm32U5Flash("Main memory Bank 2", Stm32U5Parameters.FlashStartAddressBank2, NumUserPages, PageSize, regionFeature, FpgaApiMb3V03, Stm32U5Parameters, Stm32U5Data);
            MemoryRegions.Add(McuFlashBank2);
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        /// <summary>
        /// Formats the three unique id words as twelve hex bytes, logs them with the DUT id and
        /// returns them as JSON of a StringSocketContainer.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            string uniqueIdStr = Stm32U5Data.FormatUniqueId(UniqueOne, UniqueTwo, UniqueThree);

            FpgaDesign.Logger.Info($"Dut{Dut.Id} - CollectDeviceInfo: {uniqueIdStr}");

            StringSocketData uniqueId = new StringSocketData(uniqueIdStr);
            StringSocketContainer container = new StringSocketContainer(1, uniqueId);
            return JsonConvert.SerializeObject(container);
        }

        /// <summary>
        /// The queue order is Pre, then an optional Erase, then region operations. For example, a
        /// Page flow with JobProcessEnum Program, erase selected and enabledRegions {1} gives Pre,
        /// Erase, Program, Verify; with {2} it gives only Pre and Erase. Flow types other than Page
        /// and PretestOnly return an empty queue.
        /// </summary>
        public Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> queue = new Queue<DriverOperation>();

            int operation = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Page)
            {
                // Expects Init to have put the id check into PreRegionOperations; an empty list
                // would make this index throw.
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0], null));

                // The constructor sets JobBceProcessEnum to Erase, so erase is queued unless that
                // value is changed later.
                if (Convert.ToInt32(JobBceProcessEnum) == (int)JobBceProcessErase.Erase)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation, null));
                }

                // A null array, or one holding neither 0 nor 1, skips program and verify without
                // error, unlike the PretestOnly branch.
                if (enabledRegions != null && (enabledRegions.Contains(0) || enabledRegions.Contains(1)))
                {
                    switch (operation)
                    {
                        // Program always queues Verify after it; other JobProcess values add no
                        // region operation.
                        case (int)JobProcess.Program:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        case (int)JobProcess.Verify:
                            queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                            break;
                        default:
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.PretestOnly)
            {
                queue.Enqueue(new DriverOperation(DriverOperationType.Pre, PreRegionOperations[0], null));

                // Any enabled region index is enough here; a null or empty array throws
                // ConfigurationError, and the Pre operation already queued is discarded with the
                // local queue.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.GetDeviceInfo, null, enabledRegions));
                }
                else
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.ConfigurationError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            return queue;
        }

    }
}
