// Plays the programmer's part: loads the AlgoStm32U5 driver onto the stand-in programmer and chip
// from stubs/ and runs its jobs in order on one socket, printing one line per job.
// Usage: dotnet run --project example -- [--empty-socket] JOB [FILE] [JOB [FILE]] ...
//   program FILE | verify FILE | read FILE | erase | info | blankcheck
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoPhy;
using AlgoStmStm32U5;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

/// <summary>
/// Runs command-line jobs against one STM32U5 driver on one socket and reports each job as pass or
/// fail, with exit code 1 when any job failed. Main powers the chip up before each job and down
/// after it, whatever the job's outcome. Program, Verify, Erase and Info build the driver's
/// operation queue, and RunQueue runs its entries in order. Read and BlankCheck skip the queue:
/// they run the pre-region operations and pull each region through ReadRegion. Every region
/// transfer, in or out, comes from Transfers, and image bytes are placed by their offset from
/// ImageBase.
/// </summary>
public class Host
{
    /// <summary>
    /// An image file starts at the start of flash.
    /// </summary>
    private const long ImageBase = 0x0800_0000;

    /// <summary>
    /// One API and one driver serve every job of the run, so what one job writes into the API's
    /// flash is what the next job reads.
    /// </summary>
    public readonly VhdlMB3_V03Api Api = new VhdlMB3_V03Api();
    public readonly AlgoStm32U5 Driver = new AlgoStm32U5();

    public Host(bool chipInSocket = true)
    {
        Api.ChipInSocket = chipInSocket;
        Driver.FpgaApi = Api;
        Driver.DutId = 1;
        // The operator's voltage choice: the driver leaves it at None, which powers the chip at 0 V.
        Driver.IoVoltageLevels = VoltageLevels._3v3;
        // Init comes last, after the API, socket number and voltage are in place, because the
        // driver is handed its hardware before Init.
        Driver.Init();
    }

    public static int Main(string[] args)
    {
        // Only the flag is dropped, wherever it appears; all other arguments, file names included,
        // keep their order in the queue.
        var jobs = new Queue<string>(args.Where(arg => arg != "--empty-socket"));
        if (jobs.Count == 0)
        {
            Console.WriteLine("usage: [--empty-socket] JOB [FILE] ...  with JOB: program FILE, verify FILE, read FILE, erase, info, blankcheck");
            return 2;
        }
        var host = new Host(!args.Contains("--empty-socket"));
        var errors = new Collection<DriverValidationError>();
        // Validation runs once for the whole run, and a failure ends it with exit code 1 before
        // any power is applied.
        if (!host.Driver.Validate(ref errors))
        {
            Console.WriteLine("driver: validation failed");
            return 1;
        }

        var failed = false;
        while (jobs.Count > 0)
        {
            var job = jobs.Dequeue();
            // After program, verify or read, the next argument is always taken as the file name,
            // even if it is a job word: "read erase" writes to a file named erase. When no
            // argument is left, file stays null.
            var file = job is "program" or "verify" or "read" && jobs.Count > 0 ? jobs.Dequeue() : null;
            // The socket is tested before every job, not only the first; an empty socket ends the
            // run with exit code 1 and skips the remaining jobs.
            if (host.Driver.DoEmptySocketTest())
            {
                Console.WriteLine("socket empty");
                return 1;
            }
            // Power-up sits outside the try, so a failing power-up is never followed by a
            // power-down. Every exit from the try, including the unknown-job return, goes through
            // the finally.
            host.Driver.PowerUp.Run();
            try
            {
                string text = "";
                switch (job)
                {
                    case "program": host.Program(File.ReadAllBytes(file)); break;
                    case "verify": host.Verify(File.ReadAllBytes(file)); break;
                    case "read": File.WriteAllBytes(file, host.Read()); text = "to " + file; break;
                    case "erase": host.Erase(); break;
                    case "info": text = host.Info(); break;
                    case "blankcheck":
                        var address = host.BlankCheck();
                        text = address < 0 ? "" : $"not blank at 0x{address:X8}";
                        break;
                    default:
                        Console.WriteLine($"{job}: unknown job");
                        return 2;
                }
                // The verdict rests on the text: a blank check that found data fails, and any
                // other job passes when it returns without a ViperException.
                var pass = !text.StartsWith("not blank");
                failed |= !pass;
                // TrimEnd drops the space left by an empty text, so a plain pass prints as "erase:
                // pass".
                Console.WriteLine($"{job}: {(pass ? "pass" : "fail")} {text}".TrimEnd());
            }
            catch (ViperException e)
            {
                // Other exceptions, such as file errors, are not caught here and end the run,
                // though the finally still powers down.
                Console.WriteLine($"{job}: fail {e.ErrorCode} {e.Message}");
                failed = true;
            }
            finally
            {
                host.Driver.PowerDown.Run();
            }
        }
        // Exit code 0 only when every job passed. Usage errors and unknown jobs return 2 earlier.
        return failed ? 1 : 0;
    }

