// Stand-in for the programmer framework's driver interface (DataIO.Viper.DriverInterface.Driver) and
// its memory region base (DataIO.Viper.DriverBase.Driver): the types a host uses to run a driver.
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }

        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>
    /// A transfer handed to a region operation: SliceOffset counts slices from the region's start.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }

        long Length { get; }

        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
        long SliceSizeBytes { get; }
    }

    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void BeginWrite(IMultiSlice slice);

        void EndWrite(IMultiSlice slice);

        void EndRange(int[] rangeCrc);
    }

    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }
    }

    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);

        void Read(IMultiSlice dataSlice);

        void EndRange(int[] rangeCrc);
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IOperation operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }

        public IOperation Operation { get; }

        public int[] Regions { get; }
    }

    public class DriverValidationError
    {
    }

    public enum ExecutionFlowType
    {
        Page,
        PretestOnly
    }

    public enum DriverOperationType
    {
        Pre,
        Erase,
        Program,
        Verify,
        GetDeviceInfo
    }

    public enum ConfigurationAccess
    {
        ReadOnly,
        RW
    }

    public enum ConfigurationPresentation
    {
        Decimal,
        Hexadecimal
    }

    public enum Condition
    {
        IsChecked
    }

    /// <summary>
    /// Marks a driver setting that the host shows to the operator.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, ConfigurationPresentation presentation = ConfigurationPresentation.Decimal)
        {
            Presentation = presentation;
        }

        public ConfigurationPresentation Presentation { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string name, Condition condition, bool value)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class MemoryRegionAttribute : Attribute
    {
        public MemoryRegionAttribute(string core)
        {
        }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long size, int unitSize, int alignment, byte blankValue, long sliceSizeBytes, bool readOnly, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
            Size = size;
            SliceSizeBytes = sliceSizeBytes;
            MemoryMapOffset = memoryMapOffset;
            RegionFeature = regionFeature;
        }

        public string Name { get; }

        public long Size { get; }

        public long SliceSizeBytes { get; }

        public long MemoryMapOffset { get; }

        public IDictionary<string, string> RegionFeature { get; }

        public List<IOperation> Operations { get; } = new List<IOperation>();

        public List<IRepeatDataV3> BlankCheckOperation { get; } = new List<IRepeatDataV3>();
    }
}
