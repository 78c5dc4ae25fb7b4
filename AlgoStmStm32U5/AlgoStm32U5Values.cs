/*
 * Groups the chip identifiers, flash register addresses and bit values for the STM32U5 algorithms,
 * each as a static read-only property. The flash write passes FLASH_SR and FLASH_CR to the DMA
 * block write. The ID check compares device words with the expected ID, flash-size and package
 * values from the parameters, each under its own mask.
 */
namespace AlgoStmStm32U5
{
    /// <summary>
    /// Each value fits the 12-bit mask 0xFFF that the ID check applies to the word at 0xE0044000.
    /// With REV_ID checking on, the check adds McuRefId shifted left 16 bits under mask 0xFFFF0FFF,
    /// so 0x482 with REV_ID 0x2001 becomes 0x20010482.
    /// </summary>
    public class ArmMcuId
    {
        public static uint STM32U535_545 => 0x0000_0455;
        public static uint STM32U575_585 => 0x0000_0482;
        public static uint STM32U59X_5AX => 0x0000_0481;
        public static uint STM32U5FX_5GX => 0x0000_0476;
    }

    /// <summary>
    /// The ID check compares the flash-size word at 0x0BFA07A0 under mask 0xFFFF, so only the low
    /// 16 bits of the device word take part.
    /// </summary>
    public class FlashSize
    {
        public static uint FLASH_SIZE_256K => (256);
        public static uint FLASH_SIZE_512K => (0x8_0200);
        public static uint FLASH_SIZE_1024K => (1024);
        public static uint FLASH_SIZE_2048K => (2048);
        public static uint FLASH_SIZE_4096K => (4096);
    }

    /// <summary>
    /// The ID check compares the package word under mask 0x1F, so values run from 0 to 31. Names
    /// that share a value (7, 15 and 31) cannot be told apart by that check.
    /// </summary>
    public class PackageInfo
    {
        public static uint LQFP64 => (0);
        public static uint WLCSP72_SMPS => (1);
        public static uint LQFP100 => (2);
        public static uint UFBGA132 => (3);
        public static uint LQFP144 => (4);
        public static uint LQFP48 => (5);
        public static uint UFBGA169 => (7);
        public static uint TFBGA169 => (7);
        public static uint LQFP64_SMPS => (8);
        public static uint WLSCP90_SMPS => (9);
        public static uint LQFP100_SMPS => (10);
        public static uint UFBGA132_SMPS => (11);
        public static uint LQFP144_SMPS => (12);
        public static uint LQFP48_SMPS => (13);
        public static uint UFBGA169_SMPS => (15);
        public static uint TFBGA169_SMPS => (15);
        public static uint UFBGA64 => (18);
        public static uint UFBGA100 => (19);
        public static uint LQFP100_DSI_SMPS => (20);
        public static uint LQFP144_DSI_SMPS => (21);
        public static uint UFBGA144_DSI_SMPS => (25);
        public static uint WLCSP208_DSI_SMPS => (27);
        public static uint TFBGA216_DSI_SMPS => (28);
        public static uint UFBGA100_SMPS => (29);
        public static uint WLCSP56_SMPS => (30);
        public static uint WLCSP150_SMPS => (31);
        public static uint WLCSP150_DSI_SMPS => (31);
    }

