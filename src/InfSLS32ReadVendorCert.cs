/*
 * Reads the vendor certificate from an SLS32 device over I2C and prints it. Run sends one
 * multi-page read command and collects the response frames into the shared
 * InfSls32Data.VendorCertData buffer. It waits for the device before each frame and sends a
 * control frame after each one, and it stops when a frame reports status 0x04. ExtractX509Cert
 * then pulls the certificate out of that buffer for parsing and a hex dump. InfSLS32WriteOemCert
 * later reads the same VendorCertData, so this read has to run first on the same data object.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace AlgoInfSLS32A
{
    public class InfSLS32ReadVendorCert : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Run fills VendorCertData on this shared object, and the OEM certificate write takes the
        /// vendor certificate from that array.
        /// </summary>
        private InfSls32Data _i2CSls32Data;


        #region IOperation Member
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

        public bool Optional => false;
        /// <summary>
        /// The getter is fixed at true and the setter ignores its value, so Enabled = true in the
        /// constructor changes nothing.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string Name => "Infineon OPTIGA Trust E SLS32 Read Semivendor Certificate";
        public bool ModifiesDevice => false;

        #endregion
        #region constructor
        public InfSLS32ReadVendorCert(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2cSls32Data;
            Enabled = true;
        }
        #endregion



        public void Run()
        {
            int index = 0;
            bool endOfMemory = false;

            // Sent with length 16. The byte at position 9 is the only difference from the options
            // table in InfSLS32ReadOemCert.
            byte[] options = { 0x00, 0x00, 0x0B, 0x00, 0x01, 0x00, 0x00, 0x06, 0xE0, 0xE0, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };
            /* Write configuration data to SLS32 */

            _i2CSls32Data.WriteCommandReadMultiPages(0x80, options, 16);
            // The loop exits only on status 0x04. Null results and unmatched frames are logged,
            // and then the next frame is awaited.
            while (!endOfMemory)
            {
                if (_i2CSls32Data.CheckDeviceBusy(out uint buffLength, _api, 1000)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Timeout error - Read Vendor Certificate")); }

                // Logs the FIFO byte count that CheckDeviceBusy reported, once per frame and
                // before the read.
                Console.WriteLine(" PASS: Length = 0x{0:X4}", buffLength);

                I2CApiResponseFifo myResponse = _api.ReadFifoData(0x80, buffLength);
                if (myResponse.Fail) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Failed to read data from FIFO in I2C APIs - {0}", myResponse.ResponseString)); }

                // A true return is handled as a frame error. Otherwise pCycleStatus selects how
                // the payload is stored.
                if (_i2CSls32Data.ExtractResultFromFrame(out byte[] result, out byte pCycleStatus, myResponse)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Frame Error in Read Vendor Certificate from chip - {0}", myResponse.ResponseString)); }

                if (result == null)
                {
                    Console.WriteLine(" FAIL - no result: Read Vendor Certificate");
                }
                else if (pCycleStatus == 0x01 && result.Length == 271)
                {
                    if (result[0] == 0xFF)
                    {
                        throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Fail to Read Vendor Certificate - Error Code: 0x{0:X2}", result[0]));
                    }

                    // The first frame drops its four leading bytes, so 267 of its 271 bytes land
                    // in VendorCertData, starting at index 0.
                    for (var bytePointer = 4; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.VendorCertData [index] = result[bytePointer];
                        index++;
                    }
                }
                else if (pCycleStatus == 0x02 && result.Length == 271)
                {
                    for (var bytePointer = 0; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.VendorCertData[index] = result[bytePointer];
                        index++;
                    }
                }
                else if (pCycleStatus == 0x04)
                {
                    // The final frame is appended whatever its length. Every frame advances index,
                    // so a 271-byte first frame plus a 50-byte final frame ends at 267 + 50 = 317.
                    endOfMemory = true;
                    for (var bytePointer = 0; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.VendorCertData[index] = result[bytePointer];
                        index++;
                    }
                }
                else
                {
                    Console.WriteLine(" *** FAIL: Vendor Cert length result is not a match. PTCR={0}, Length=0x{1:X4} ", pCycleStatus, result.Length);
                }
                // A control frame follows every frame, including the one that ended the loop.
                _i2CSls32Data.WriteControlFrame();
            }

            byte[] rawVendorCert = _i2CSls32Data.ExtractX509Cert(_i2CSls32Data.VendorCertData);

            if (rawVendorCert != null)
            {
                var data = new X509Certificate(rawVendorCert);

                Console.WriteLine("------------------------------------------------------------------------------------------------");
                Console.WriteLine("   ***  DUT:{0} Vendor Certificate: Size = 0x{1:X}.", _parms.DutId, rawVendorCert.Length);
                Console.WriteLine("   ***  DUT:{0} Vendor Certificate: Issuer = {1}", _parms.DutId, data.Issuer);
                Console.WriteLine("   ***  DUT:{0} Vendor Certificate: Certificate SN = {1}", _parms.DutId, data.GetSerialNumberString());
                Console.WriteLine("   ***  DUT:{0} Vendor Certificate: Public Key = {1:X}", _parms.DutId, data.GetPublicKeyString());
                Console.WriteLine("------------------------------------------------------------------------------------------------");

                int idx = 0;

                // Prints 32 bytes per line; the inner check shortens only the last line.
                while (idx < rawVendorCert.Length)
                {
                    var stringBuilderResult = new StringBuilder();
                    for (var j = 0; j < 32; j++)
                    {
                        if ((j + idx) < rawVendorCert.Length)
                        {
                            stringBuilderResult.Append(string.Format("{0:X2} ", rawVendorCert[j + idx]));
                        }
                    }
                    idx += 32;
                    Console.WriteLine(stringBuilderResult);
                }
            }
            else
            {
                // Unlike the OEM read, nothing is dumped when extraction fails. Run prints this
                // line and returns normally without throwing.
                Console.WriteLine(" *** FAIL: NO Vendor Cert has been read !!! ");
            }
        }

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial => true;
    }
}
