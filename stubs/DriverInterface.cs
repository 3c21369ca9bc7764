// Stand-in for the programming system's driver framework: the operation and region interfaces,
// validation errors, attributes, identity enums, exceptions and logger that the driver uses. It
// holds only the members the driver and its host call; it is not the system's own framework.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    /// <summary>
    /// A step that the system runs once: power up and down, and the pre- and post-region steps.
    /// </summary>
    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>
    /// A region operation that takes data from the system: Program and Verify.
    /// </summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginWrite(IMultiSlice slice);
    }

    /// <summary>
    /// A region operation that hands data to the system: Read.
    /// </summary>
    public interface IProduceDataV3 : IOperation
    {
        void Read(IMultiSlice slice);
    }

    public interface IMultiSlice
    {
        long NumberOfSlices { get; }
        long SliceOffset { get; }
        byte[] Data { get; }
        long Length { get; }
    }

    /// <summary>
    /// Slices of one byte each: NumberOfSlices bytes of Data, at SliceOffset in the region.
    /// </summary>
    public class MultiSlice : IMultiSlice
    {
        public MultiSlice(byte[] data, long sliceOffset, long numberOfSlices)
        {
            Data = data;
            SliceOffset = sliceOffset;
            NumberOfSlices = numberOfSlices;
        }

        public long NumberOfSlices { get; }
        public long SliceOffset { get; }
        public byte[] Data { get; }
        public long Length { get { return NumberOfSlices; } }
    }

    public interface IMemoryRegion
    {
        string Name { get; }
        long NumSlices { get; }
        List<IOperation> Operations { get; }
    }

    public enum ConfigurationAccess
    {
        ReadOnly,
        Viper,
    }

    /// <summary>
    /// Marks a setting that the system shows to the user and sets from the job.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string description, string group = null)
        {
        }
    }

    public enum ValidationErrorCode
    {
        CertificateStateNotSelected,
    }

    public enum DriverErrors
    {
        DriverConfiguration,
    }

    public enum VALIDATION_ERROR
    {
        INVALID_PROPERTIES,
    }

    public class DriverValidationError
    {
        /// <summary>
        /// The code is one of ValidationErrorCode, DriverErrors or a VALIDATION_ERROR number.
        /// </summary>
        public DriverValidationError(object code, string message)
        {
            Code = code.ToString();
            Message = message;
        }

        public string Code { get; }
        public string Message { get; }
    }

    public enum DriverFamilyFlag
    {
        Sls32,
    }

    public enum DriverReleaseStatus
    {
        Unreleased,
        Beta,
    }

    public enum ManufacturerList
    {
        Infineon,
    }
}

namespace DataIO.Viper.DriverInterface
{
    /// <summary>
    /// Marks a job process setting with its title, description and choices.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributes : Attribute
    {
        public ProcessAttributes(string name, string description, Type choices)
        {
        }
    }
}

namespace DataIO.Viper.Fpga
{
    public interface IPinResource
    {
        string PinName { get; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>
    /// A memory region of the device, with the operations the system runs on it.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long numSlices, long sliceSize, long startAddress, byte blankState, long minSubRangeSize, bool singleImagePerRegion, long memoryMapOffset, IDictionary<string, string> regionFeature)
        {
            Name = name;
            NumSlices = numSlices;
            Operations = new List<IOperation>();
        }

        public string Name { get; }
        public long NumSlices { get; }
        public List<IOperation> Operations { get; }
    }
}

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        AddOnWithErrorCode,
        AlgoEvalFail,
        DataConversionError,
        DataVerifyError,
        DeviceCommunicationError,
        DeviceEraseError,
        ExternalFail,
        FailFunctionalTest,
        I2CError,
        I2CStationAlreadyExists,
        ProvidedDataNotFound,
        UnexpectedResultLength,
    }

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ErrorCodes ErrorCode { get; }
    }
}

namespace DataIO.Logger
{
    /// <summary>
    /// Writes its formatted lines to the console.
    /// </summary>
    public class DAIOLogger
    {
        public void Info(string format, params object[] args)
        {
            Console.WriteLine(args.Length == 0 ? format : string.Format(format, args));
        }

        public void Debug(string message)
        {
            Console.WriteLine(message);
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            return new DAIOLogger();
        }
    }
}