    //----------------------------------------------------------------------------
    // * Jobs, each through the driver's own calls
    //----------------------------------------------------------------------------
    public void Program(byte[] image) => RunPageQueue(JobProcess.Program, JobBceProcessErase.Erase, image);

    /// <summary>
    /// Verify passes no erase step, so the chip's content is compared as it stands.
    /// </summary>
    public void Verify(byte[] image) => RunPageQueue(JobProcess.Verify, JobBceProcessErase.None, image);

    /// <summary>
    /// Erase keeps the driver's current JobProcessEnum and passes an empty image, which enables no
    /// region that starts at or above ImageBase.
    /// </summary>
    public void Erase() => RunPageQueue(Driver.JobProcessEnum, JobBceProcessErase.Erase, Array.Empty<byte>());

    /// <summary>
    /// Returns the text of the queue's GetDeviceInfo entry, or null when the pretest queue for
    /// regions 0 and 1 holds none.
    /// </summary>
    public string Info() => RunQueue(Driver.ConstructOperationQueue(ExecutionFlowType.PretestOnly, new[] { 0, 1 }), null);

    public byte[] Read()
    {
        RunPreRegionOperations();
        // The regions' full contents are joined in list order, so gaps between region addresses
        // leave no trace in the file.
        return Driver.MemoryRegions.SelectMany(ReadRegion).ToArray();
    }

    /// <summary>
    /// Returns the first address that is not blank, or -1 when every region is blank.
    /// </summary>
    public long BlankCheck()
    {
        RunPreRegionOperations();
        foreach (var region in Driver.MemoryRegions)
        {
            // Each region is read completely first. Its bytes are then fed to the region's first
            // blank-check operation, while the first non-blank address is found here by comparing
            // each byte against RepeatData.
            var content = ReadRegion(region);
            var operation = region.BlankCheckOperation[0];
            var repeat = operation.RepeatData;
            long first = -1;
            operation.BeginRange(region, 0);
            foreach (var slice in Transfers(region, content))
            {
                operation.BeginWrite(slice);
                // The index of the first byte in this transfer that differs from the pattern, or
                // -1; the pattern restarts at each transfer.
                var index = Enumerable.Range(0, slice.Data.Length).FirstOrDefault(i => slice.Data[i] != repeat[i % repeat.Length], -1);
                if (first < 0 && index >= 0)
                    first = region.MemoryMapOffset + slice.SliceOffset * region.SliceSizeBytes + index;
                operation.EndWrite(slice);
            }
            operation.EndRange(null);
            // The first region with data ends the check; later regions are neither read nor
            // checked.
            if (first >= 0)
                return first;
        }
        return -1;
    }

    //----------------------------------------------------------------------------
    // * Running the driver's operations as the programmer does
    //----------------------------------------------------------------------------
    private void RunPageQueue(JobProcess process, JobBceProcessErase bce, byte[] image)
    {
        Driver.JobProcessEnum = process;
        Driver.JobBceProcessEnum = bce;
        // A region is enabled when the image reaches past its start. A region at 0x0810_0000 lies
        // 0x10_0000 past ImageBase, so it is enabled only for images longer than 0x10_0000 bytes.
        var regions = Enumerable.Range(0, Driver.MemoryRegions.Count).Where(i => image.Length > Driver.MemoryRegions[i].MemoryMapOffset - ImageBase);
        RunQueue(Driver.ConstructOperationQueue(ExecutionFlowType.Page, regions.ToArray()), image);
    }