    /// <summary>
    /// Addresses are written as base plus offset. For example, FLASH_OPTKEYR is 0x40022008 + 0x08 =
    /// 0x40022010, and RCC_CFGR1 is 0x46020C00 + 0x1C = 0x46020C1C.
    /// </summary>
    public class Stm32U5Registers
    {
        public static uint FLASH_KEYR => (0x40022008);
        /// <summary>
        /// The secure key register sits 4 bytes above FLASH_KEYR, at 0x4002200C.
        /// </summary>
        public static uint FLASH_KEYR_SEC => (0x40022008 + 4);
        public static uint FLASH_ACR => (0x40022000);
        public static uint FLASH_OPTKEYR => (0x40022008 + 0x08);
        /// <summary>
        /// FLASH_SR and FLASH_CR are the status and control addresses handed to
        /// SWD_StartWriteBlockDma for each written slice.
        /// </summary>
        public static uint FLASH_SR => (0x40022020);
        public static uint FLASH_SEC_SR => (0x40022020 + 4);
        public static uint FLASH_CR => (0x40022028);
        /// <summary>
        /// The secure control register sits 4 bytes above the non-secure one.
        /// </summary>
        public static uint FLASH_SECCR => (0x40022028 + 4);
        public static uint FLASH_OPTR => (0x40022040);
        public static uint FLASH_WRP1AR => (0x40022058);
        public static uint FLASH_WRP1BR => (0x4002205C);
        public static uint FLASH_NSBOOTADDR0R => (0x40022040 + 0x04);
        public static uint FLASH_NSBOOTADDR1R => (0x40022040 + 0x08);
        public static uint FLASH_FLASH_SECRWRP1BR => (0x40022040 + 0x40);
        public static uint FLASH_WRP2AR => (0x40022040 + 0x28);
        public static uint FLASH_WRP2BR => (0x40022040 + 0x2C);

        public static uint RCC_CR => (0x46020C00);
        public static uint RCC_CFGR1 => (0x46020C00 + 0x1C);
        public static uint RCC_CFGR2 => (0x46020C00 + 0x20);
        public static uint RCC_SEC_OFFSET => (0x1000_0000);
    }

    public class Stm32U5RegisterValues
    {
        public static uint FLASH_SR_MSK => (0x120F8);
        public static uint FLASH_CR_UNLOCKED_MSK => (0x36F7);
        /// <summary>
        /// Single-bit flags are built with shifts. For example, FLASH_CR_OPTSTRT is 1 &lt;&lt; 17 =
        /// 0x20000.
        /// </summary>
        public static uint FLASH_CR_PG => (1 << 0);
        public static uint FLASH_CR_PER => (1 << 1);
        public static uint FLASH_CR_MER => (1 << 2);
        public static uint FLASH_CR_MER2 => (1 << 15);
        public static uint FLASH_CR_OPTSTRT => (1 << 17);
        public static uint FLASH_CR_EOPIE => (1 << 24);
        public static uint FLASH_CR_START => (1 << 16);
        /// <summary>
        /// The U suffix is required because 1 &lt;&lt; 31 is a negative int constant, which cannot
        /// be converted to uint implicitly.
        /// </summary>
        public static uint FLASH_CR_LOCK => (1U << 31);
        public static uint FLASH_CR_OPTLOCK => (1 << 30);
        public static uint FLASH_CR_OPTWRE => (1 << 9);
        public static uint FLASH_CR_OBL_LAUNCH => (1 << 27);
        public static uint FLASH_SR_EOP => (1 << 0);
        public static uint FLASH_SR_ERRBITS => (0xFA);
        public static uint FLASH_KEY1 => (0x4567_0123);
        public static uint FLASH_KEY2 => (0xCDEF_89AB);
        /// <summary>
        /// The OTP keys hold the same two values as FLASH_KEY1 and FLASH_KEY2.
        /// </summary>
        public static uint OTP_KEY1 => (0x4567_0123);
        public static uint OTP_KEY2 => (0xCDEF_89AB);

        public static uint FLASH_OBR_RDPRT1 => (1 << 1);
        public static uint FLASH_OBR_WDG_SW => (1 << 8);
        public static uint FLASH_OBR_BLANK_VAL => (0xFFFF_FF00);
        public static uint FLASH_OBR_MSK => (0xFFFF_7707);
        public static uint FLASH_WRPR_MSK => (0xffff);
        public static uint OPTION_NUSER_MSK => (0xFFFF_0000);

        /// <summary>
        /// All 32 bits are set. This matches the 0xFF erase value given for the flash region and
        /// the 0xFF-filled blank-check buffer.
        /// </summary>
        public static uint BLANKSTATE => (0xFF_FF_FF_FF);
        public static uint OPTION_BYTE_BLANKSTATE => (0x00_FF_55_AA);
    }
}
