/*
 * Reads the OEM certificate back from the chip page by page, then asks a secure appliance whether
 * it matches the stored vendor certificate. Run sends one 16-byte read command, then loops: it
 * waits for the device, reads the FIFO reply, extracts the payload and appends it to the shared
 * TempCertData buffer according to the page marker, until a last-page marker arrives.
 * ExtractX509Cert is applied to both VendorCertData and the assembled TempCertData.
 * VerifyCertificateWithSecureAppliance sends the results as hex strings in a "verify" script call.
 * TempCertData is copied into FinalOemCertData only on a positive answer; every failure throws
 * ViperException.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;

using AlgoI2CPhy;
using ViperExceptions;
using Newtonsoft.Json;
using AlgoI2C;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Verification step: ModifiesDevice and Optional are false, Validate and Test report false,
    /// and the string and data calls return null or empty arrays.
    /// </summary>
    public class InfSls32VerifyOemCert : IRun, IOperation
    {
        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        private InfSls32Data _i2CSls32Data;

        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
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

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// The getter always returns true and the setter discards its value, so the constructor's
        /// assignment and any later change have no effect.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return true;
            }

            set
            {
            }
        }

        public string Name
        {
            get
            {
                return "Infineon SLS32 Verify OEM Certificate";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Instantiates a new instance of the <see cref="InfSls32VerifyOemCert"/> class.
        /// </summary>
        /// <param name="api">The access of I2C API</param>
        /// <param name="parameters">The SLS32 Parameters </param>
        /// <param name="i2cSls32Data">The data structure for Infineon SLS32 I2C </param>
        public InfSls32VerifyOemCert(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2cSls32Data;

            Enabled = true;
        }

        public void Run()
        {
            // Runs only for the two job types that include verification; for any other JobProcess
            // value the step does nothing.
            if (_parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureProgrammingVerify || _parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureVerifyOnly)
            {
                Console.WriteLine("------------------------------------------------------------------------------------------------");
                Console.WriteLine("  *** DUT:{0} Verify OEM Certificate *** ", _parms.DutId);

                uint responseLength;
                int certDataIndex = 0;
                // certDataIndex is the write position in TempCertData and grows by each page's
                // copied length; isLastPage is set only by a 0x04 marker.
                bool isLastPage = false;

                // Read OEM Certificate From Chip
                byte[] cmdReadCert = {
                        0x00,
                        0x00,
                        0x0b,
                        0x00,
                        0x01,
                        0x00,
                        0x00,
                        0x06,
                        0xE0, 
                        0xE1,
                        0x00,
                        0x00,
                        0x04,
                        0x00,
                        0x00,
                        0x00
                    };

                // Write Command and Read Result from I2C Data Bus - First Page
                _i2CSls32Data.WriteCommandReadMultiPages(0x80, cmdReadCert, 16);
                // Only this one read command is sent; each later page is read from the FIFO after
                // the WriteControlFrame at the end of the previous pass.
                Console.WriteLine("   ***  DUT{0}: Read OEM Certificate from Chip", _parms.DutId);

                while (isLastPage == false)
                {
                    // A true result from CheckDeviceBusy is treated as a timeout; otherwise
                    // responseLength is the byte count read from the FIFO below.
                    if (_i2CSls32Data.CheckDeviceBusy(out responseLength, _api, 1000) == true)
                        throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format("Timeout error Verify OEM Certificate. "));

                    Console.WriteLine(" PASS: Length = 0x{0:X4}", responseLength);
                    //read FIFO data
                    I2CApiResponseFifo response = _api.ReadFifoData(0x80, responseLength, 0x00, 0x00);
                    if (response.Fail == true)
                        throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format("Failed to read data from FIFO in I2C APIs - {0}", response.ResponseString));

                    _i2CSls32Data.WriteBufferToLogFile(" Full Responce Data ", response.ResponseData);

                    byte[] dataReceived;
                    byte ptcr;
                    bool bIsErrorFrame;
                    // A true return means an error frame and aborts; otherwise ptcr holds the page
                    // marker that picks the branch below.
                    bIsErrorFrame = _i2CSls32Data.ExtractResultFromFrame(out dataReceived, out ptcr, response);
                    if (bIsErrorFrame == true)
                        throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format("Frame Error in read UID Response from chip - {0}", response.ResponseString));

                    _i2CSls32Data.WriteBufferToLogFile(" Extracted Responce Data ", dataReceived);

                    // A null payload is only printed; isLastPage stays false, so the loop waits
                    // for another frame.
                    if (dataReceived == null)
                        Console.WriteLine(" FAIL: No 'payload' provided ");
                    else if (ptcr == 0x01 & dataReceived.Length == 271)
                    {
                        // First page: marker 0x01 with exactly 271 bytes. A leading 0xFF aborts.
                        // Otherwise TempCertData is cleared up to CertificateSize and the bytes
                        // from offset 4 are stored, so 267 bytes land at index 0 and certDataIndex
                        // becomes 267.
                        Console.WriteLine(" PASS: First page found ");
                        if (dataReceived[0] == 0xFF)
                        {
                            throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format("Fail to provide UID data - 0x{0:X2}", dataReceived[0]));
                        }

                        Array.Clear(_i2CSls32Data.TempCertData, 0, _parms.CertificateSize);

                        Array.Copy(dataReceived, 4, _i2CSls32Data.TempCertData, certDataIndex, dataReceived.Length - 4);
                        certDataIndex += dataReceived.Length - 4;
                    }
                    else if ((ptcr == 0x02) & dataReceived.Length == 271)
                    {
                        // Middle page: marker 0x02 with 271 bytes, all copied; after one first
                        // page and one middle page, certDataIndex is 267 + 271 = 538.
                        Console.WriteLine(" PASS: Middle page found ");

                        Array.Copy(dataReceived, 0, _i2CSls32Data.TempCertData, certDataIndex, dataReceived.Length);
                        certDataIndex += dataReceived.Length;
                    }
                    else if (ptcr == 0x04)
                    {
                        // Last page: marker 0x04 with any length; its bytes are appended and the
                        // loop ends after this pass's control frame. Any other marker, or a 0x01
                        // or 0x02 page not 271 bytes long, throws below.
                        Console.WriteLine(" PASS: Last page found ");
                        isLastPage = true;

                        Array.Copy(dataReceived, 0, _i2CSls32Data.TempCertData, certDataIndex, dataReceived.Length);
                        certDataIndex += dataReceived.Length;
                    }
                    else
                        throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format(" *** FAIL: Vendor Cert length result is not a match. PTCR={0}, Length=0x{1:X4} ", ptcr, dataReceived.Length));

                    // Closes every page exchange, including the last one.
                    _i2CSls32Data.WriteControlFrame();
                }

                Console.WriteLine("   ***  DUT{0}: Send out Vendor Certificate and OEM Certificate for Verification. ", _parms.DutId);

                byte[] vendorCertFromRpi;
                byte[] oemCertFromChip;

                //Extract cert from DER
                vendorCertFromRpi = _i2CSls32Data.ExtractX509Cert(_i2CSls32Data.VendorCertData);

                oemCertFromChip = _i2CSls32Data.ExtractX509Cert(_i2CSls32Data.TempCertData);

                _i2CSls32Data.WriteBufferToLogFile("IFX Vendor Certificate: ", vendorCertFromRpi);
                _i2CSls32Data.WriteBufferToLogFile("OEM Vendor Certificate: ", oemCertFromChip);

                // Both results are logged before these checks, so a null certificate is passed to
                // the log call before the step aborts.
                if (vendorCertFromRpi == null)
                    throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format(" Invalid Vendor Certificate detected "));
                if (oemCertFromChip == null)
                    throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format(" Invalid OEM Certificate from chip detected "));

                // A false verdict from the appliance ends in this mismatch exception. That
                // includes a reply that has kwargs but no Verified key.
                if (!VerifyCertificateWithSecureAppliance(vendorCertFromRpi, oemCertFromChip))
                    throw new ViperException(ErrorCodes.AddOnWithErrorCode, string.Format(" Vendor Certificate and OEM Certificate are not a match. "));

                // Copies TempCertData.Length bytes, so FinalOemCertData must be at least that long
                // or Array.Copy throws; this copy happens only after a positive verdict.
                Array.Copy(_i2CSls32Data.TempCertData, _i2CSls32Data.FinalOemCertData, _i2CSls32Data.TempCertData.Length);

                Console.WriteLine("   ***  DUT{0}: PASS - Vendor Certificate and OEM Certificate are a match.", _parms.DutId);
                Console.WriteLine("------------------------------------------------------------------------------------------------");
            }
        }

        /// <summary>
        /// Sends deviceCert and oemCert, in that order, as the two hex-string arguments of a
        /// "verify" script call and returns the reply's Verified flag. The raw reply is stored in
        /// the shared ScriptProductProperties, so it stays on InfSls32Data after the call. A null
        /// reply, or one without kwargs, throws. kwargs must be a Dictionary&lt;string, object&gt;
        /// and Verified a bool, or the casts throw.
        /// </summary>
        private bool VerifyCertificateWithSecureAppliance(byte[] deviceCert, byte[] oemCert)
        {
            bool bIsValid = false;

            //create Rpc Format Object 
            SentriXScriptRpcFormat rpcFormat = new SentriXScriptRpcFormat();

            //create certificates for jargs object
            object[] jargs = { rpcFormat.ConvertByteArrayToHexString(deviceCert), rpcFormat.ConvertByteArrayToHexString(oemCert) };

            // Debug output appears only when IsDebug is set and does not change the request.
            if (_parms.IsDebug)
            {
                Console.WriteLine("Device Certificate: {0}", jargs[0]);
                Console.WriteLine("OEM Certificate: {0}", jargs[1]);
            }

            //call format json args for command =verify and certificates
            byte[] jsonByteArray = rpcFormat.FormatScriptCallArgs("verify", jargs);
            // The JSON argument bytes carry the command name and both hex strings; the flags built
            // next combine three booleans with the shared ScriptDeviceContext.
            if (_parms.IsDebug)
                Console.WriteLine("jsonByteArray: {0}", BitConverter.ToString(jsonByteArray));

            //create script flags
            string scriptFlags = rpcFormat.FormatScriptCallFlags(false, true, false, _i2CSls32Data.ScriptDeviceContext);
            if (_parms.IsDebug)
                Console.WriteLine("scriptFlags: {0}", scriptFlags);

            //make script call to secure appliance
            _i2CSls32Data.ScriptProductProperties = _i2CSls32Data.Ref.InvokeProvideChipData(_parms.DutId, "guardian-script-call", scriptFlags, jsonByteArray);

            // A null reply is raised as a functional test failure, not as a certificate mismatch.
            if (_i2CSls32Data.ScriptProductProperties == null)
            {
                throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Dut {0}: SA script call failed - null return.", _parms.DutId));
            }

            //get kwargs from deserialized 
            object kwargs;
            // FormatScriptResponse turns the raw reply into a dictionary; only its kwargs entry is
            // used.
            if (!rpcFormat.FormatScriptResponse(_i2CSls32Data.ScriptProductProperties).TryGetValue("kwargs", out kwargs))
            {
                throw new ViperException(ErrorCodes.ProvidedDataNotFound, " kwargs does not exist. Error! ");
            }
            if (_parms.IsDebug)
                Console.WriteLine(" kwargs exist. ");

            //parse kwargs for verified and version 

            Dictionary<string, object> kwargVals = (Dictionary<string, object>)kwargs;

            // Other keys are ignored; bIsValid stays false unless a Verified entry is found.
            foreach (string key in kwargVals.Keys)
            {
                if (_parms.IsDebug)
                    Console.WriteLine(" Key = {0} ", key);

                if (key == "Verified")
                {
                    object verified;
                    if (kwargVals.TryGetValue(key, out verified))
                    {
                        bIsValid = (bool)verified;
                        if (_parms.IsDebug)
                            Console.WriteLine(" Verified: {0} ", bIsValid);
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, " Verified from SA does not exist! ");
                    }
                }
            }
            return bIsValid;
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
    }
}
