/*
 * Runs the I2C command sequence that puts an SLS32 device under test into programming mode, then
 * optionally reads object metadata. Run resets the shared InfSls32Data, does two FIFO reads, and
 * then sends three command frames in a fixed order: open application, read the security event
 * counter, read the UID. Each helper sends one command through InfSls32Data.WriteCommandFrame and
 * then writes a control frame, whatever the response was. Results are stored in the InfSls32Data
 * instance passed to the constructor, so later operations that share that instance can read them.
 */
using System;
using ViperExceptions;
using AlgoFoundation;
using AlgoI2CBasic;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using System.Collections.ObjectModel;
using System.Text;


namespace AlgoInfSLS32A
{
    /// <summary>
    /// Both an IRun step and an IOperation. Most of the interface members are fixed stubs, and only
    /// Run talks to the device.
    /// </summary>
    public class InfSls32EnterProgMode : IRun, IOperation
    {
     
    
		#region Driver Variables
		/// <summary>
		/// Supplies the DUT id for logging, the job process code and the three metadata counts used
		/// by Run.
		/// </summary>
		SLS32Parameters _parms;
        /// <summary>
        /// Low-level I2C API, used here only for the two FIFO reads at the start of Run.
        /// </summary>
        IAlgoI2CApi _api;
        /// <summary>
        /// Shared device state and frame helper. Run resets it first, then fills in
        /// SecurityEventCounter and UidData.
        /// </summary>
        InfSls32Data _i2CSls32Data;
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public InfSls32EnterProgMode(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2CSls32Data;
            Enabled = true;
        }
        #endregion

        #region IDriver members

        public bool Optional { get { return false; } }

		public bool Enabled { get { return true; } set { } }

		public string Name { get { return "Infineon SLS32 Enter Programming Mode"; } }

        public bool ModifiesDevice { get { return false; } }

