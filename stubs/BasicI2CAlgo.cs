// Stand-in for the programming system's driver framework: the I2C bus API, the I2C parameters and
// the base class of every I2C driver. It holds only the members the driver and its host call; it is
// not the system's own framework.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;

namespace AlgoI2CPhy
{
    public enum I2CVoltage
    {
        IoVoltage1_8_Volt,
        IoVoltage3_3_Volt,
        _5,
    }

    public enum I2CClock
    {
        _400k,
        Value1500kHz,
        Value3400kHz,
    }

    /// <summary>
    /// One read or write on the bus: the bytes read, and whether the device answered at all.
    /// </summary>
    public class I2CApiResponseFifo
    {
        public I2CApiResponseFifo(byte[] responseData, bool fail)
        {
            ResponseData = responseData;
            Fail = fail;
        }

        public byte[] ResponseData { get; }
        public bool Fail { get; }
        public string ResponseString { get { return Fail ? "no answer from the device" : BitConverter.ToString(ResponseData); } }
    }

    /// <summary>
    /// The programmer's I2C bus to the device in the socket, with its supplies and reset line.
    /// </summary>
    public interface IAlgoI2CApi
    {
        I2CClock ClockSpeed { set; }
        int AddressCount { set; }
        int DeviceSelectAddress { set; }
        int AddressIncrementSize { set; }

        /// <summary>
        /// Reads length bytes from a register of the device, after the given delays.
        /// </summary>
        I2CApiResponseFifo ReadFifoData(byte register, uint length, uint writeDelay = 0, uint readDelay = 0);
        void WriteFifoData(byte register, byte[] buffer, uint length, uint writeDelay, uint readDelay);
        void ResetCommandInterface();

        /// <summary>
        /// False holds the device in reset, true releases it.
        /// </summary>
        void SetReset(bool release);
        void VccPowerUp(float volt);
        void VioPowerUp(float volt);
        void VccPowerDown();
        void VioPowerDown();
    }
}

namespace AlgoI2C
{
    public class I2CParameters
    {
        public long SizeInPages { get; set; }
        public long PageSize { get; set; }
        public int PageProgDelay { get; set; }
        public int PageReadDelay { get; set; }
        public I2CVoltage IoVoltage { get; set; }
        public int BusyTimeoutMs { get; set; }
        public int InitTimeoutMs { get; set; }
        public I2CClock ClockSpeed { get; set; }
        public int AddressCount { get; set; }
        public int SlaveAddress { get; set; }
        public int DevAddressBitsInSlaveAddress { get; set; }
        public byte MfgId { get; set; }
        public byte[] ChipId { get; set; }
        public long NumUserPages { get; set; }
        public int DutId { get; set; }
        public int Cnt { get; set; }
        public int JobProcess { get; set; }
        public bool IsDebug { get; set; }
    }
}

namespace DataIO.Viper.DriverBase
{
    /// <summary>
    /// Base of an I2C driver: its identity, the settings the system fills in, the operation lists
    /// it builds in Init, and the system's services.
    /// </summary>
    public abstract class BasicI2CAlgo
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        protected BasicI2CAlgo()
        {
            InterposerPinResources = new List<IPinResource>();
            PreRegionOperations = new List<IRun>();
            PreRegionOperationsSet2 = new List<IRun>();
            PostRegionOperations = new List<IRun>();
            PostRegionOperationsSet2 = new List<IRun>();
            MemoryRegions = new List<IMemoryRegion>();
        }

        #region Identity

        public DriverFamilyFlag FamilyFlag { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public string Name { get; set; }
        public uint AlgoTypeVersion { get; set; }
        public uint Version { get; set; }
        public uint AlgoFlavor { get; set; }
        public uint DeviceId { get; set; }
        public ulong DriverId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string Keywords { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string DriverFeature { get; set; }
        public string FootNotes { get; set; }
        public string AdapterListString { get; set; }
        public List<uint> AdapterIds { get; set; }
        public string PartNamesString { get; set; }
        public List<string> PartNames { get; set; }
        public string[] FileNameList { get; set; }

        #endregion

        #region Device and job settings

        public IAlgoI2CApi I2CApi { get; set; }
        public int DutId { get; set; }
        public long NumUserPages { get; set; }
        public byte[] ChipId { get; set; }
        public I2CVoltage IoVoltage { get; set; }
        public I2CClock ClockSpeed { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public string[] PinResourceFilter { get; set; }
        public List<IPinResource> InterposerPinResources { get; set; }
        public Enum JobProcessEnum { get; set; }
        public Enum JobBceProcessEnum { get; set; }

        /// <summary>
        /// The system's chip-data service (serial numbers, Security Appliance); the host sets it.
        /// </summary>
        public Func<int, string, string, byte[], byte[]> ChipDataHandler { get; set; }

        #endregion

        #region Operations

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public List<IRun> PreRegionOperations { get; }
        public List<IRun> PreRegionOperationsSet2 { get; }
        public List<IRun> PostRegionOperations { get; }
        public List<IRun> PostRegionOperationsSet2 { get; }
        public List<IMemoryRegion> MemoryRegions { get; }

        #endregion

        public abstract void Init();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);
        public abstract string Put(string cmd);
        public abstract string CollectDeviceInfo();
        public abstract bool DoContinuityTest();
        public abstract bool DoEmptySocketTest();

        /// <summary>
        /// DeviceId from bit 40, Version from bit 32, AlgoTypeVersion from bit 20, AlgoFlavor from bit 8.
        /// </summary>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            return deviceId * 0x100_000_000_00UL + version * 0x100_000_000UL + algoTypeVersion * 0x100_000UL + algoFlavor * 0x100UL;
        }

        public List<uint> CreateAdapterListFromAdapterString(string adapters)
        {
            return adapters.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(uint.Parse).ToList();
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return partNames.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        /// <summary>
        /// Validates every operation of the lists; true when any of them reports an error.
        /// </summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool failed = false;
            foreach (IRun operation in operationLists.SelectMany(list => list))
            {
                if (operation.Validate(errors))
                {
                    failed = true;
                }
            }
            return failed;
        }

        /// <summary>
        /// Hands a request to the system's chip-data service; null when there is none.
        /// </summary>
        public byte[] InvokeProvideChipData(int dutId, string request, string flags, byte[] data)
        {
            return ChipDataHandler?.Invoke(dutId, request, flags, data);
        }
    }
}
