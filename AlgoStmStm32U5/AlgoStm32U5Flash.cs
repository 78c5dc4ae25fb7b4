using System.Collections.ObjectModel;
using DataIO.Logger;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using AlgoPhy;
using AlgoSwd;
using ViperExceptions;
using AlgoFoundation;



// ***********************************************************************************
// Description: Declaration of all flash memory operations. Including Read, Write,
//              Verify and Blank Check Memory operations.
// ***********************************************************************************


namespace AlgoStmStm32U5
{

    /// <summary>
    /// Flash  memory related operations.
    ///
    /// </summary>
    public class AlgoStm32U5Flash : MemoryRegionV4
    {
        /// <summary>
        /// Default Operation constructor.
        /// </summary>
        public AlgoStm32U5Flash(string name, long memoryMapOffset, long pageCount, long pageSize, IDictionary<string, string> regionFeature, VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters, AlgoStm32U5Data swdStm32U5Data) :
            base(name, pageCount * pageSize, 1, 0, 0xFF, pageSize, false, memoryMapOffset, regionFeature)
        {
            // The write operation receives the chip data block so it can issue SWD transfers
            // through it; read, verify and blank check work from the parameters alone.
            Operations.Add(new AlgoStm32U5WriteFlashMemory(api, parameters, swdStm32U5Data, pageSize, memoryMapOffset));
            Operations.Add(new AlgoStm32U5ReadFlashMemory(api, parameters, pageSize, memoryMapOffset));
            Operations.Add(new AlgoStm32U5VerifyFlashMemory(api, parameters, pageSize, memoryMapOffset));
            // Blank check goes into its own list rather than Operations, and it compares flash
            // against a buffer of 0xFF, the same erased value passed to the base constructor.
            BlankCheckOperation.Add(new AlgoStm32U5BlankCheckFlashMemory(api, parameters, pageSize));
        }

        /// <summary>
        /// Flash write operation.
        /// </summary>
        [Serializable]
        public class AlgoStm32U5WriteFlashMemory : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32U5Parameters _params;
            private AlgoStm32U5Data _swdData;
            private VhdlMB3_V03Api _api;
            private bool _enabled = true;
            private long _pageSize;
            private long _memoryOffset;


            /// <summary>
            /// Default constructor.
            /// </summary>
            public AlgoStm32U5WriteFlashMemory(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters, AlgoStm32U5Data swdStm32U5Data, long pageSize, long memoryMapOffset)
            {
                _params = parameters;
                _api = api;
                _swdData = swdStm32U5Data;
                _pageSize = pageSize;
                _memoryOffset = memoryMapOffset;
            }

            /// <summary>
            /// Page size (bytes) of for eack chunk.
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }

            /// <summary>
            /// Write data to flash.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // The address is the memory-map offset plus the slice index times the page size.
                // For example, slice 3 with 8192-byte pages at offset 0x08000000 gives 0x08006000.
                uint baseAddress = (uint)(_memoryOffset + slice.SliceOffset * SliceSize);
                uint length = (uint)slice.Length;

