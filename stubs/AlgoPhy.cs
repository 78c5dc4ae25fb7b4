// Stand-in for the programmer's hardware (AlgoPhy): the FPGA design with its soft processor, which
// runs the SWD byte code, and a simulated STM32U5 in the socket. It models only the soft processor's
// commands, the SWD registers and the few target registers that the driver uses; nothing else of the chip.
using DataIO.Logger;

namespace AlgoPhy
{
    public enum MBControlE
    {
        Reset,
        EnableDisablePinDrive
    }

    public enum VoltageLevels
    {
        None,
        _1V8,
        _2V5,
        _3v3
    }

    public struct Seq_FrameData
    {
        public uint DataIn;
        public uint CtrlIn;
        public int ShiftLength;
    }

    public class MbApiResponse
    {
        public bool Fail { get; set; }
        public string ResponseString { get; set; }
    }

    public class FpgaDesign
    {
        public static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
    }

    public class VhdlMB3_V03Api : FpgaDesign
    {
        public const uint FlashBase = 0x0800_0000;

        //----------------------------------------------------------------------------
        // * The socket: set by a host or a test
        //----------------------------------------------------------------------------
        public bool ChipInSocket = true;

        /// <summary>
        /// 4 MB of flash at 0x08000000: bank 1 the first 2 MB, bank 2 the next.
        /// </summary>
        public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x40_0000).ToArray();

        /// <summary>
        /// Every other target word, 0 when never written.
        /// </summary>
        public readonly Dictionary<uint, uint> TargetWords = new Dictionary<uint, uint>
        {
            [0xE004_4000] = 0x2001_0481,    // DBGMCU_IDCODE: REV_ID 0x2001, DEV_ID 0x481
            [0x0BFA_07A0] = 0x1000,         // flash size in KB
            [0x0BFA_0500] = 28,             // package: TFBGA216
            [0x0BFA_0700] = 0x1234_5678,    // unique ID
            [0x0BFA_0704] = 0x9ABC_DEF0,
            [0x0BFA_0708] = 0x0F1E_2D3C
        };

        public uint DpIdCode = 0x0BE1_2477;
        public uint ApIdr = 0x1477_0015;
        public uint JtagIdCode = 0x0BA0_4477;

        //----------------------------------------------------------------------------
        // * Power, pins and clock as the driver left them
        //----------------------------------------------------------------------------
        public float Vcc { get; private set; }
        public float Vio { get; private set; }
        public bool PinDrive { get; private set; }
        public Dictionary<string, bool> Pins { get; } = new Dictionary<string, bool>();
        public uint SwdClockSpeed { get; private set; }

        private readonly Dictionary<uint, uint> _mbMemory = new Dictionary<uint, uint>();
        private readonly uint[] _coreRegisters = new uint[128];
        private readonly List<uint> _sequenceOut = new List<uint>();
        private byte[] _byteCode;
        private byte[] _writeDmaData;
        private uint? _readDmaAddress;
        private uint _ctrlStat, _select, _csw, _tar, _rdBuff;

        private bool SwdUp => ChipInSocket && Vcc > 0;

        public void VccPowerUp(float volts) => Vcc = volts;
        public void VioPowerUp(float volts) => Vio = volts;
        public void VccPowerDown() => Vcc = 0;
        public void VioPowerDown() => Vio = 0;
        public void SetPin(string pin, bool high) => Pins[pin] = high;

        //----------------------------------------------------------------------------
        // * JTAG sequencer: the only frame read back is the IDCODE
        //----------------------------------------------------------------------------
        public void Seq_Initialize(int frequency, int mode, bool option, params string[] pins)
        {
        }

        public void Seq_ClearSequences() => _sequenceOut.Clear();

        public int Seq_AddSequence(Seq_FrameData[] frames)
        {
            _sequenceOut.Add(0);
            return _sequenceOut.Count - 1;
        }

        public void Seq_RunSequence(int index, bool wait) => _sequenceOut[index] = SwdUp ? JtagIdCode : 0xFFFF_FFFF;

        public uint Seq_GetDataOut(int index, int frame) => _sequenceOut[index];

        //----------------------------------------------------------------------------
        // * Soft processor
        //----------------------------------------------------------------------------
        public virtual void MBLoadByteCode(byte[] byteCode)
        {
            _byteCode = byteCode;
        }

