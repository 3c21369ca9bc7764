/*
 * Reads a byte range of one data object from the device into the buffer the framework supplies.
 * Read turns the slice offset and count into a 16-byte read-object frame and sends it through the
 * shared InfSls32Data helper. It then copies the reply into the slice. The range hooks are empty,
 * and the operation reports that it does not modify the device.
 */
using System;
using AlgoFoundation;
using AlgoI2CPhy;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using ViperExceptions;
using Newtonsoft.Json;
using AlgoI2C;

namespace AlgoInfSLS32A
{

    [Serializable]
    public class InfSls32DataObjectReadOperation : IProduceDataV3
    {

        public InfSls32DataObjectReadOperation(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSls32DataObjectOperation dataObject)
        {
            _api = api;
            _parms = parameters;
            _i2CSls32Data = i2CSls32Data;
            _dataObject = dataObject;
        }

        public void EndRange()
        {
        }

        public long SliceSize { get { return _parms.PageSize; } }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }


        /// <summary>
        /// The slice buffer must be at least as long as the reply, since the reply is copied to its
        /// start.
        /// </summary>
        public void Read(IMultiSlice dataSlice)
        {
            Console.WriteLine("   DUT{0} - Read Operation - Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                              _parms.DutId, dataSlice.NumberOfSlices, dataSlice.SliceOffset, dataSlice.Data.Length);

            // The slice count and offset go straight into the frame as length and offset, which
            // are byte values while PageSize is 1. For example, a slice of 100 at offset 0x20 asks
            // for 100 bytes starting at byte 0x20.
            long pages = dataSlice.NumberOfSlices;
            long index = dataSlice.SliceOffset;
            byte[] result = null;

            // The frame has 16 entries, matching the length 16 passed with it below. The offset
            // and length bytes come from SecondByte and LowByte of the shared InfSls32Data.
            byte[] commandData = new byte[]
            {
                0x00,                                           // not applicable - count calculated by library
                0x00,                                           // not applicable - count calculated by library
                0x0B,                                           // 11 bytes in this case.
                0x00,                                           // Fragmentation
                0x01,                                           // Transmission protocol control - 1
                0x00,                                           // Transmission protocol control - 2
                0x00,                                           // Transmission protocol control - 3
                0x06,                                           // Command: CMD_ReadObject
                _dataObject.AddressByte1,
                _dataObject.AddressByte2,
                _i2CSls32Data.SecondByte(index),
                _i2CSls32Data.LowByte(index),
                _i2CSls32Data.SecondByte(pages),
                _i2CSls32Data.LowByte(pages),
                0x00,                                           // not applicable
                0x00,                                           // not applicable
            };

            // As an out parameter, result must be assigned by the helper; the null check below
            // covers the case where it assigns null.
            _i2CSls32Data.WriteCommandReadMultiPagesRetry(out result, 0x80, commandData, 16, _dataObject.DataObjNumber, "Reading Data Object");

            // Check if we received something at all
            if (result == null)
            {
                throw new ViperException(ErrorCodes.UnexpectedResultLength, string.Format(" FAIL: No data from object provided "));
            }

            // Check the result length... If it's not the right length something's gone wrong.. have to consider what could cause this
            if (result.Length <= pages)
            {
                // A reply up to the requested length is accepted. For a 100-byte request, a
                // 60-byte reply fills the first 60 bytes of the buffer and leaves the rest as they
                // were, while a 101-byte reply throws below.
                Array.Copy(result, 0, dataSlice.Data, 0, result.Length);
            }
            else
            {
                // In this message the length goes in slot 0 and the object number in slot 1.
                throw new ViperException(ErrorCodes.UnexpectedResultLength, string.Format("Data object {1} length result is not a match. Length=0x{0:X4} ", result.Length, _dataObject.DataObjNumber));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // This part is empty
        }

        public void EndRange(int[] rangeCrc)
        {
            // This part is empty
        }

        /// <summary>
        /// Optional, and reported as not changing the device.
        /// </summary>
        public bool Optional { get { return true; } }
        public string Name { get { return "Read"; } }
        public bool ModifiesDevice { get { return false; } }

        protected SLS32Parameters _parms;
        protected IAlgoI2CApi _api;

        // Sfyx device driver type definitions
        protected InfSls32DataObjectOperation _dataObject;
        protected InfSls32Data _i2CSls32Data;

        /// <summary>
        /// Reports no errors without checking anything. Test also returns false, and Get and Put
        /// return null.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors) { return false; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
