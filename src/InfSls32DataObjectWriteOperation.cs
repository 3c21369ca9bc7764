/*
 * Programs one slice of a data object. BeginWrite passes the object's address bytes, the slice
 * offset and the slice bytes to the shared InfSls32Data write helper, then formats the reply as
 * hex for messages. When the reply's first byte is 0xFF, it reads the device error register and
 * throws a communication error. The range hooks are empty, and the operation reports that it
 * modifies the device.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;
using System.Text;

namespace AlgoInfSLS32A
{
    [Serializable]
    public class InfSls32DataObjectWriteOperation : IConsumeDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public InfSls32DataObjectWriteOperation(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSls32DataObjectOperation dataObject)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2CSls32Data;
            _dataObject = dataObject;
        }

        public long SliceSize { get { return _parms.PageSize; } }

        public void BeginWrite(IMultiSlice slice)
        {
            Console.WriteLine("   DUT{0} - WriteOperation at Obj {4} - BeginWrite: Size:0x{1:X}, Offset:0x{2:X} - BufferSize:0x{3:X} ",
                              _parms.DutId, slice.NumberOfSlices, slice.SliceOffset, slice.Data.Length, _dataObject.DataObjNumber);

            StringBuilder sb;

            // pages is the byte count given to the helper below while PageSize is 1. For example,
            // a 100-slice write sends 100 bytes starting at SliceOffset.
            long pages = slice.NumberOfSlices;
            long index = slice.SliceOffset;
            byte[] result;

            byte[] commandData = new byte[pages + 14];
            commandData[3] = 0x00;
            commandData[4] = 0x02;          // 2CMD Lower - Common Data Command Queue
            commandData[5] = 0x40;          // 2CMD Upper  0x40 Write CTO object
            commandData[6] = _i2CSls32Data.SecondByte(pages + 4);
            commandData[7] = _i2CSls32Data.LowByte(pages + 4);    
            commandData[8] = _dataObject.AddressByte1;
            commandData[9] = _dataObject.AddressByte2;
            commandData[10] = _i2CSls32Data.SecondByte(index);       // Index High incremented a page count
            commandData[11] = _i2CSls32Data.LowByte(index);          // Index Low  incremented a page count
            Array.Copy(slice.Data, 0, commandData, 12, pages);

            // index is narrowed to int and pages to uint for the helper, and slice.Data is passed
            // as is, with pages as the number of bytes to take.
            _i2CSls32Data.WriteCommandWriteMultiPagesRetry(out result, _dataObject.AddressByte1, _dataObject.AddressByte2, (int)index, slice.Data, (uint)pages, _dataObject.DataObjNumber, "writing Data Object");

            // Builds a dash-separated hex view of the reply. For example, bytes 00 12 AB become
            // '00-12-AB'.
            sb = new StringBuilder();
            for (int i = 0; i < result.Length; ++i)
            {
                sb.Append(i < result.Length - 1 ? string.Format("{0:X2}-", result[i]) : string.Format("{0:X2}", result[i]));
            }

            // A leading 0xFF is the only reply treated as failure here. The error register is read
            // before throwing so its code can go into the exception text.
            if (result[0] == 0xFF)
            {
                Logger.Info("   DUT{0} - Write Data error - CMD: {1}  ", _parms.DutId, sb);
                byte reg = _i2CSls32Data.CheckErrorRegister(" Write Data ");
                throw new ViperException(ErrorCodes.DeviceCommunicationError, string.Format("Failed to write the DATA: {0} - ErrorCode:{1:X2}", sb, reg));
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
        /// Reports no errors without checking anything. Test also returns false, and Get and Put
        /// return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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

        public string Name { get { return "Program"; } }
        /// <summary>
        /// The name 'Program' and the modifying flag set this apart from the read and verify
        /// operations on the same region.
        /// </summary>
        public bool ModifiesDevice { get { return true; } }

        protected SLS32Parameters _parms;
        protected IAlgoI2CApi _api;

        // Sfyx device driver type definitions
        protected readonly InfSls32Data _i2CSls32Data;

        protected readonly InfSls32DataObjectOperation _dataObject;
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