        /// <summary>
        /// Reset false holds the soft processor in reset; true releases it, and with byte code loaded
        /// it signals its start-up in the status word.
        /// </summary>
        public void MBControl(MBControlE control, bool enable)
        {
            if (control == MBControlE.EnableDisablePinDrive)
                PinDrive = enable;
            else
                _mbMemory[0x00] = enable && _byteCode != null ? 0x1200_55AAu : 0;
        }

        public uint MBReadMemory(uint address, bool debug = false)
        {
            return _mbMemory.GetValueOrDefault(address);
        }

        /// <summary>
        /// A non-zero command word runs at once: the status word gets its result, the command word 0.
        /// </summary>
        public virtual void MBWriteMemory(uint value, uint address, bool debug)
        {
            _mbMemory[address] = value;
            if (address == 0x04 && value != 0)
            {
                _mbMemory[0x00] = RunCommand(value);
                _mbMemory[0x04] = 0;
            }
        }

        /// <summary>
        /// The host hands over the data of the next Write_DMA or Verify_DMA command.
        /// </summary>
        public void StartWriteDmaTransfer(byte[] data, int length)
        {
            _writeDmaData = data[..length];
        }

        /// <summary>
        /// Completes a pending Read_DMA command: fills data from target memory.
        /// </summary>
        public void StartReadDmaTransfer(byte[] data, int length)
        {
            if (_readDmaAddress is not uint address)
                return;
            for (var i = 0; i < length; i += 4)
            {
                BitConverter.TryWriteBytes(data.AsSpan(i), ReadTarget(address + (uint)i));
            }
            _readDmaAddress = null;
            _mbMemory[0x00] = 0;
        }

        private uint RunCommand(uint command)
        {
            uint paramA = MBReadMemory(0x30), paramB = MBReadMemory(0x34), paramC = MBReadMemory(0x38), paramD = MBReadMemory(0x3C);
            uint address = MBReadMemory(0x0C), length = MBReadMemory(0x08);
            switch (command)
            {
                case 15:
                    return 0x6700_AA55;
                case 14:
                case 16:
                    return 0;
                case 17:
                    SwdClockSpeed = MBReadMemory(0x20);
                    return 0;
            }
            if (!SwdUp)
            {
                _mbMemory[0x10] = 0xFFFF_FFFF;
                return 1;
            }
            switch (command)
            {
                case 1:
                    Swd(paramA, paramB);
                    return 0;
                case 2:
                    _mbMemory[0x10] = Swd(paramA, 0);
                    return 0;
                case 4:
                case 13:
                    for (uint i = 0; i < length; i += 4)
                        Swd(paramA, MBReadMemory(address + i));
                    return 0;
                case 5:
                    for (uint i = 0; i < length; i += 4)
                        _mbMemory[address + i] = Swd(paramA, 0);
                    return 0;
                case 6:
                    for (uint i = 0; i < length; i += 4)
                    {
                        uint target = _tar, actual = Swd(paramA, 0), expected = MBReadMemory(address + i);
                        if (actual != expected)
                            return Mismatch(actual, expected, target);
                    }
                    return 0;
                case 7:
                    WriteTarget(paramA, paramB);
                    return 0;
                case 8:
                    _mbMemory[0x10] = ReadTarget(paramA);
                    return 0;
                case 9:
                    return Compare(ReadTarget(paramA), paramB, paramC);
                case 10:
                    _coreRegisters[paramB & 0x7F] = paramC;
                    return 0;
                case 12:
                    return Compare(_coreRegisters[paramB & 0x7F], paramC, paramD);
                case 32:
                case 33:
                    var data = _writeDmaData;
                    _writeDmaData = null;
                    if (data == null)
                        return 1;
                    for (uint i = 0; i < length; i += 4)
                    {
                        uint word = BitConverter.ToUInt32(data, (int)i);
                        if (command == 33)
                            WriteTarget(address + i, word);
                        else if (ReadTarget(address + i) != word)
                            return Mismatch(ReadTarget(address + i), word, address + i);
                    }
                    return 0;
                case 34:
                    _readDmaAddress = address;
                    return 3;
                default:
                    return 1;
            }
        }