    /// <summary>
    /// Returns the device info when the queue asks for it.
    /// </summary>
    private string RunQueue(Queue<DriverOperation> queue, byte[] image)
    {
        string info = null;
        foreach (var entry in queue)
        {
            switch (entry.Type)
            {
                case DriverOperationType.Pre:
                case DriverOperationType.Erase:
                    ((IRun)entry.Operation).Run();
                    break;
                case DriverOperationType.Program:
                case DriverOperationType.Verify:
                    // Each enabled region is written through its operation whose Name equals the
                    // entry type's name, "Program" or "Verify", and gets only its own part of the
                    // image.
                    foreach (var index in entry.Regions)
                        Write(Driver.MemoryRegions[index], entry.Type.ToString(), RegionImage(Driver.MemoryRegions[index], image));
                    break;
                case DriverOperationType.GetDeviceInfo:
                    // If several GetDeviceInfo entries occur, the last one's text is returned.
                    info = Driver.CollectDeviceInfo();
                    break;
            }
        }
        return info;
    }

    private void RunPreRegionOperations()
    {
        foreach (IRun operation in Driver.PreRegionOperations)
            operation.Run();
    }

    private void Write(MemoryRegionV4 region, string name, byte[] data)
    {
        var operation = (IConsumeDataV3)region.Operations.First(o => o.Name == name);
        operation.BeginRange(region, 0);
        foreach (var slice in Transfers(region, data))
        {
            // The data goes to the API before BeginWrite, because the API's Write_DMA and
            // Verify_DMA commands use the data handed over beforehand and fail when none is
            // pending.
            Api.StartWriteDmaTransfer(slice.Data, (int)slice.Length);
            operation.BeginWrite(slice);
            operation.EndWrite(slice);
        }
        operation.EndRange(null);
    }

    private byte[] ReadRegion(MemoryRegionV4 region)
    {
        var operation = (IProduceDataV3)region.Operations.First(o => o.Name == "Read");
        // The buffer has the full, unpadded region size. Transfers hands out copies of it, so each
        // filled slice must be copied back at its slice offset, or its data would be lost.
        var data = new byte[region.Size];
        operation.BeginRange(region, 0);
        foreach (var slice in Transfers(region, data))
        {
            operation.Read(slice);
            slice.Data.CopyTo(data, slice.SliceOffset * region.SliceSizeBytes);
        }
        operation.EndRange(null);
        return data;
    }

    /// <summary>
    /// The part of the image that falls in the region, padded with 0xFF to whole slices.
    /// </summary>
    private static byte[] RegionImage(MemoryRegionV4 region, byte[] image)
    {
        var start = (int)(region.MemoryMapOffset - ImageBase);
        // The clamp gives 0 bytes when the image ends before the region, and never more than the
        // region size.
        var length = (int)Math.Clamp(image.Length - start, 0, region.Size);
        // Rounds up to whole slices: with 0x2000-byte slices and 0x2100 image bytes, slices is
        // (0x2100 + 0x1FFF) / 0x2000 = 2, so 0x4000 bytes go out, and the last 0x1F00 of them are
        // 0xFF.
        var slices = (length + region.SliceSizeBytes - 1) / region.SliceSizeBytes;
        var data = Enumerable.Repeat((byte)0xFF, (int)(slices * region.SliceSizeBytes)).ToArray();
        Array.Copy(image, start, data, 0, length);
        return data;
    }

    /// <summary>
    /// Slices of the region's slice size joined into transfers of at most MaxDmaTransferSize bytes,
    /// each a copy of its part of data.
    /// </summary>
    private static IEnumerable<Slice> Transfers(MemoryRegionV4 region, byte[] data)
    {
        var most = long.Parse(region.RegionFeature["MaxDmaTransferSize"]);
        // The last transfer is shorter when the length is not a multiple of most: 0x5000 bytes
        // with most 0x2000 give transfers of 0x2000, 0x2000 and 0x1000 bytes.
        for (long offset = 0; offset < data.Length; offset += most)
        {
            // SliceOffset is the transfer's start in slices, by integer division: with 0x400-byte
            // slices, those transfers get 0, 8 and 16.
            yield return new Slice(offset / region.SliceSizeBytes, data.AsSpan((int)offset, (int)Math.Min(most, data.Length - offset)).ToArray());
        }
    }

    private record Slice(long SliceOffset, byte[] Data) : IMultiSlice
    {
        public long Length => Data.Length;
    }
}
