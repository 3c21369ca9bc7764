/*
 * Rewrites the chip's OEM certificate area with a fixed filler pattern and reports what the chip
 * answers. Run builds the filler in the shared InfSls32Data.OemCertData buffer and sends a 12-byte
 * command frame. It then streams the whole buffer as a chain of framed pages, waiting for the
 * device and reading the FIFO reply after each page, and finally resends the 12-byte command. Each
 * command exchange is followed by WriteControlFrame before the next one starts. Device errors,
 * timeouts and frame errors raise ViperException; other outcomes are only written to the console.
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
    /// <summary>
    /// Run performs the certificate rewrite; the other members give fixed answers: Optional and
    /// ModifiesDevice are true, Validate and Test report false, Put and Get return null, and
    /// PutData and GetData return empty arrays.
    /// </summary>
    public class InfSLS32ResetOemCert : IRun, IOperation
    {
        private SLS32Parameters _parms;
        private IAlgoI2CApi _api;
        private InfSls32Data _i2CSls32Data;

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public InfSLS32ResetOemCert(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _api = api;
            _i2CSls32Data = i2cSls32Data;

            // Enabled is a plain auto-property, so the step starts enabled and the caller may
            // switch it off.
            Enabled = true;
        }

        public void Run()
        {
            // The whole sequence is skipped when JobProcess equals 255; any other value runs it.
            if (_parms.JobProcess != 255)
            {
                Console.WriteLine(" DUT:{0} - Reset OEM Certificate ", _parms.DutId);

                bool bLastPage = false;
                // pages holds the values 1 to 64, one per byte, and serves as the repeating filler
                // pattern.
                Byte[] pages = new Byte[64];
                for (Byte i = 0; i < 64; i++)
                {
                    pages[i] = (Byte)(i + 1);
                }

                // Clears the first CertificateSize bytes, then writes 16 copies of the 64-byte
                // pattern, so bytes 0 to 1023 become 1, 2, ..., 64 repeated; Array.Copy throws if
                // OemCertData is shorter than 1024 bytes.
                Array.Clear(_i2CSls32Data.OemCertData, 0, _parms.CertificateSize);
                for (int i = 0; i < 16; i++)
                {
                    Array.Copy(pages, 0, _i2CSls32Data.OemCertData, i * 64, 64);
                }

                // Fixed 12-byte command, sent through WriteCommandFrame both before and after the
                // page loop; its byte values are passed on unchanged.
                byte[] cmdResetCert = {
                    0x00,
                    0x00, 
                    0x00,
                    0x00,
                    0x01, 
                    0x00,
                    0x00,
                    0x02,
                    0xF1, 
                    0xC2,
                    0x00,
                    0x00
                };

                // Erase OEM Certificate 
                byte[] recvAlive;
                byte StatusWord;
                // The frame length passed is 12 and the last flag is false; recvAlive comes back
                // null when there is no reply, which is only logged here.
                _i2CSls32Data.WriteCommandFrame(out recvAlive, out StatusWord, 0x80, cmdResetCert, 12, false);

                if (recvAlive == null)
                {
                    Console.WriteLine(" FAIL: No Secure Counter ");
                }
                else
                {
                    // A first reply byte of 0xFF stops the step with an exception; a 5-byte reply
                    // has its last byte printed as the error register value.
                    if (recvAlive[0] == 0xFF)
                    {
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, string.Format("Fail to provide UID data - 0x{0:X2}", recvAlive[0]));
                    }
                    if (recvAlive.Length == 5)
                    {
                        Console.WriteLine(" PASS: Chip provided Error Register: 0x{0:X2} ", recvAlive[4]);
                    }
                }

                // Closes the command exchange before the page stream starts.
                _i2CSls32Data.WriteControlFrame();

                // iCertLength counts the bytes still to send and iCertIndex is the read position
                // in OemCertData; the full array length is streamed, not only CertificateSize.
                int iCertLength = _i2CSls32Data.OemCertData.Length;
                int iCertIndex = 0;
                while (!bLastPage)
                {
                    int pageLength = 272;
                    byte[] cmdWriteCert;

                    // First page: a 277-byte frame with header bytes 3 to 11, where bytes 6 and 7
                    // hold iCertLength + 4 big-endian, followed by 263 data bytes at offset 12.
                    // Example with 1024 bytes: 1028 is 0x0404, so both bytes are 0x04, and 761
                    // bytes remain.
                    if (iCertIndex == 0)
                    {
                        cmdWriteCert = new byte[pageLength + 5];
                        cmdWriteCert[3] = 0x01;
                        cmdWriteCert[4] = 0x02;
                        cmdWriteCert[5] = 0x40;
                        cmdWriteCert[6] = (Byte)(((iCertLength + 4) >> 8) & 0xFF);
                        cmdWriteCert[7] = (Byte)((iCertLength + 4) & 0xFF);
                        cmdWriteCert[8] = 0xE0;
                        cmdWriteCert[9] = 0xE1;
                        cmdWriteCert[10] = 0x00;
                        cmdWriteCert[11] = 0x00;
                        Array.Copy(_i2CSls32Data.OemCertData, iCertIndex, cmdWriteCert, 12, pageLength - 9);

                        iCertLength -= pageLength - 9;
                        iCertIndex += pageLength - 9;
                    }
                    else if (iCertLength > 272)
                    {
                        // Middle page: marker 0x02 in byte 3 and 271 data bytes from offset 4.
                        // With 1024 bytes the chain sends 263, then 271 twice, leaving 219 for the
                        // last page.
                        cmdWriteCert = new byte[pageLength + 5];
                        cmdWriteCert[3] = 0x02;
                        Array.Copy(_i2CSls32Data.OemCertData, iCertIndex, cmdWriteCert, 4, pageLength - 1);

                        iCertLength -= (pageLength - 1);
                        iCertIndex += (pageLength - 1);
                    }
                    else
                    {
                        //Last Page so the pageLength becomes lesser
                        pageLength = iCertLength + 1;
                        // Last page: marker 0x04 and exactly the remaining bytes, so pageLength is
                        // that count plus one; for a 219-byte tail the frame is 225 bytes. A
                        // remainder of exactly 272 also lands here, because the middle branch
                        // needs more than 272.
                        cmdWriteCert = new byte[pageLength + 5];
                        cmdWriteCert[3] = 0x04;
                        Array.Copy(_i2CSls32Data.OemCertData, iCertIndex, cmdWriteCert, 4, pageLength - 1);
                        bLastPage = true;

                        iCertIndex += (pageLength - 1);
                    }

                    // pageLength + 5 equals the frame array length in every branch, so the whole
                    // frame is sent.
                    _i2CSls32Data.WriteCommandReadMultiPages(0x80, cmdWriteCert, (UInt32)(pageLength+5));

                    uint responseLength;
                    // A true result from CheckDeviceBusy is treated as a timeout; otherwise it
                    // yields the reply length used for the FIFO read below.
                    if (_i2CSls32Data.CheckDeviceBusy(out responseLength, _api, 1000) == true)
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, string.Format("Timeout error after sending OEM Certifcate write command. "));

                    I2CApiResponseFifo response = _api.ReadFifoData(0x80, responseLength, 0x00, 0x00);
                    if (response.Fail == true)
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, string.Format("Failed to read data from FIFO in I2C APIs - {0}", response.ResponseString));

                    byte[] dataReceived;
                    byte ptcr;
                    bool bIsErrorFrame;
                    // A true return marks an error frame and aborts; otherwise dataReceived holds
                    // the payload and ptcr the chip's marker byte.
                    bIsErrorFrame = _i2CSls32Data.ExtractResultFromFrame(out dataReceived, out ptcr, response);
                    if (bIsErrorFrame == true)
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, string.Format("Frame Error in read UID Response from chip - {0}", response.ResponseString));

                    if (dataReceived == null)
                        Console.WriteLine("No Result ");
                    else
                    {
                        int dataLen = dataReceived.Length;
                        // A non-empty payload is printed as dash-separated hex pairs, such as
                        // 01-A0. An empty payload prints the failure line, but the loop still goes
                        // on to the next page.
                        if (dataLen > 0)
                        {
                            StringBuilder sb = new StringBuilder();
                            for (int i = 0; i < dataLen; i++)
                            {
                                sb.Append(i < (dataReceived.Length - 1) ? String.Format("{0:X2}-", dataReceived[i]) : String.Format("{0:X2}", dataReceived[i]));
                            }
                            Console.WriteLine(" Erase OEM Certificate result {0} ", sb);
                        }
                        else
                            Console.WriteLine(" *** FAIL: Vendor Cert length result is not a match. PTCR={0}, Length=0x{1:X4} ", ptcr, dataReceived.Length);
                    }
                }

                // Closes the last page exchange; the same 12-byte command is then resent and its
                // reply checked exactly as before the loop.
                _i2CSls32Data.WriteControlFrame();

                _i2CSls32Data.WriteCommandFrame(out recvAlive, out StatusWord, 0x80, cmdResetCert, 12, false);

                if (recvAlive == null)
                {
                    Console.WriteLine(" FAIL: Unable to read Error Register ");
                }
                else
                {
                    if (recvAlive[0] == 0xFF)
                    {
                        throw new ViperException(ErrorCodes.ProvidedDataNotFound, string.Format("Fail to provide UID data - 0x{0:X2}", recvAlive[0]));
                    }
                    if (recvAlive.Length == 5)
                    {
                        Console.WriteLine(" PASS: Chip provided Error Register: 0x{0:X2} ", recvAlive[4]);
                    }
                }

                // Closes the second command exchange, as after every command frame in this method.
                _i2CSls32Data.WriteControlFrame();
            }
        }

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
                return "Infineon SLS32 Reset OEM Certificate ";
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