        private uint Compare(uint actual, uint expected, uint mask)
        {
            _mbMemory[0x10] = actual;
            return (actual & mask) == (expected & mask) ? 0u : 1u;
        }

        private uint Mismatch(uint actual, uint expected, uint targetAddress)
        {
            _mbMemory[0x50] = actual;
            _mbMemory[0x54] = expected;
            _mbMemory[0x58] = targetAddress;
            _mbMemory[0x5C] = 0xFFFF_FFFF;
            return 1;
        }

        //----------------------------------------------------------------------------
        // * SWD: one request, its data for a write; returns the data read
        //----------------------------------------------------------------------------
        private uint Swd(uint request, uint data)
        {
            bool read = (request & 0x04) != 0;
            uint register = (request >> 1) & 0x0C;
            if ((request & 0x02) == 0)
            {
                if (read)
                    return register == 0x0 ? DpIdCode : register == 0x4 ? _ctrlStat | ((_ctrlStat & 0x5000_0000) << 1) : _rdBuff;
                if (register == 0x4)
                    _ctrlStat = data;
                else if (register == 0x8)
                    _select = data;
                return data;
            }
            // On a real ADIv5 target, AP reads are posted: each returns the previous AP read's
            // data and leaves the new value for the next AP read or RDBUFF. Here an AP read
            // returns the addressed register at once and also stores it in RDBUFF.
            switch ((_select & 0xF0) | register)
            {
                case 0x00:
                    if (read) data = _csw; else _csw = data;
                    break;
                case 0x04:
                    if (read) data = _tar; else _tar = data;
                    break;
                case 0x0C:
                    if (read) data = ReadTarget(_tar); else WriteTarget(_tar, data);
                    // TAR grows by 4 on each DRW access whatever the size field in CSW says, and
                    // never wraps. ADIv5 increments by the transfer size and guarantees this only
                    // within a 1 KB block.
                    if ((_csw & 0x10) != 0)
                        _tar += 4;
                    break;
                case 0xFC:
                    data = ApIdr;
                    break;
            }
            if (read)
                _rdBuff = data;
            return data;
        }

        //----------------------------------------------------------------------------
        // * Target memory
        //----------------------------------------------------------------------------
        private bool InFlash(uint address) => address >= FlashBase && address - FlashBase <= Flash.Length - 4;

        private uint ReadTarget(uint address)
        {
            return InFlash(address) ? BitConverter.ToUInt32(Flash, (int)(address - FlashBase)) : TargetWords.GetValueOrDefault(address);
        }

        private void WriteTarget(uint address, uint value)
        {
            // Flash words are written here like RAM, with no unlock, PG bit or erased-state check.
            // A real STM32U5 accepts flash programming only after unlocking and with PG set in the
            // flash control register.
            if (InFlash(address))
            {
                BitConverter.TryWriteBytes(Flash.AsSpan((int)(address - FlashBase)), value);
                return;
            }
            switch (address)
            {
                case 0xE000_EDF0:   // DHCSR: C_HALT halts the core
                    // A real Cortex-M ignores DHCSR writes whose upper half lacks the 0xA05F key.
                    // Here any write with C_HALT sets S_HALT, and the written word is kept as the
                    // read-back value.
                    if ((value & 0x2) != 0)
                        value |= 1u << 17;
                    break;
                case 0x4002_2020:   // FLASH_SR: write 1 to clear
                    value = ReadTarget(address) & ~value;
                    break;
                case 0x4002_2028:   // FLASH_CR: STRT with MER1 / MER2 erases bank 1 / bank 2
                    // Mass erase happens at once here, with no lock check or busy flag. A real
                    // STM32U5 needs the flash unlocked and sets BSY in the status register while
                    // it erases.
                    if ((value & (1u << 16)) != 0 && (value & (1u << 2)) != 0)
                        Array.Fill(Flash, (byte)0xFF, 0, Flash.Length / 2);
                    if ((value & (1u << 16)) != 0 && (value & (1u << 15)) != 0)
                        Array.Fill(Flash, (byte)0xFF, Flash.Length / 2, Flash.Length / 2);
                    break;
                case 0x4602_0C00:   // RCC_CR: HSION comes with HSIRDY
                    if ((value & (1u << 8)) != 0)
                        value |= 1u << 10;
                    break;
            }
            TargetWords[address] = value;
        }
    }
}