        /// <summary>
        /// The order of steps matters: the code's own comment says the UID read is required before
        /// programming mode, and the metadata reads come only after it.
        /// </summary>
        public void Run()
        {

            // Clears earlier state before any command frame is sent, so values from a previous run
            // cannot leak into this one.
            _i2CSls32Data.Reset();

            // Nothing returned by these two reads is kept by this class.
            _api.ReadFifoData(0x84, 4, 0, 0);
            _api.ReadFifoData(0x81, 2, 0, 0);

            OpenApplication();
            ReadSecureEventCounter();

            ReadUid();  // Reads 0x19.  It is required to Init SLS32 in Programming Mode.

            // Read the META data when the job is Data Programming.
            if (_parms.JobProcess == 0xFF)
			{
                Logger.Info(" DUT{0}:   ****  Read META data, Cert, Arbi-Type 1 & 2, Root CA Cert **** ", _parms.DutId);
                Logger.Info(" DUT{0}:   ****  Count: {1}, {2}, {3} **** ", _parms.DutId, _parms.DataObjectCount, _parms.DataObjectCountType2, _parms.RootCaCertificateCount);
                _i2CSls32Data.ReadMetaData(_parms.DutId, 0xE0, 0xE0, "Vendor Certificate");
                _i2CSls32Data.ReadMetaData(_parms.DutId, 0xE0, 0xE1, "OEM Certificate");

                // Type 1 objects use low byte 208 + i. With DataObjectCount = 3, the bytes are
                // 0xD0, 0xD1 and 0xD2.
                for (int i = 0; i < _parms.DataObjectCount; i++)               // If Count is 0, skip
                {
                    _i2CSls32Data.ReadMetaData(_parms.DutId, 0xF1, (byte)(208 + i), $"Data Object Type 1 {i + 1}");
                }

                // Type 2 objects start at 224, so a count of 2 reads 0xE0 and 0xE1 under the 0xF1
                // high byte.
                for (int i = 0; i < _parms.DataObjectCountType2; i++)            // If Count is 0, skip
                {
                    _i2CSls32Data.ReadMetaData(_parms.DutId, 0xF1, (byte)(224 + i), $"Data Object Type 2 {i + 1}");
                }

                // Only the first two iterations issue a read. A count of 3 or more still reads
                // just 0xE8 and 0xEF.
                for (int i = 0; i < _parms.RootCaCertificateCount; i++)            // If Count is 0, skip
                {
                    
                    if (i == 0)
                    {
                        _i2CSls32Data.ReadMetaData(_parms.DutId, 0xE0, 0xE8, "Root CA Certificate 1");
                    }
                    else if (i == 1)
                    {
                       _i2CSls32Data.ReadMetaData(_parms.DutId, 0xE0, 0xEF, "Root CA Certificate 2");
                    }
               }
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
			return false;
		}

		public bool Test(Collection<DriverValidationError> errors)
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

		public byte[] PutData(byte[] data)
        {
			return new byte[0];
        }

		public byte[] GetData(byte[] data)
		{
			return new byte[0];
		}
        #endregion

		#region IOperation members
		/// <summary>
		/// Tells the caller to run this operation serially, not in parallel with others.
		/// </summary>
		public bool RunSerial
        {
            get { return true; }
        }
		#endregion

		#region Helpers

        /// <summary>
        /// A null response is taken to mean the chip is already in application mode and is not an
        /// error. A response whose first byte is 0xFF throws an I2CError. Any other response is
        /// accepted without further checks.
        /// </summary>
        void OpenApplication()
        {
            byte[] GenAuthAppl = new byte[] { 0x00, 0x00, 0x15, 0x00, 0xF0, 0x00, 0x00, 0x10,0xD2, 0x76, 0x00, 0x00, 0x04,
                                 0x47, 0x65, 0x6E, 0x41, 0x75, 0x74, 0x68, 0x41, 0x70, 0x70, 0x6C, 0x00, 0x00 };

            byte[] rxdata;
            byte status;
            Console.WriteLine(" DUT{0}: Open Application with UID ", _parms.DutId);
            _i2CSls32Data.WriteCommandFrame(out rxdata, out status, 0x80, GenAuthAppl, 26, false);

            if (rxdata == null)
            {
                Console.WriteLine(" PASS: Chip is already in Application Mode ");
            }
            else
            {
                if (rxdata[0] == 0xFF)
                    throw new ViperException(ErrorCodes.I2CError, $"Fail on OpenApplication command - 0x{rxdata[0]:X2}");
            }

            _i2CSls32Data.WriteControlFrame();
        }

        /// <summary>
        /// Only a 5-byte response is used: byte 4 becomes SecurityEventCounter. A null response is
        /// only logged, and any other length is silently ignored.
        /// </summary>
        void ReadSecureEventCounter()
        {
            // Header UID : 04 000B 0001 0006 E0C5 0000 0001 0000
            byte[] GetSecCntrValue = new byte[] { 0x04, 0x00, 0x0B, 0x00, 0x01, 0x00, 0x00, 0x06, 0xE0, 0xC5, 0x00, 0x00,
                                                  0x00, 0x01, 0x00, 0x00};

            byte[] rData;
            byte status;


            _i2CSls32Data.WriteCommandFrame(out rData, out status, 0x80, GetSecCntrValue, 16, false);

            if (rData == null)
            {
                Console.WriteLine(" FAIL: No Secure Counter ");
            }
            else
            {
                if (rData[0] == 0xFF)
                    throw new ViperException(ErrorCodes.I2CError, $"Fail to provide UID data - 0x{rData[0]:X2}");

                if (rData.Length == 5)
                {
                    _i2CSls32Data.SecurityEventCounter = rData[4];
                    Console.WriteLine(" DUT{0}: Chip provided the Security Event Counter (SEC): 0x{1:X2} ", _parms.DutId, rData[4]);
                }
            }

            _i2CSls32Data.WriteControlFrame();
        }

        /// <summary>
        /// A 29-byte response is expected: bytes 4 to 28 (25 bytes) are copied into UidData[0..24].
        /// Any other non-null length is only logged, and UidData is left as it is.
        /// </summary>
        void ReadUid()
        {
            byte[] GetUidCmd = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x06, 0xE0, 0xC2, 0x00, 0x00,
                                            0x00, 0x19, 0x00, 0x00 };

            byte[] rData;
            byte status;
            _i2CSls32Data.WriteCommandFrame(out rData, out status, 0x80, GetUidCmd, 16, false);

            if (rData == null)
            {
                Console.WriteLine(" FAIL: No UID provided ");
            }
            else
            {
                if (rData[0] == 0xFF)
				{
                    throw new ViperException(ErrorCodes.I2CError, $"Fail to provide UID data - 0x{rData[0]:X2}");
                }

                if (rData.Length == 29)
                {
                    StringBuilder builder = new StringBuilder();
                    int n = 0;
                    for (int i = 4; i < rData.Length; i++)
                    {
                        _i2CSls32Data.UidData[n] = rData[i];
                        // A dash follows every byte except the last, so the log shows a form like
                        // "0A-1B-2C".
                        builder.Append((i < rData.Length - 1) ? $"{rData[i]:X2}-" : $"{rData[i]:X2}");
                        n++;
                    }
                    Console.WriteLine(" DUT{0}: Chip provided the UID: {1} ", _parms.DutId, builder);
                }
                else
                {
                    Console.WriteLine(" *** FAIL: UID length result is not a match. ");
                }

            }
            // Runs even after the length mismatch or a null response. Only the 0xFF throw skips
            // it.
            _i2CSls32Data.WriteControlFrame();
        }

		#endregion

	}
}
