/*
 * Writes new lifecycle state and access-condition metadata to one data object described by an
 * InfSLS32DataObjectOperationTag. Run reads the object's current metadata and stops if the chip's
 * LcsO is already above the configured value. It then converts the read and change access
 * condition strings to byte arrays, checks the error register, and has WriteMetaData send a single
 * command frame built from them. Validate runs both access condition strings through the shared
 * InfSls32Data checks. The data object's address bytes select the target, and its number labels
 * names and messages.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using AlgoI2CPhy;
using ViperExceptions;
using Newtonsoft.Json;
using AlgoI2C;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;

namespace AlgoInfSLS32A
{
    public class InfSls32WriteDataObjectMetaDataTag : IRun, IOperation
    {
        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        private readonly InfSls32Data _i2CSls32Data;
        private readonly InfSLS32DataObjectOperationTag _dataObject;
        private readonly string _name;
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Instantiates a new instance of the <see cref="InfSls32WriteDataObjectMetaDataTag"/> class.
        /// </summary>
        /// <param name="api">The access of I2C API</param>
        /// <param name="parameters">The SLS32 Parameters</param>
        /// <param name="i2CSls32Data">The data structure for Infineon SLS32 I2C </param>
        /// <param name="dataObject">Data object structure</param>
        public InfSls32WriteDataObjectMetaDataTag(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSLS32DataObjectOperationTag dataObject)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2CSls32Data;
            _dataObject = dataObject;
            Enabled = true;

            // The step name carries the data object number, for example "Write META Data for Data
            // Object 3", so each object gets a distinct step name.
            _name = string.Format("Write META Data for Data Object {0}", _dataObject.DataObjNumber);
        }

        public void Run()
        {
            // The step is a no-op unless the data object enables changing state and access
            // conditions.
            if (_dataObject.EnableModifyStateAndChangeAccessCondition)
            {
                SLS32MetaDataObject metaData;
                _i2CSls32Data.ReadMetaData(out metaData, _parms.DutId, _dataObject.AddressByte1, _dataObject.AddressByte2, string.Format("Data Object {0}", _dataObject.DataObjNumber));

                // The lifecycle value may stay equal or increase but not decrease: if the chip
                // already reports a higher LcsO, the step throws before writing. Chip 5 with
                // setting 1 throws; chip 1 with setting 5 proceeds.
                if (metaData.Lcso > (byte)_dataObject.ValueLcso)
                {
                    Logger.Debug(string.Format(" LcsO from chip:{0} - LcsO from setting:{1}", metaData.Lcso, (byte)_dataObject.ValueLcso));
                    throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Dut {0}: Life Cycle Status of arbitrary data object {1} in chip is higher than desired setting  {0} - ErrorCode:{1:X2}", _parms.DutId, _dataObject.DataObjNumber));
                }

                byte[] racByte;
                _i2CSls32Data.TranslateStateStringToByte(out racByte, _dataObject.ReadAccessCondition, _dataObject.DataObjNumber, "Read Access Condition");
                byte[] cacByte;
                _i2CSls32Data.TranslateStateStringToByte(out cacByte, _dataObject.ChangeAccessCondition, _dataObject.DataObjNumber, "Change Access Condition");
                // Reads the error register as a pre-check; the returned code is ignored here.
                _i2CSls32Data.CheckErrorRegister(" Write META Data - Pre-Check");

                WriteMetaData(racByte, cacByte, (byte)_dataObject.ValueLcso, _dataObject.AddressByte1, _dataObject.AddressByte2);
            }
        }

        //Below section is regarding validation of JSON data
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        public bool Enabled { get; set; }

        public string Name
        {
            get
            {
                return _name;
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Returns true when either access condition has an error.
            bool errorFound = _i2CSls32Data.ValidateCustomerSettings(ref errors, _dataObject.ReadAccessCondition, _dataObject.DataObjNumber, "Read Access Condition");
            // The second check runs even when the first found an error, so both conditions report
            // into the same errors collection.
            if (_i2CSls32Data.ValidateCustomerSettings(ref errors, _dataObject.ChangeAccessCondition, _dataObject.DataObjNumber, "Change Access Condition") == true)
            {
                errorFound = true;
            }

            return errorFound;
        }

        public bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public string Put(string cmd)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }


        //IOperation for Flash Step use
        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        //IRun for Run Step use
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Builds the metadata block and frames it. The block is 13 bytes, plus 2 + length for each
        /// non-empty condition. With a two-byte CAC and empty RAC it is 13 + 4 = 17, so byte 3
        /// holds 13 and byte 9 holds 7.
        /// </summary>
        private void WriteMetaData(byte[] RacArray, byte[] CacArray, byte LcsoValue, byte addr1, byte addr2)
        {
            int commandLength = 13;
            if (RacArray.Length != 0)
            {
                commandLength = commandLength + 2 + RacArray.Length;
            }

            if (CacArray.Length != 0)
            {
                commandLength = commandLength + 2 + CacArray.Length;
            }

            byte[] CmdWriteMetadata = new byte[commandLength];

            CmdWriteMetadata[0] = 0x82;
            CmdWriteMetadata[1] = 0x01;
            CmdWriteMetadata[2] = 0;
            CmdWriteMetadata[3] = (byte)(commandLength - 4);                            // APDU length
            CmdWriteMetadata[4] = addr1;                                                // fileId 
            CmdWriteMetadata[5] = addr2;
            CmdWriteMetadata[6] = 0;
            CmdWriteMetadata[7] = 0;
            CmdWriteMetadata[8] = 0x20;
            CmdWriteMetadata[9] = (byte)(commandLength - 10);                           // meta block length
            CmdWriteMetadata[10] = 0xC0;
            CmdWriteMetadata[11] = 0x01;
            CmdWriteMetadata[12] = LcsoValue;

            // Writing continues after the LcsO at index 12 using pre-increment. The change
            // condition (tag 0xD0) comes before the read condition (tag 0xD1), each as tag,
            // length, bytes; an empty array adds no entry.
            byte intIndex = 12;
            if (CacArray.Length != 0)
            {
                CmdWriteMetadata[++intIndex] = 0xD0;
                CmdWriteMetadata[++intIndex] = (byte)CacArray.Length;
                foreach (byte b in CacArray)
                    CmdWriteMetadata[++intIndex] = b;
            }

            if (RacArray.Length != 0)
            {
                CmdWriteMetadata[++intIndex] = 0xD1;
                CmdWriteMetadata[++intIndex] = (byte)RacArray.Length;
                foreach (byte b in RacArray)
                    CmdWriteMetadata[++intIndex] = b;
            }

            // The frame is the block plus six bytes: four leading bytes, with byte 2 set to the
            // block length plus one, and two trailing zero bytes. For the 17-byte example the
            // frame is 23 bytes and byte 2 is 18.
            byte[] message = new byte[CmdWriteMetadata.Length + 6];
            message[0] = 0x00;
            message[1] = 0x00;
            message[2] = (byte)(CmdWriteMetadata.Length + 1);
            message[3] = 0x00;

            //copy the APDU buffer
            Array.Copy(CmdWriteMetadata, 0, message, 4, CmdWriteMetadata.Length);

            message[CmdWriteMetadata.Length + 4] = 0x00;
            message[CmdWriteMetadata.Length + 5] = 0x00;

            // This hex dump of the frame appears only in the error log and the exception text.
            StringBuilder sb = new StringBuilder();
            foreach (byte b in message)
                sb.Append(string.Format("{0:X2} ", b));

            byte[] recvAlive;
            byte StatusWord;
            _i2CSls32Data.WriteCommandFrame(out recvAlive, out StatusWord, 0x80, message, (uint)message.Length, false);

            // With no reply the step fails at once, before any control frame is sent.
            if (recvAlive == null)
            {
                throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Failed to write META data."));
            }

            // Sent before checking the reply, so the exchange is closed whether the write
            // succeeded or not.
            _i2CSls32Data.WriteControlFrame();

            // A 0xFF first byte marks a rejected write; the error register code is read and
            // included in the exception.
            if (recvAlive[0] == 0xFF)
            {
                Logger.Info("   DUT{0} - Write META Data ERROR - CMD: {1}  ", _parms.DutId, sb.ToString());
                byte errorCode = _i2CSls32Data.CheckErrorRegister(" Write META Data ");
                throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Failed to write the META DATA - Check your META data settings or chip is alread locked: {0} - ErrorCode:{1:X2}", sb.ToString(), errorCode));
            }
        }
    }
}