                // This only starts the DMA block program, which is paced by FLASH_SR and FLASH_CR
                // with ProgDelay between steps. Completion and any errors are picked up later, in
                // EndWrite.
                MbApiResponse response = _params.AlgoSwdDesign32U5.SWD_StartWriteBlockDma(Stm32U5Registers.FLASH_SR, Stm32U5Registers.FLASH_CR, baseAddress, length, _params.ApCswInitValue, _params.ProgDelay);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.SWD_ERROR_WRITE, response.ResponseString);
                }
            }

            /// <summary>
            /// Comple Write operation.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                // The address and length must match what BeginWrite used for the same slice, so
                // that the wait covers the transfer that was started.
                MbApiResponse response = _params.AlgoSwdDesign32U5.SWD_WaitBlockDma((uint)(_memoryOffset + slice.SliceOffset * SliceSize), (uint)slice.Length);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.UNKNOWN, response.ResponseString);
                }
            }

            /// <summary>
            /// Begin range.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // This sets the access port for 32-bit transfers without address auto-increment,
                // so each word goes to an address set explicitly. Verify and read also set the
                // increment bit. Every range starts here, so CSW is always reset before the first
                // slice.
                _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT);
            }


            /// <summary>
            /// End Write Page Blocks.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            /// <summary>
            /// Validate function.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                // Returning false means this operation reports nothing to validate and adds no
                // errors.
                return false;
            }

            /// <summary>
            /// Is op optional?
            /// </summary>
            public bool Optional
            {
                get { return true; }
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
            /// Name of op.
            /// </summary>
            public string Name
            {
                get { return "Program"; }
            }

            /// <summary>
            /// Does this op write to device...
            /// </summary>
            public bool ModifiesDevice
            {
                get { return true; }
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
            /// <param name="msg">dummy parameter</param>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Put method.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }
        }
        /// <summary>
        /// Flash verify operation.
        /// </summary>
        [Serializable]
        public class AlgoStm32U5VerifyFlashMemory : IConsumeDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32U5Parameters _params;
            private VhdlMB3_V03Api _api;
            private bool _enabled = true;
            private long _pageSize;
            private long _memoryOffset;

            /// <summary>
            /// Default constructor.
            /// </summary>
            public AlgoStm32U5VerifyFlashMemory(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters, long pageSize, long memoryMapOffset)
            {
                _params = parameters;
                _api = api;
                _pageSize = pageSize;
                _memoryOffset = memoryMapOffset;
            }

            /// <summary>
            /// Page size (bytes) of for eack chunk.
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }

            /// <summary>
            /// Verify flash write operation.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                // This uses the same addressing as the write, so verify checks exactly the bytes
                // that BeginWrite programmed for this slice.
                uint baseAddress = (uint)(_memoryOffset + slice.SliceOffset * SliceSize);
                uint length = (uint)slice.Length;

                // This starts a compare of the slice against the device. A mismatch is reported by
                // the wait in EndWrite, which throws the same write error code.
                MbApiResponse response = _params.AlgoSwdDesign32U5.SWD_StartVerifyBlockDma(baseAddress, length);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.SWD_ERROR_WRITE, response.ResponseString);
                }
            }

            /// <summary>
            /// Complete verify operation.
            /// </summary>
            public void EndWrite(IMultiSlice slice)
            {
                MbApiResponse response = _params.AlgoSwdDesign32U5.SWD_WaitBlockDma((uint)(_memoryOffset + slice.SliceOffset * SliceSize), (uint)slice.Length);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.SWD_ERROR_WRITE, response.ResponseString);
                }
            }

            ///<summary>
            /// Begin range.
            ///</summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                // Verify reads consecutive words, so CSW enables 32-bit access with address
                // auto-increment.
                _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            }

            /// <summary>
            /// End Write Page Blocks.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
            }

            public void EndRange()
            {
            }

            /// <summary>
            /// Validate function.
            /// </summary>
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }

            /// <summary>
            /// Is op optional?
            /// </summary>
            public bool Optional
            {
                get { return true; }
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
            /// Name of op.
            /// </summary>
            public string Name
            {
                get { return "Verify"; }
            }

            /// <summary>
            /// Does this op write to device...
            /// </summary>
            public bool ModifiesDevice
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
            /// <param name="msg">dummy parameter</param>
            public string Get(string msg)
            {
                return null;
            }

            /// <summary>
            /// Put method.
            /// </summary>
            public string Put(string cmd)
            {
                return null;
            }

        }

        /// <summary>
        /// Flash read operation.
        /// </summary>
        [Serializable]
        public class AlgoStm32U5ReadFlashMemory : IProduceDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32U5Parameters _params;
            private VhdlMB3_V03Api _api;

            private bool _enabled = true;

            /// <summary>
            /// Page size (bytes) of for eack chunk.
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }
            /// <summary>
            /// End Read Memory.
            /// </summary>
            public void EndRange()
            {
            }

            private long _pageSize;
            private long _memoryOffset;

            /// <summary>
            /// Default consturctor.
            /// </summary>
            public AlgoStm32U5ReadFlashMemory(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters, long pageSize, long memoryMapOffset)
            {
                _api = api;
                _params = parameters;
                _pageSize = pageSize;
                _memoryOffset = memoryMapOffset;
            }

            /// <summary>
            /// This holds the running device address for reads. It is set in BeginRange and
            /// advanced by each slice read.
            /// </summary>
            uint _readOffset;

            /// <summary>
            /// Start reading memory.
            /// </summary>
            public void Read(IMultiSlice dataSlice)
            {
                // The slice's own Data array is filled in place. Length is cast to int, so a slice
                // must stay below 2 GB.
                MbApiResponse response = _params.AlgoSwdDesign32U5.SWD_ReadBlockDma(_readOffset, (int)dataSlice.Length, dataSlice.Data);
                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.SWD_ERROR_READ, response.ResponseString);
                }
                _readOffset += (uint)dataSlice.Length;
            }

            /// <summary>
            /// Start read memory operation.
            /// </summary>
            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info("   DUT{0}  ****   Read - Flash  - Begin Range  ****", _params.DutId);
                // The start address includes the memory-map offset, as in write and verify. For
                // example, with offset 0x08000000, start slice 2 and 8192-byte slices, reading
                // starts at 0x08004000.
                _readOffset = (uint)(_memoryOffset + startSliceIndex * region.SliceSizeBytes);
                // Reads need address auto-increment so that one DMA block fetches consecutive
                // words.
                _params.AlgoSwdDesign32U5.SWD_Write32(SwdCommand.SWD_AP_CSW_WR, _params.ApCswInitValue | SwdRegisterBits.SWD_AP_CSW_32BIT | SwdRegisterBits.SWD_AP_CSW_ADDRINC);
            }

            /// <summary>
            /// End Read Memory.
            /// </summary>
            public void EndRange(int[] rangeCrc)
            {
                Logger.Info("   DUT{0}  ****   EFx32 Read - Flash  - End Range ****", _params.DutId);
            }

            /// <summary>
            /// Is op optional?
            /// </summary>
            public bool Optional
            {
                get { return true; }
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
            /// Name of op.
            /// </summary>
            public string Name
            {
                get { return "Read"; }
            }


            /// <summary>
            /// Does this op write to device...
            /// </summary>
            public bool ModifiesDevice
            {
                get { return false; }
            }


            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }


            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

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

        ///// <summary>
        ///// Flash blank check operation.
        ///// </summary>
        [Serializable]
        public class AlgoStm32U5BlankCheckFlashMemory : IRepeatDataV3
        {
            protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

            private AlgoStm32U5Parameters _parms;
            private VhdlMB3_V03Api _api;

            private long _pageSize;

            private bool _enabled;

            /// <summary>
            /// This is a single page of 0xFF used as the expected pattern. It is sized from
            /// pageSize once, so RepeatLength and RepeatData must stay in step with SliceSize.
            /// </summary>
            private readonly byte[] _buffer;

            public AlgoStm32U5BlankCheckFlashMemory(VhdlMB3_V03Api api, AlgoStm32U5Parameters parameters, long pageSize)
            {
                _parms = parameters;
                _api = api;
                _pageSize = pageSize;
                _enabled = true;

                // pageSize is a long but the loop counter is an int, so pages larger than
                // int.MaxValue are not supported.
                _buffer = new byte[pageSize];
                for (int i = 0; i < pageSize; ++i)
                {
                    _buffer[i] = 0xFF;
                }
            }

            /// <summary>
            /// Is op optional?
            /// </summary>
            public bool Optional
            {
                get { return true; }
            }

            /// <summary>
            /// Flag to indicate if message is to be executed.
            /// </summary>
            public bool Enabled
            {
                get { return _enabled; }
                set { _enabled = value; }
            }

            /// <summary>
            /// Name of operation.
            /// </summary>
            public string Name
            {
                get { return "BlankCheck"; }
            }

            /// <summary>
            /// Does this op write to device...
            /// </summary>
            public bool ModifiesDevice
            {
                get { return false; }
            }

            /// <summary>
            /// Size of page
            /// </summary>
            public long SliceSize
            {
                get { return _pageSize; }
            }

            public long RepeatLength
            {
                get { return _pageSize; }
                // The setter ignores its value, so the repeat length is always one page.
                set { }
            }

            public byte[] RepeatData
            {
                get { return _buffer; }
                // The setter ignores its value, so the pattern is always the all-0xFF page built
                // in the constructor.
                set { }
            }

            /// <summary>
            /// The blank check only logs at this point; the comparison itself is driven by the
            /// framework through RepeatData.
            /// </summary>
            public void BeginWrite(IMultiSlice slice)
            {
                Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - BeginWrite  ****  ", _parms.DutId);
            }

            public void EndWrite(IMultiSlice slice)
            {
                Logger.Info("   DUT{0}  ****   NEW V3 Style Blank Check Flash - EndWrite  ****  ", _parms.DutId);
            }

            public void BeginRange(IMemoryRegion region, long startSliceIndex)
            {
                Logger.Info("   DUT{0}  ****   BeginRange  ****  ", _parms.DutId);
            }

            public void EndRange(int[] rangeCrc)
            {
                Logger.Info("   DUT{0}  ****   EndRange **** ", _parms.DutId);
            }
            public void EndRange()
            {
            }
            public bool Validate(Collection<DriverValidationError> errors)
            {
                return false;
            }
            public virtual bool Test(Collection<DriverValidationError> errors)
            {
                return false;
            }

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
}
