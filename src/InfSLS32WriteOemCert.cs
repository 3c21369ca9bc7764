/*
 * Writes a new OEM certificate to an SLS32 device during the secure programming step. Run first
 * checks that the OEM slot is not locked. It then verifies the device through the host with the
 * random data, the signature and the vendor certificate already held in the shared InfSls32Data.
 * After that it asks the secure appliance for an OEM certificate through
 * GetCertificateFromSecureAppliance. It adds a tag header to that certificate according to the
 * vendor identity type. The result is sent in chunks of at most 272 bytes, and a command frame
 * with the same options table goes out both before and after the chunk loop.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System.Security.Cryptography;

namespace AlgoInfSLS32A
{
    public class InfSLS32WriteOemCert : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        /// <summary>
        /// Supplies VendorCertData, RndData and SigData, and receives OemCertData,
        /// ScriptProductProperties and ScriptDeviceContext, so state is shared with the other SLS32
        /// operations.
        /// </summary>
        private InfSls32Data _i2CSls32Data;

        #region constructor

        public InfSLS32WriteOemCert(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2cSls32Data;

            // Enabled is an ordinary auto-property in this class, so this assignment does take
            // effect.
            Enabled = true;
        }

        #endregion

        #region IOperation Member
        /// <summary>
        /// Returns false unconditionally; no checks are made.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            //No validation - to speed up the whole process we do not invalidate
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

        public bool Optional => true;
        public bool Enabled { get; set; }
        public string Name => "Infineon SLS32 Write OEM Certificate";
        public bool ModifiesDevice => true;

        #endregion

        #region IRun Member

        public void Run()
        {
            // Run does nothing at all unless JobProcess equals SecureProgrammingVerify.
            if (_parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureProgrammingVerify)
            {
                // The USB Type-C identity type is rejected before any device access. Other
                // unsupported types are rejected only at the tag step, after the appliance has
                // already been called.
                if (_i2CSls32Data.VendorCertIdentityType == AuthenticationIdentityType.UsbTypeCIdentity)
                {
                    throw new ViperException(ErrorCodes.DataConversionError, string.Format(" Unsupported vendor certificate tag: {0} ", (byte)_i2CSls32Data.VendorCertIdentityType));
                }

                SLS32MetaDataObject meta;
                _i2CSls32Data.ReadMetaData(out meta, _parms.DutId, 0xE0, 0xE1, "OEM Certificate");

                // A LcsO value of 7 or above aborts before anything is written, reported as an
                // already locked slot.
                if (meta.Lcso >= 0x7)
                {
                    throw new ViperException(ErrorCodes.I2CStationAlreadyExists, string.Format(" OEM Certificate data slot is already locked - LcsO: = {0} ", meta.Lcso));
                }

                System.Console.WriteLine("------------------------------------------------------------------------------------------------");
                System.Console.WriteLine("  ***  DUT:{0} - Write OEM Certificate ", _parms.DutId);
                bool endWriteProcess = false;
                    // Needs VendorCertData to hold a certificate read earlier on this same object.
                    // If extraction returns null, Run throws the invalid-certificate error at the
                    // end of this block.
                    byte[] rawVendorCertificate = _i2CSls32Data.ExtractX509Cert(_i2CSls32Data.VendorCertData);
                    byte[] oemCert = null;

                    if (rawVendorCertificate != null)
                    {
                        //Concat the Random, Signature and Vendor Certificate to send to Secure Appliance to extract Serial Number and Signature
                        ushort rndLen = (ushort)_i2CSls32Data.RndData.Length;
                        ushort sigLen = (ushort)_i2CSls32Data.SigData.Length;
                        // Layout: rndLen (2 bytes), sigLen (2 bytes), a zero int (4 bytes), then
                        // random data, signature and certificate. BitConverter uses host byte
                        // order. With 32 random bytes, a 64-byte signature and a 500-byte
                        // certificate the result is 8 + 32 + 64 + 500 = 604 bytes.
                        byte[] vendorDataToProcess = BitConverter.GetBytes(rndLen).Concat(BitConverter.GetBytes(sigLen)).Concat(BitConverter.GetBytes(0x00000000)).Concat(_i2CSls32Data.RndData).Concat(_i2CSls32Data.SigData).Concat(rawVendorCertificate).ToArray();
                        string byteString = BitConverter.ToString(vendorDataToProcess);

                        System.Console.WriteLine(" DUT:{0} - RndSz[2] - SigSz[2] - Flags[4] - Rnd(RndSz) - Signature(SigSz) - Vendor Certificate(xxx): {1:X} ", _parms.DutId, byteString);
                        System.Console.WriteLine(" DUT:{0} - Send Vendor Certificate to System (Size:0x{1:X})  ", _parms.DutId, vendorDataToProcess.Length);

                        byte[] ecdsaResultData = _i2CSls32Data.Ref.InvokeProvideChipData(_parms.DutId, "ecdsa-verify-data", "", vendorDataToProcess);
                        // ToBoolean is true when byte 0 of the host reply is non-zero, and only
                        // then is the OEM certificate requested.
                        if (BitConverter.ToBoolean(ecdsaResultData, 0))
                        {
                            System.Console.WriteLine(" DUT:{0} - Device challenge was successful. Result:{1}  ", _parms.DutId, ecdsaResultData[0]);
                            _i2CSls32Data.WriteBufferToLogFile("IFX Vendor Certificate: ", rawVendorCertificate);

                            oemCert = GetCertificateFromSecureAppliance(rawVendorCertificate);
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.DataConversionError, " Device challenge was not successful - Host reported an error ");
                        }

                        if (oemCert != null)
                        {
                            System.Console.WriteLine(" InfSLS32WriteOemCert::Run 2: OEM Certificate Length: {0} (0x{0:x4})", oemCert.Length);
                            _i2CSls32Data.WriteBufferToLogFile("OEM Cert From HSM ", oemCert);

                            int oemCertLen = oemCert.Length;
                            // Lengths above CertificateSize are rejected and equal lengths are
                            // accepted. A zero length skips the copy and leaves OemCertData
                            // unchanged.
                            if (oemCertLen > _parms.CertificateSize)
                            {
                                throw new ViperException(ErrorCodes.DataConversionError,
                                                        string.Format(" Cert Buffer exceeded the expected size of {0} - actual buffer size{1} ",
                                                                      _parms.CertificateSize, oemCertLen));
                            }
                            else if (oemCertLen > 0)
                            {
                                // Clearing the first CertificateSize bytes first keeps bytes from
                                // an older, longer certificate out of the buffer. OemCertData must
                                // hold at least CertificateSize bytes.
                                Array.Clear(_i2CSls32Data.OemCertData, 0, _parms.CertificateSize);
                                Array.Copy(oemCert, 0, _i2CSls32Data.OemCertData, 0, oemCertLen);
                            }
                        }
                        else
                        {
                            // Also reached when the appliance response has no "Cert" key, because
                            // GetCertificateFromSecureAppliance then returns null.
                            throw new ViperException(ErrorCodes.I2CStationAlreadyExists, string.Format(" Failed to fetch OEM cert from system. "));
                        }
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.I2CStationAlreadyExists, string.Format(" Invalid IFX Certificate from Chip. "));
                    }

                    byte[] oemCertDataToChip = null;

                    if (_i2CSls32Data.VendorCertIdentityType == AuthenticationIdentityType.OneWayAuthenticationIdentity)
                    {
                        System.Console.WriteLine(" Type 0x30 - No Tag will be added.");
                        // For this identity type the certificate is sent as-is, without a header.
                        oemCertDataToChip = oemCert;
                    }
                    else if (_i2CSls32Data.VendorCertIdentityType == AuthenticationIdentityType.TlsIdentity)
                    {
                        System.Console.WriteLine(" Type 0xC0 - 9 Byte Tag will be added.");
                        // The 9-byte header holds the type byte, then the lengths L+6, L+3 and L,
                        // each written through SecondByte and LowByte, with zeros at positions 3
                        // and 6. For L = 600 the lengths are 606, 603 and 600, and the buffer is
                        // 609 bytes.
                        oemCertDataToChip = new byte[oemCert.Length + 9];

                        oemCertDataToChip[0] = (byte)_i2CSls32Data.VendorCertIdentityType;
                        oemCertDataToChip[1] = _i2CSls32Data.SecondByte(oemCert.Length + 6);
                        oemCertDataToChip[2] = _i2CSls32Data.LowByte(oemCert.Length + 6);
                        oemCertDataToChip[3] = 0;
                        oemCertDataToChip[4] = _i2CSls32Data.SecondByte(oemCert.Length + 3);
                        oemCertDataToChip[5] = _i2CSls32Data.LowByte(oemCert.Length + 3);
                        oemCertDataToChip[6] = 0;
                        oemCertDataToChip[7] = _i2CSls32Data.SecondByte(oemCert.Length);
                        oemCertDataToChip[8] = _i2CSls32Data.LowByte(oemCert.Length);
                        //copy data now
                        Array.Copy(oemCert, 0, oemCertDataToChip, 9, oemCert.Length);
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.DataConversionError, string.Format(" Unsupported vendor certificate tag: {0} ", (byte)_i2CSls32Data.VendorCertIdentityType));
                    }

                    System.Console.WriteLine(" Write New OEM Certificate for DUT:{0} ", _parms.DutId);

                    /* Write Certificate to SLS32 */
                    byte[] options = { 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x02, 0xF1, 0xC2, 0x00, 0x00 };

                    byte[] dataWrite;
                    byte errorByte;

                    _i2CSls32Data.WriteCommandFrame(out dataWrite, out errorByte, 0x80, options, 12, false);

                    // A null reply is only logged and the write still goes ahead.
                    if (dataWrite == null)
                    {
                        System.Console.WriteLine(" FAIL: Checking Error Register ");
                    }
                    else
                    {
                        if (dataWrite[0] == 0xff)
                        {
                            throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Write CMD error  - 0x{0:X2}", dataWrite[0]));
                        }
                        else if (dataWrite.Length == 5 && dataWrite[4] != 0)
                        {
                            throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Device Error Code: 0x{0:X2} - in Error Register", dataWrite[4]));
                        }
                    }

                    _i2CSls32Data.WriteControlFrame();

                    int idx = 0;
                    // idx is the read offset into the payload and dataLeft is the count still
                    // unsent. Their sum stays equal to the payload length until the last chunk.
                    int dataLeft = oemCertDataToChip.Length;
                    while (!endWriteProcess)
                    {
                        byte[] data;
                        int dataLength = 272;

                        // The first chunk is a 277-byte buffer: bytes 0-2 stay zero, 3-11 hold the
                        // header, and 6-7 hold dataLeft+4 with the high byte first. It always
                        // copies 263 payload bytes starting at 12, so the payload must hold at
                        // least 263 bytes. For a 609-byte payload, 613 is encoded and 346 bytes
                        // remain.
                        if (idx == 0)
                        {
                            data = new byte[dataLength + 5];
                            data[3] = 0x01;
                            data[4] = 0x02;
                            data[5] = 0x40;
                            //set the rest of the length of coming Offset Data
                            data[6] = (byte)(((dataLeft + 4) >> 8) & 0xFF);
                            data[7] = (byte)((dataLeft + 4) & 0xFF);
                            data[8] = 0xE0;
                            data[9] = 0xE1;
                            data[10] = 0x00;
                            data[11] = 0x00;
                            Array.Copy(oemCertDataToChip, idx, data, 12, dataLength - 9);
                            //minus dataLength away for calculating next  write command
                            dataLeft -= (dataLength - 9);
                            idx += (dataLength - 9);
                        }
                        else if (dataLeft > 272)
                        {
                            data = new byte[dataLength + 5];
                            data[3] = 0x02;
                            Array.Copy(oemCertDataToChip, idx, data, 4, dataLength - 1);
                            //minus dataLength away for calculating next  write command
                            dataLeft -= (dataLength - 1);
                            idx += (dataLength - 1);
                        }
                        else
                        {
                            // The last chunk sizes its buffer to dataLeft + 6 and copies all
                            // remaining bytes. For an 800-byte payload the chunks carry 263 and
                            // 271 bytes, then this buffer of 272 carries 266.
                            dataLength = dataLeft + 1;
                            data = new byte[dataLength + 5];
                            data[3] = 0x04;
                            Array.Copy(oemCertDataToChip, idx, data, 4, dataLength - 1);
                            endWriteProcess = true;
                            idx += (dataLength - 1);
                        }

                        // The byte count passed is always the full buffer length, dataLength + 5.
                        _i2CSls32Data.WriteCommandReadMultiPages(0x80, data, (uint)(dataLength + 5));

                        //Wait until the Masteratmega check busy
                        uint buffLength;

                        // Each chunk waits for the device before its reply is read, and a timeout
                        // aborts the write partway through.
                        if (_i2CSls32Data.CheckDeviceBusy(out buffLength, _api, 1000)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Timeout error writing OEM Certificate. ")); }

                        I2CApiResponseFifo myResponse = _api.ReadFifoData(0x80, buffLength);

                        if (myResponse.Fail) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Failed to read data from FIFO in I2C APIs - {0}", myResponse.ResponseString)); }

                        byte[] result;
                        byte pCycleStatus;
                        if (_i2CSls32Data.ExtractResultFromFrame(out result, out pCycleStatus, myResponse)) { throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Frame Error in read UID Response from chip - {0}", myResponse.ResponseString)); }

                        // The reply is only logged and its status is not checked. Whether the loop
                        // ends depends only on which chunk branch ran.
                        if (result != null)
                        {
                            int bytesReceived = result.Length;

                            if (bytesReceived != 0)
                            {
                                StringBuilder stringBuilderResult = new StringBuilder();
                                for (var i = 0; i < bytesReceived; i++)
                                {
                                    stringBuilderResult.Append(i < result.Length - 1 ? string.Format("{0:X2}-", result[i]) : string.Format("{0:X2}", result[i]));
                                }
                                System.Console.WriteLine(" Write result {0} ", stringBuilderResult);
                            }
                            else
                            {
                                System.Console.WriteLine(" *** FAIL: Vendor Cert length result is not a match. PTCR={0}, Length=0x{1:X4} ", pCycleStatus, result.Length);
                            }
                        }
                    }

                    // The control frame closes the chunk sequence. The same options command and
                    // reply checks then run again before the final control frame.
                    _i2CSls32Data.WriteControlFrame();

                    _i2CSls32Data.WriteCommandFrame(out dataWrite, out errorByte, 0x80, options, 12, false);

                    if (dataWrite == null)
                    {
                        System.Console.WriteLine(" FAIL: No Secure Counter ");
                    }
                    else
                    {
                        if (dataWrite[0] == 0xff)
                        {
                            throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Fail to provide UID data - 0x{0:X2}", dataWrite[0]));
                        }
                        else if (dataWrite.Length == 5 && dataWrite[4] != 0)
                        {
                            throw new ViperException(ErrorCodes.DeviceEraseError, string.Format("Device Error Code: 0x{0:X2} - in Error Register", dataWrite[4]));
                        }
                    }
                    _i2CSls32Data.WriteControlFrame();
            }
        }

        #endregion

        #region Private methods

        public byte[] PutData(byte[] data)
        {
            return new byte[0];
        }

        public byte[] GetData(byte[] data)
        {
            return new byte[0];
        }

        public bool RunSerial => true;

        /// <summary>
        /// Gets the OEM certificate from the secure appliance. The host supplies a 20-byte serial
        /// number, and that serial and the vendor certificate are sent as hex strings to the
        /// appliance script "program". The "Cert" hex string is taken from the response kwargs and
        /// decoded. The device context from the reply is stored for the next call. The method
        /// returns null if the response has no "Cert" key.
        /// </summary>
        private byte[] GetCertificateFromSecureAppliance(byte[] ifxCert)
        {
            SentriXScriptRpcFormat sentriXScriptRpcRequest = new SentriXScriptRpcFormat();
            
            object[] callArgs = new object[2];

            byte[] certOemCertBytes = null;

            System.Console.WriteLine(" Adding Serial Number from file ");
            // Anything other than exactly 20 bytes, including null, stops the process before the
            // appliance is contacted.
            byte[] deviceSnByte = _i2CSls32Data.Ref.InvokeProvideChipData(_parms.DutId,"get-certificate-serial-number",null,null);

            if (deviceSnByte == null || deviceSnByte.Length != 20)
            {
                throw new ViperException(ErrorCodes.I2CStationAlreadyExists, String.Format("Dut {0}: Certificate Serial Number length is not 20! ", _parms.DutId));
            }
            
            // The argument order is fixed: serial number first, vendor certificate second.
            callArgs[0] = sentriXScriptRpcRequest.ConvertByteArrayToHexString(deviceSnByte);
            System.Console.WriteLine("Certificate Serial Number: {0}",callArgs[0]);

            callArgs[1] = sentriXScriptRpcRequest.ConvertByteArrayToHexString(ifxCert);
            if (_parms.IsDebug)
            {
                System.Console.WriteLine("IFX Certificate: {0}",callArgs[1]);
            }

            //setup the callables and flags
            string scriptCall = "program";
            byte[] jsonByteArray = sentriXScriptRpcRequest.FormatScriptCallArgs(scriptCall, callArgs);
            if (_parms.IsDebug)
            {
                System.Console.WriteLine("jsonByteArray: {0}",BitConverter.ToString(jsonByteArray));
            }

            // The flags carry the device context stored on the shared object by the previous
            // script call, or its initial value on the first call.
            String scriptFlags = sentriXScriptRpcRequest.FormatScriptCallFlags(sendResults: true,
                                                                               saDisconnect: false,
                                                                               saReset: true,
                                                                               deviceContext: _i2CSls32Data.ScriptDeviceContext);
            if (_parms.IsDebug)
            {
                System.Console.WriteLine("scriptFlags: {0}",scriptFlags);
            }

            // The raw reply is kept on the shared object before it is checked for null.
            _i2CSls32Data.ScriptProductProperties = _i2CSls32Data.Ref.InvokeProvideChipData(_parms.DutId,"guardian-script-call",scriptFlags,jsonByteArray);

            if (_i2CSls32Data.ScriptProductProperties == null)
            {
                throw new ViperException(ErrorCodes.I2CStationAlreadyExists,String.Format("Dut {0}: Failed reading Product Properties ", _parms.DutId));
            }

            //Parse the response and obtain the device context
            Dictionary<string,object> scriptResponse = sentriXScriptRpcRequest.FormatScriptResponse(_i2CSls32Data.ScriptProductProperties);
            // Replaces the stored context after the reply is parsed, so the next script call's
            // flags use it.
            _i2CSls32Data.ScriptDeviceContext = sentriXScriptRpcRequest.GetDeviceContext();


            //find/extract OEM Certificate from scriptResponse
            object kwargs;

            // kwargs must be present. The cast below throws if it is not a Dictionary<string,
            // object>.
            if (!scriptResponse.TryGetValue("kwargs", out kwargs))
            {
                throw new ViperException(ErrorCodes.DeviceEraseError, " kwargs does not exist. Error! ");
            }
            else
            {
                if (_parms.IsDebug)
                {
                    System.Console.WriteLine(" kwargs exist. ");
                }
            }
            Dictionary<string,object> kwargsPayload = (Dictionary<string,object>)kwargs; // Cast the kwargs object as a C# dictionary

            foreach (var key in kwargsPayload.Keys) // go through the kwargs dictionary
            {
                if (_parms.IsDebug)
                {
                    System.Console.WriteLine(" Key = {0} ", key);
                }

                // Only the "Cert" key is used. Other keys are only printed in debug mode.
                if (key == "Cert")
                {
                    if (kwargsPayload.TryGetValue(key, out object cert) )
                    {
                        if (cert != null)
                        {
                            //Convert the Hex String into ByteArray
                            byte[] result = sentriXScriptRpcRequest.ConvertHexStringToByteArray((string)cert,false);
                            if (_parms.IsDebug)
                            {
                                _i2CSls32Data.WriteBufferToLogFile("Cert: ", result);
                            }
                            certOemCertBytes = new byte[result.Length];
                            Array.Copy(result, 0, certOemCertBytes, 0, result.Length);
                        }
                        else
                        {
                            throw new ViperException(ErrorCodes.DeviceEraseError,"  Signature from SA is null ! ");
                        }
                    }
                    else
                    {
                       throw new ViperException(ErrorCodes.DeviceEraseError,"  Signature from SA does not exist! ");
                    }
                }
            }
            return certOemCertBytes;
        }

        /// <summary>
        /// Fills 8 bytes from the cryptographic random generator and reinterprets them as a long,
        /// so any Int64 value, negatives included, can result.
        /// </summary>
        private static long NextInt64()
        {
            var bytes = new byte[sizeof(Int64)];
            var crypto = new RNGCryptoServiceProvider();
            crypto.GetBytes(bytes);
            return BitConverter.ToInt64(bytes, 0);
        }

        #endregion
    }
}
