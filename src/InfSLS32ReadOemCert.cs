/*
 * Reads the OEM certificate from an SLS32 device over I2C and prints it to the console. Run sends
 * one multi-page read command and then loops over response frames: it waits for the device, reads
 * the FIFO, decodes the frame and appends its payload to the shared InfSls32Data.OemCertData
 * buffer, then sends a control frame. The loop ends only on a frame with status 0x04. The
 * assembled buffer goes to ExtractX509Cert; a certificate found there is parsed and printed,
 * otherwise the first 256 buffer bytes are dumped. The IOperation members return fixed values and
 * do no work.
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
    public class InfSLS32ReadOemCert : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Shared state: Run writes the assembled certificate bytes into this object's OemCertData
        /// array, so other operations built on the same object see the result.
        /// </summary>
        private InfSls32Data _i2CSls32Data;


        #region IOperation Member
        /// <summary>
        /// Returns false unconditionally and leaves the collection untouched.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            //There is nothing to validate - The check if the image is available is done in the
            //ws programming scenario at a different place
            return false;
        }

        public bool Test(Collection<DriverValidationError> errors)
        {
            //There is nothing to validate - The check if the image is available is done in the
            //ws programming scenario at a different place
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
        /// The getter is fixed at true and the setter discards its value, so the assignment in the
        /// constructor has no effect.
        /// </summary>
        public bool Enabled { get => true; set { } }
        public string Name => "Infineon SLS32 Read OEM Certificate";
        public bool ModifiesDevice => false;

        #endregion

        #region constructor
        public InfSLS32ReadOemCert(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2cSls32Data;

            Enabled = true;
        }
        #endregion

        #region IRun Member

        public void Run()
        {
            // index is the write position in OemCertData and keeps growing across frames. For
            // example, a 271-byte first frame, one 0x02 frame and a 100-byte final frame leave it
            // at 267 + 271 + 100 = 638.
            int index = 0;
            bool endOfMemory = false;

            // Passed unchanged, with its length of 16, to WriteCommandReadMultiPages. The byte at
            // position 9 is the only one that differs from the table in InfSLS32ReadVendorCert.
            byte[] options = { 0x00, 0x00, 0x0B, 0x00, 0x01, 0x00, 0x00, 0x06, 0xE0, 0xE1, 0x00, 0x00, 0x04, 0x00, 0x00, 0x00 };
            /* Write configuration data to SLS32 */

            _i2CSls32Data.WriteCommandReadMultiPages(0x80, options, 16);
            // Only a frame with status 0x04 ends the loop. A null result, or a status and length
            // that match no branch, is only logged; the loop then sends a control frame and waits
            // for the next frame.
            while (!endOfMemory)
            {

                // A true return from CheckDeviceBusy is handled as a timeout; otherwise buffLength
                // gives the number of bytes to read from the FIFO at 0x80.
                if (_i2CSls32Data.CheckDeviceBusy(out uint buffLength, _api, 1000)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Timeout error after sending OEM Certificate read command - {0}.", index)); }

                I2CApiResponseFifo myResponse = _api.ReadFifoData(0x80, buffLength);

                if (myResponse.Fail) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Failed to read data from FIFO in I2C APIs - {0}", myResponse.ResponseString)); }

                // A true return from ExtractResultFromFrame is handled as a frame error; otherwise
                // result holds the payload and pCycleStatus holds the status that selects the
                // branch below.
                if (_i2CSls32Data.ExtractResultFromFrame(out byte[] result, out byte pCycleStatus, myResponse)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Frame Error in read UID Response from chip - {0}", myResponse.ResponseString)); }

                if (result == null)
                {
                    Console.WriteLine(" FAIL: No UID provided ");
                }
                else if (pCycleStatus == 0x01 && result.Length == 271)
                {
                    // In a first frame (status 0x01, 271 bytes), a leading 0xFF is raised as a
                    // device error before any byte is stored.
                    if (result[0] == 0xFF)
                    {
                        throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Fail to provide UID data - 0x{0:X2}", result[0]));
                    }

                    // The first frame's leading four bytes are skipped, so 267 of its 271 bytes
                    // are stored.
                    for (var bytePointer = 4; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.OemCertData[index] = result[bytePointer];
                        index++;
                    }
                }
                else if (pCycleStatus == 0x02 && result.Length == 271)
                {
                    for (var bytePointer = 0; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.OemCertData[index] = result[bytePointer];
                        index++;
                    }
                }
                else if (pCycleStatus == 0x04)
                {
                    endOfMemory = true;
                    // The final frame has no length check, and all of its bytes are appended
                    // whatever their number.
                    for (var bytePointer = 0; bytePointer < result.Length; bytePointer++)
                    {
                        _i2CSls32Data.OemCertData[index] = result[bytePointer];
                        index++;
                    }
                }
                else
                {
                    Console.WriteLine(" *** FAIL: Vendor Cert length result is not a match. PTCR={0}, Length=0x{1:X4} ", pCycleStatus, result.Length);
                }
                // A control frame is sent after every frame, the last included, before the next
                // wait or the loop exit.
                _i2CSls32Data.WriteControlFrame();
            }

            // ExtractX509Cert decides from the assembled buffer whether a certificate is present;
            // null selects the raw dump below.
            byte[] rawOemCertificate = _i2CSls32Data.ExtractX509Cert(_i2CSls32Data.OemCertData);

            if (rawOemCertificate != null)
            {
                var data = new X509Certificate(rawOemCertificate);

                Console.WriteLine("------------------------------------------------------------------------------------------------");
                Console.WriteLine("   ***  DUT:{0} OEM Certificate: Size = 0x{1:X}.", _parms.DutId, rawOemCertificate.Length);
                Console.WriteLine("   ***  DUT:{0} OEM Certificate: Issuer = {1}", _parms.DutId, data.Issuer);
                Console.WriteLine("   ***  DUT:{0} OEM Certificate: Certificate SN = {1}", _parms.DutId, data.GetSerialNumberString());
                Console.WriteLine("   ***  DUT:{0} OEM Certificate: Public Key = {1:X}", _parms.DutId, data.GetPublicKeyString());
                Console.WriteLine("------------------------------------------------------------------------------------------------");

                int idx = 0;

                Console.WriteLine(" DUT:{0} OEM Certificate, 0x{1:X} Bytes in HEX: ", _parms.DutId, rawOemCertificate.Length);
                // Prints 32 bytes per line. A 600-byte certificate gives 18 full lines and a last
                // line of 600 - 576 = 24 bytes.
                while (idx < rawOemCertificate.Length)
                {
                    var stringBuilderResult = new StringBuilder();
                    for (var j = 0; j < 32; j++)
                    {
                        if ((j + idx) < rawOemCertificate.Length)
                        {
                            stringBuilderResult.Append(string.Format("{0:X2} ", rawOemCertificate[j + idx]));
                        }
                    }
                    idx += 32;

                    Console.WriteLine(stringBuilderResult);
                }
            }
            else
            {
                Console.WriteLine("DUT:{0} - No OEM Certificate found - first 0x100 Bytes from memory: ", _parms.DutId);
                int idx = 0;
                // Dumps 0x100 bytes as 8 lines of 32. The inner bound stops reads at the end of
                // OemCertData if the array is shorter, which leaves the later lines empty.
                while (idx < 0x100)
                {
                    var stringBuilderResult = new StringBuilder();
                    for (var j = 0; j < 32; j++)
                    {
                        if ((j + idx) < _i2CSls32Data.OemCertData.Length)
                        {
                            stringBuilderResult.Append(string.Format("{0:X2} ", _i2CSls32Data.OemCertData[j + idx]));
                        }
                    }
                    idx += 32;
                    Console.WriteLine(stringBuilderResult);
                }
                Console.WriteLine("*********************************************************************************************** ");
            }
        }

        #endregion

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
