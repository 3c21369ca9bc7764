/*
 * Checks that a range of one data object reads back exactly as the slice data. BeginWrite builds
 * the same 16-byte read-object frame as the read operation and reads through the shared
 * InfSls32Data helper. It throws if the reply length or any byte differs. The other hooks do
 * nothing, so each slice is checked on its own.
 */
using System;
using AlgoI2CPhy;

using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase.Driver;
using Newtonsoft.Json;

using System.Collections.ObjectModel;
using ViperExceptions;
using AlgoFoundation;
using AlgoI2C;
using System.Linq;

namespace AlgoInfSLS32A
{
    [Serializable]
    public class InfSls32DataObjectVerifyOperation : IConsumeDataV3
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        public InfSls32DataObjectVerifyOperation(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSls32DataObjectOperation dataObject)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2CSls32Data;
            _dataObject = dataObject;
        }
        public long SliceSize { get { return _parms.PageSize; } }
        /// <summary>
        /// This receives data through BeginWrite, but it reads the device. The slice carries the
        /// expected bytes, not data to program.
        /// </summary>
        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine("   DUT{0} - Verify Operation at Obj {4} - BeginWrite: Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                              _parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, _dataObject.DataObjNumber);

            // Offset and count are the slice's own values, which are byte counts while PageSize is
            // 1.
            long pages = slice.NumberOfSlices;
            long index = slice.SliceOffset;
            byte[] result;

            byte[] commandData = new byte[]
            {
                0x00,                                           // not applicable - written by library
                0x00,                                           // not applicable - written by library
                0x0B,                                           // Logical Length of 11 T1oI2C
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
                0x00,                                           // not applicable - 
                0x00,                                           // not applicable -
            };

            // The frame matches the read operation's frame byte for byte, so both request the same
            // range for the same slice.
            _i2CSls32Data.WriteCommandReadMultiPagesRetry(out result, 0x80, commandData, 16, _dataObject.DataObjNumber, "read data object");

            // Unlike the read operation, a short reply fails here. For a 100-byte slice, a 60-byte
            // reply throws.
            if (result.Length != pages)
            {
                throw new ViperException(ErrorCodes.UnexpectedResultLength, string.Format("Data object {0} length result is not a match. Length=0x{1:X4} ", _dataObject.DataObjNumber, result.Length));
            }

            // Compares the reply with the first slice.Length bytes of the buffer, which may be
            // longer. SequenceEqual also requires equal counts, so slice.Length must equal the
            // reply length, for example 100 and 100.
            if (!result.SequenceEqual(slice.Data.Take((int)slice.Length)))
            {
                throw new ViperException(ErrorCodes.DataVerifyError, string.Format("Data verify error - Data from chip is not a match."));
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        public void EndRange()
        {
        }

        /// <summary>
        /// Reports no errors without checking anything; Test also returns false.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// Optional, and reported as not changing the device even though it sits among the consume
        /// operations.
        /// </summary>
        public bool Optional { get { return true; } }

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

        public string Name { get { return "Verify"; } }
        public bool ModifiesDevice { get { return false; } }

        protected SLS32Parameters _parms;
        protected IAlgoI2CApi _api;

        // Sfyx device driver type definitions
        protected InfSls32DataObjectOperation _dataObject;
        protected InfSls32Data _i2CSls32Data;
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
