// Stand-in for the programmer framework's AlgoBase: the soft processor's byte-code loader and the
// job settings a host chooses.
using AlgoPhy;

namespace AlgoBase
{
    public interface IMicroBlaze
    {
        byte[] GetByteCode();
    }

    public static class MicroBlazeHandler
    {
        /// <summary>
        /// Holds the soft processor in reset while its program image is handed over, then releases it.
        /// </summary>
        public static void LoadByteCode(IMicroBlaze microBlaze, VhdlMB3_V03Api api)
        {
            api.MBControl(MBControlE.Reset, false);
            api.MBLoadByteCode(microBlaze.GetByteCode());
            api.MBControl(MBControlE.Reset, true);
        }
    }

    public enum ManufacturerList
    {
        Stm
    }

    public enum JobProcess
    {
        Program,
        Verify
    }

    public enum JobBceProcessErase
    {
        None,
        Erase
    }

    /// <summary>
    /// The socket (device under test) a driver instance serves.
    /// </summary>
    public class Dut
    {
        public int Id { get; set; }
    }
}
