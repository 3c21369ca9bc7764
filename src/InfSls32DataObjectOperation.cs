/*
 * Describes one data object as a memory region. The base class takes the region geometry and the
 * shared feature dictionary. This type adds the object number and two address bytes that the read,
 * write and verify operations put into their device commands. It also holds metadata settings a
 * user can edit, which start disabled, in creation state, and with default read and change access
 * strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoInfSLS32A
{
    // This class is designed as MemoryRegion for the Data Objects - Regions

    public class InfSls32DataObjectOperation : MemoryRegionV4
    {

        /// <summary>
        /// addr1 and addr2 are the bytes placed right after the read command byte in the read and
        /// verify frames and passed to the write helper. dataObjNumber is passed along with each
        /// helper call.
        /// </summary>
        public InfSls32DataObjectOperation(string name, 
                                            long numSlices, 
                                            long sliceSize, 
                                            long startAddress, 
                                            byte blankState, 
                                            long minSubRangeSize, 
                                            bool singleImagePerRegion, 
                                            long memoryMapOffset, 
                                            IDictionary<string, string> regionFeature, 
                                            byte dataObjNumber,
                                            byte addr1,
                                            byte addr2):

            base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset, regionFeature)
        {
            DataObjNumber = dataObjNumber;
            AddressByte1 = addr1;
            AddressByte2 = addr2;
            // Metadata changes stay off unless the user turns them on in configuration.
            EnableModifyStateAndChangeAccessCondition = false;
            ValueLcso = SfValueLcso.LcsoCreationState;
            _readAccess = "00";
            _changeAccess = "E1-FC-04";
        }

        [Configurable("Modify Access Condition & Object State - Enable:", ConfigurationAccess.Viper, "Enable for changing object META data", "DataObjectConfig")]
        public bool EnableModifyStateAndChangeAccessCondition { get; set; }

        [Configurable("LcsO ", ConfigurationAccess.Viper, "Life cycle State of object", "DataObjectConfig")]
        public SfValueLcso ValueLcso { get; set; }

        private string _readAccess;
        [Configurable("Read Access Condition: Define the read access condition based on LcsO, LcsA and LcsG ", ConfigurationAccess.Viper, "Define the read access condition. Use HEX values separated by a '-' - Example: E1-FC-04 ", "DataObjectConfig")]
        public string ReadAccessCondition
        {
            get
            {
                // A stored null comes back as an empty string, so readers of this property never
                // get null.
                return _readAccess ?? string.Empty;
            }
            set
            {
                _readAccess = value;
            }
        }

        private string _changeAccess;
        [Configurable("Change Access Condition: Define the change access condition based on LcsO, LcsA and LcsG ", ConfigurationAccess.Viper, "Define the change access condition. Use HEX values separated by a '-' - Example: E1-FC-04 ", "DataObjectConfig")]
        public string ChangeAccessCondition
        {
            get
            {
                // Same null-to-empty rule as ReadAccessCondition.
                return _changeAccess ?? string.Empty;
            }
            set
            {
                _changeAccess = value;
            }
        }

        /// <summary>
        /// Set only in the constructor here. They are public fields so the operations can read them
        /// when building frames.
        /// </summary>
        public byte DataObjNumber;
        public byte AddressByte1;
        public byte AddressByte2;

        public enum SetupState { [Description("0x0: None (default) ")] NoneState, [Description("0x1: Data Write State")] DataWriteState, [Description("0x2: META Data Write State State")] MetaDataWriteState, [Description("0x3: Verify State State")] VerifyState, }
        /// <summary>
        /// Each value adds one more low bit than the one before: 1, 3, 7, 15. The Description texts
        /// show those codes in hex.
        /// </summary>
        public enum SfValueLcso { [Description("0x1: Creation State (default)")] LcsoCreationState = 1, [Description("0x3: Initialization State")] LcsoInitializationState = 3, [Description("0x7: Operational State")] LcsoOperationalState = 7, [Description("0xF: Termination State")] LcsoTerminationState = 15, }
        
    }
}
