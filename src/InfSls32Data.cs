/*
 * Drives a device over an I2C FIFO interface. It wraps each command in a frame with a control
 * byte, a big-endian length and a 16-bit checksum, polls a status register until a reply is ready,
 * then unpacks and checks each reply frame. Single-frame commands and chained multi-frame reads
 * and writes of data objects all go through this path. Init must run first: it stores the I2C API
 * object, sizes the certificate buffers and builds the rotating frame-control tables that every
 * send uses. Each command send advances a shared command counter and each control send advances a
 * separate one, so calls on one instance must stay in sequence. Reply contents are decoded by the
 * metadata parser, the certificate extractor and the error-register readers, and the Translate
 * methods turn status, access-condition and error bytes into text for logs, exceptions and the
 * validation of user-entered byte strings.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoInfSLS32A {
    /// <summary>
    /// Deriving from MarshalByRefObject lets another application domain use an instance by
    /// reference instead of by copy. Frame counters, reply buffers and the metadata object live on
    /// the instance, so one instance should drive one device.
    /// </summary>
    public class InfSls32Data : MarshalByRefObject
    {        
        // ***********************
        // ** New SLS32 Driver Definitions **
        // ***********************

        // ***********************
        // ** Private Variables **
        // ***********************

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        public InfSls32Algo Ref;
        
        /// <summary>
        /// Stored by Init and used by every frame send and read in this class. Until Init runs it
        /// is null, and any send or read through it fails.
        /// </summary>
        IAlgoI2CApi _api;
        /// <summary>
        /// Byte size of the four certificate buffers. It is also the upper bound ExtractX509Cert
        /// accepts for a certificate blob.
        /// </summary>
        private int _certSize;

        /// <summary>
        /// Rotating counters taken modulo 4. The control counter picks the next entry of
        /// _controlFrame. The command counter picks the first byte of each command frame from
        /// _writeFrame or _authentFrame. The multi-page routines step the command counter back
        /// after a timeout, so a resend reuses the same control byte.
        /// </summary>
        private uint _controlFrameIndex, _commandFrameIndex;
        /// <summary>
        /// Four fixed five-byte control frames, sent in turn by WriteControlFrame after a reply has
        /// been consumed.
        /// </summary>
        private byte[][] _controlFrame;
        /// <summary>
        /// Each table holds the four first-byte values that command frames rotate through. The
        /// authentication table is used only when WriteCommandFrame is called with authent set.
        /// </summary>
        private byte[] _writeFrame, _authentFrame;
        private byte[] _readPageFrame, _writePageFrame;

        // **********************
        // Constructor
        // **********************
        // ReSharper disable once RedundantNameQualifier
        public SLS32MetaDataObject MetaDataObject;

        public uint ScriptDeviceContext;

        /// <summary>
        /// Leaves every buffer, the API object and the frame tables unallocated. Init must be
        /// called before any frame or reset method.
        /// </summary>
        public InfSls32Data() {
            IsInitialized = false;
        }

        /// <summary>
        /// Same as the parameterless constructor, but also keeps the caller's algorithm object in
        /// Ref.
        /// </summary>
        public InfSls32Data(InfSls32Algo classRef) {
            IsInitialized = false;
            Ref = classRef;
        }

        #region Public Properties
        public byte[] ScriptProductProperties {get; set;}

        // **********************
        // Public variablesand functions
        // **********************
        public ErrorCodes CurrentErrorCode { get; set; }

        /// <summary>
        /// Check if all Configuration Params are set
        /// </summary>
        public bool IsInitialized { get; set; }

        /// <summary>
        /// Allocated by Init at 25, 16 and 64 bytes. Reset clears exactly those counts, so
        /// replacing these arrays with shorter ones makes Reset throw.
        /// </summary>
        public byte[] UidData { get; set; }
        public byte[] RndData { get; set; }
        public byte[] SigData { get; set; }
        public byte InitialLifeCycleStatus { get; set; }
        public byte FinalLifeCycleStatus { get; set; }
        public byte SecurityEventCounter { get; set; }
        public byte[] VendorCertData { get; set; }
        public byte[] VendorCertMetaData { get; set;}
        public AuthenticationIdentityType VendorCertIdentityType { get; set; }

        public byte[] OemCertData { get; set; }
        public byte[] OemCertMetaData { get; set;}
        public byte[] TempCertData { get; set; }
        public byte[] FinalOemCertData { get; set; }
        #endregion

        // **********************
        // Local Init Function
        // **********************
        public void Init(IAlgoI2CApi api, int certSize) {
            // Every certificate buffer below is sized from this value. A zero size gives empty
            // buffers, and ExtractX509Cert then rejects any certificate.
            _certSize = certSize;
            IsInitialized = true;
            // Preset error code that WriteCommandFrame puts into its timeout exception.
            CurrentErrorCode = ErrorCodes.ExternalFail;
            _api = api;

            // Fresh arrays on each Init call, so references held from an earlier Init no longer
            // see later data.
            UidData = new byte[25];
            RndData = new byte[16];
            SigData = new byte[64];
            VendorCertData = new byte[_certSize];
            VendorCertIdentityType = AuthenticationIdentityType.OneWayAuthenticationIdentity;
            OemCertData = new byte[_certSize];
            TempCertData = new byte[_certSize];
            FinalOemCertData = new byte[_certSize];

            // Shared object that ExtractInfoFromMetaData fills and ReadMetaData hands out. It is
            // created here only, so Reset does not clear it.
            MetaDataObject = new SLS32MetaDataObject();
            _controlFrameIndex = 0;
            _commandFrameIndex = 0;
            // Both frame counters restart at zero, so the first control frame sent is entry 0 and
            // the first command uses entry 0 of its table.
            _controlFrame = new byte[4][];
            _controlFrame[0] = new byte[] {0x80, 0x00, 0x00, 0x0C, 0xEC};
            _controlFrame[1] = new byte[] {0x81, 0x00, 0x00, 0x56, 0x30};
            _controlFrame[2] = new byte[] {0x82, 0x00, 0x00, 0xB9, 0x54};
            _controlFrame[3] = new byte[] {0x83, 0x00, 0x00, 0xE3, 0x88};
            // Only _writeFrame and _authentFrame are read by the send methods shown.
            _writeFrame = new byte[4] { 0x03, 0x04, 0x09, 0x0E};
            _authentFrame = new byte[4] {0x01, 0x06, 0x0B, 0x0C};
            _readPageFrame = new byte[4] {0x00, 0x04, 0x08, 0x0C};
            _writePageFrame = new byte[4] {0x0E, 0x01, 0x05, 0x09};
        }

        /// <summary>
        /// Returns counters, lifecycle bytes, data buffers and identity type to their post-Init
        /// state. It relies on Init having allocated the arrays. SecurityEventCounter, the metadata
        /// byte arrays and MetaDataObject are left untouched.
        /// </summary>
        public void Reset() {
            _controlFrameIndex = 0;
            _commandFrameIndex = 0;
            InitialLifeCycleStatus = 0x00;
            FinalLifeCycleStatus = 0x00;
            // Clear lengths are fixed and must match the sizes Init allocates.
            Array.Clear(UidData, 0, 25);
            Array.Clear(RndData, 0, 16);
            Array.Clear(SigData, 0, 64);
            Array.Clear(VendorCertData, 0, _certSize);
            Array.Clear(OemCertData, 0, _certSize);
            Array.Clear(TempCertData, 0, _certSize);
            Array.Clear(FinalOemCertData, 0, _certSize);
            VendorCertIdentityType = AuthenticationIdentityType.OneWayAuthenticationIdentity;
        }
        /// <summary>
        /// Folds the first length bytes of buf through the byte-wise step below, starting from seed
        /// 0. Frame builders and ExtractResultFromFrame both use it over a frame minus its last two
        /// bytes. Because the step keeps a 16-bit value, the result fits in the two checksum bytes.
        /// If length exceeds the buffer it returns 0xDEAD instead of reading past the end.
        /// </summary>
        public uint CalcFast(byte[] buf, uint length) {
            if (buf.Length < length)
                return 0xDEAD;

            // A zero seed is what both sender and receiver start from, so a frame checks only
            // against a sum computed the same way.
            uint seed = 0;
            for (uint i = 0; i < length; i++) {
                seed = CalcFast(seed, buf[i]);
            }
            return seed;
        }

        /// <summary>
        /// One checksum step. It mixes the low byte of seed with c, spreads the nibbles by shifts
        /// and XORs, then XORs in the old seed shifted down by eight. Example with seed 0 and c =
        /// 0x01: quick = 1, short1 = 1, short2 = 0x11, quick = 1, and the result is ((0x23 &lt;&lt;
        /// 4 ^ 1) &lt;&lt; 3) ^ 1 = 0x1189.
        /// </summary>
        public uint CalcFast(uint seed, byte c) {
            uint quick;
            uint short1;
            uint short2;

            // Only the low byte of seed takes part here. The high byte comes back through the
            // final seed >> 8 term.
            quick = (seed ^ c) & 0xFF;
            short1 = quick & 0x0F;
            short2 = (short1 << 4) ^ quick;
            quick = short2 >> 4;

            // For a seed of 16 bits or less the result is at most 0xFFFF, which keeps
            // CalcFast(buf, length) a 16-bit value.
            return (((((((short2 << 1) ^ quick) << 4) ^ short1) << 3) ^ quick) ^ (seed >> 8));
        }

        /// <summary>
        /// Polls with no delay between status reads.
        /// </summary>
        public bool CheckDeviceBusy(out uint length, IAlgoI2CApi api) {
            return CheckDeviceBusy(out length, api, 0);
        }

        /// <summary>
        /// Returns false once the device reports a reply ready, and true if it stays busy for all
        /// 50 polls. length receives the byte count to read next from FIFO address 0x80. Example:
        /// status bytes 0x40, x, 0x00, 0x10 give length 16 and a false result.
        /// </summary>
        public bool CheckDeviceBusy(out uint length, IAlgoI2CApi api, uint delay) {
            var result = true;

            // At most 50 status reads. With a delay the total wait is about 50 times that delay,
            // depending on how ReadFifoData uses it.
            var retries = 50u;
            length = 0;
            I2CApiResponseFifo response = null;
            // The loop stops as soon as result turns false, or after the 50th read.
            while (((retries--) != 0) & result) {
                // Reads four status bytes from address 0x82. Byte 0 holds the state in its top two
                // bits, and bytes 2-3 hold a big-endian pending length.
                response = api.ReadFifoData(0x82, 4, 0, delay);
                // The length is taken only for the two states that carry one. For other states
                // length keeps its earlier value.
                if (((response.ResponseData[0] & 0xC0) == 0x40) || ((response.ResponseData[0] & 0xC0) == 0xC0)) {
                    length = response.ResponseData[3];
                    length += (uint) ((response.ResponseData[2]) << 8);
                }

                // Top bits 01 with at least four pending bytes count as ready. With fewer bytes
                // the loop keeps polling.
                if ((response.ResponseData[0] & 0xC0) == 0x40) {
                    result = false;

                    // Device may return 0x40 - then length needs to be bigger than 3 for success
                    if (length < 0x4)
                        result = true;
                }
                else if (((response.ResponseData[0] & 0xC0) == 0xC0) && (length == 0x05)) {
                    // With top bits 11 and exactly five bytes pending, those bytes are read out
                    // and discarded through _api, and polling continues.
                    _api.ReadFifoData(0x80, length, 0, 0);
                }
            }

            // True means no usable reply arrived, and callers treat it as a timeout.
            return result;
        }

        /// <summary>
        /// Checks a reply frame and splits it. Byte 0 is the control byte, bytes 1-2 a big-endian
        /// length n, byte 3 the value returned in ptcr, bytes 4..n+2 the payload, and the last two
        /// bytes the checksum. It returns true on any failure. result is null when the frame
        /// carries only ptcr.
        /// </summary>
        public bool ExtractResultFromFrame(out byte[] result, out byte ptcr, I2CApiResponseFifo response) {
            var failure = true;
            byte[] buffer = null;
            byte ptcr1 = 0x00;

            if (response.ResponseData != null) {
                failure = false;

                // Example: a 12-byte reply must carry n = 7, which gives ptcr plus six payload
                // bytes.
                var responseLength = (uint) response.ResponseData.Length;

                // Five bytes is the smallest frame: control byte, two length bytes and two
                // checksum bytes.
                if (responseLength < 5) {
                    Console.WriteLine(
                        " Response Data is less than 5 bytes - length found:{0}", responseLength);
                    failure = true;
                }

                if (!failure) {
                    // Big-endian length from bytes 1-2. It counts ptcr and payload, not the five
                    // framing bytes.
                    uint responseDataLength = response.ResponseData[2];
                    responseDataLength += (uint) ((response.ResponseData[1]) << 8);

                    // A length that does not match the bytes received fails the frame without
                    // checking the checksum.
                    if (responseLength != (responseDataLength + 5)) {
                        Console.WriteLine(
                            " Frame length and response length is not a match - Frame length:{0} - response length:{1}",
                            responseLength, responseDataLength);
                        failure = true;
                    }
                    else {
                        // With n of 0 or 1 no payload array is made and result stays null, even on
                        // success.
                        if (responseDataLength > 1) {
                            ptcr1 = response.ResponseData[3];
                            buffer = new byte[responseDataLength - 1];
                            Array.Copy(response.ResponseData, 4, buffer, 0, responseDataLength - 1);
                        }
                    }
                }

                if (!failure) {
                    // The checksum covers everything except its own two trailing bytes. The high
                    // byte sits at length-2 and the low byte at length-1, the same order the send
                    // methods write.
                    var calculatedCrc = CalcFast(response.ResponseData, (responseLength - 2));
                    // Failure here is reported after the payload has already been copied. Callers
                    // therefore test the return value and not only whether result is non-null.
                    if ((((byte) (calculatedCrc & 0x00FF) != response.ResponseData[responseLength - 1])) ||
                        (((byte) ((calculatedCrc >> 8) & 0x00FF) != response.ResponseData[responseLength - 2]))) {
                        failure = true;
                        Console.WriteLine(
                            " Frame CRC is not a match - From chip: {0:X2}-{1:X2} -  calculated {2:X4} ",
                            response.ResponseData[responseLength - 1], response.ResponseData[responseLength - 2],
                            calculatedCrc);
                    }
                }
            }
            else {
                Console.WriteLine(" Response Data from chip is null.");
            }

            // Outputs are assigned on every path. On a null or short frame they stay 0 and null.
            ptcr = ptcr1;
            result = buffer;
            return failure;
        }

        /// <summary>
        /// Sends the next of the four control frames and advances the rotation. The reply readers
        /// call this after every reply they consume, including failed ones. It always returns
        /// false.
        /// </summary>
        public bool WriteControlFrame() {
            _api.WriteFifoData(0x80, _controlFrame[_controlFrameIndex % 4], 5, 0, 0);
            _controlFrameIndex++;

            return false;
        }

        /// <summary>
        /// Fills the header and checksum of a caller-built frame and sends it without waiting for a
        /// reply. buffer must be length bytes long, with length at least 5. Bytes 0-2 and the last
        /// two bytes are overwritten. addr is not used, because the frame always goes to 0x80.
        /// </summary>
        public bool WriteCommandFrame(byte addr, byte[] buffer, uint length) {

            // Control byte from the write table, then the command counter advances after the send,
            // so consecutive commands rotate through all four values.
            buffer[0] = _writeFrame[_commandFrameIndex % 4];
            // The length field excludes the five framing bytes. Example: a 12-byte frame carries
            // 0x00 0x07.
            buffer[1] = (byte)(((length - 5) >> 8) & 0xFF);
            buffer[2] = (byte)((length - 5) & 0xFF);
            // The checksum must be computed after bytes 0-2 are set, because it covers them.
            uint calculatedCrc1 = CalcFast(buffer, (length - 2));
            buffer[length - 1] = (byte)(calculatedCrc1 & 0xFF);
            buffer[length - 2] = (byte)((calculatedCrc1 >> 8) & 0xFF);
            // Length is passed explicitly, so only the first length bytes of buffer are sent.
            _api.WriteFifoData(0x80, buffer, length, 0, 0);
            _commandFrameIndex++;
            return false;
        }

        /// <summary>
        /// Sends one command frame and waits for its reply, sending it up to seven times. On
        /// success result holds the payload after ptcr and ptcr its byte. The last failed attempt
        /// throws ViperException instead of returning. The return value is always false.
        /// </summary>
        public bool WriteCommandFrame(out byte[] result, out byte ptcr, byte addr, byte[] buffer, uint length, bool authent = false) {
            byte[] buffer1 = new byte[1];
            byte ptcr1 = 0x00;

            // Status polls wait 1000 per read for normal commands and 10000 after an
            // authentication frame.
            uint delay = 1000;
            if (authent) {
                // Authentication frame - with period after authentication 
                buffer[0] = _authentFrame[_commandFrameIndex % 4];
                delay = 10000;
            }
            else {
                buffer[0] = _writeFrame[_commandFrameIndex % 4];
            }
            buffer[1] = (byte)(((length - 5) >> 8) & 0xFF);
            buffer[2] = (byte)((length - 5) & 0xFF);
            uint calculatedCrc = CalcFast(buffer, (length - 2));
            buffer[length - 1] = (byte)(calculatedCrc & 0xFF);
            buffer[length - 2] = (byte)((calculatedCrc >> 8) & 0xFF);

            // Attempts count down 6..0 inside the loop, so cmdAttempt == 0 marks the seventh and
            // last send.
            uint readFifoCount = 0;
            var cmdAttempt = 7;
            while (cmdAttempt-- > 0) {
                // A resend transmits the unchanged buffer, so it keeps the same control byte and
                // checksum as the first try.
                _api.WriteFifoData(0x80, buffer, length, 0, 0);

                // Wait for the return
                if (CheckDeviceBusy(out readFifoCount, _api, delay)) {
                    
                    // The timeout exception uses CurrentErrorCode, which Init presets. The other
                    // failures here always use ExternalFail.
                    if (cmdAttempt == 0) {
                        throw new ViperException(CurrentErrorCode,
                            "Timeout error after sending command. ");
                    }

                    Console.WriteLine(" ---- CMD Retry - {0} !!! ", cmdAttempt);
                }
                else {
                    // Reads exactly the byte count the status register reported.
                    var response = _api.ReadFifoData(0x80, readFifoCount, 0, 0);
                    if (!response.Fail) {
                        // A checksum or length failure on an earlier attempt just falls through to
                        // the next send.
                        if (ExtractResultFromFrame(out buffer1, out ptcr1, response)) {
                            if (cmdAttempt == 0) {
                                throw new ViperException(ErrorCodes.ExternalFail,
                                    string.Format("Frame Error in 'WriteCommandFrame' - response: {0}",
                                        response.ResponseString));
                            }
                        }
                        else {
                            // The counter advances only after a good reply. Failed attempts leave
                            // it alone, so the retry reuses the same control byte.
                            _commandFrameIndex++;
                            break;
                        }
                    }
                    else {
                        if (cmdAttempt == 0) {
                            throw new ViperException(ErrorCodes.ExternalFail,
                                string.Format("Failed to read data from FIFO in I2C APIs - {0}",
                                    response.ResponseString));
                        }
                    }
                }
            }
            // No control frame is sent here. Callers such as CheckErrorRegister and ReadMetaData
            // send one after using the reply.
            result = buffer1;
            ptcr = ptcr1;

            return false;
        }

        /// <summary>
        /// Same framing as the two-argument WriteCommandFrame: fill header and checksum, send,
        /// advance the command counter. It does not wait for a reply. The multi-page routines pair
        /// it with their own polling and read loops.
        /// </summary>
        public bool WriteCommandReadMultiPages(byte addr, byte[] buffer, uint length) {
            buffer[0] = _writeFrame[(_commandFrameIndex % 4)];
            buffer[1] = (byte)(((length - 5) >> 8) & 0xFF);
            buffer[2] = (byte)((length - 5) & 0xFF);
            uint calculatedCrc = CalcFast(buffer, (length - 2));
            buffer[length - 1] = (byte)(calculatedCrc & 0xFF);
            buffer[length - 2] = (byte)((calculatedCrc >> 8) & 0xFF);
            _api.WriteFifoData(0x80, buffer, length, 0, 0);
            _commandFrameIndex++;
            return false;
        }

        /// <summary>
        /// Sends a read request once, then collects one reply frame or a chain of frames into a
        /// single object buffer. The whole request is sent again on up to seven attempts. Each
        /// reply frame is followed by a control frame. retBuffer is null if no attempt produced a
        /// complete reply with a status-0 header. The method throws only on the last attempt.
        /// </summary>
        public bool WriteCommandReadMultiPagesRetry(out byte[] retBuffer, byte addr, byte[] buffer, uint length,byte dataObjectNumber, string error) {

            byte[] objectData = null;
            byte[] packet = null;
            bool retrieveCompleted = false;

            // Loop for retries
            var cmdAttempt = 7;
            // Each attempt starts from a null buffer and a cleared completion flag, so pieces from
            // a failed chain never mix with a new one.
            while (cmdAttempt-- > 0) {
                I2CApiResponseFifo response = null;

                // Largest frame payload counted in the length field. Full chain packets carry one
                // byte fewer, 271 bytes, because ptcr is split off.
                uint responseMaxLength = 272;
                
                objectData = null;
                retrieveCompleted = false;
                // The same request buffer is resent each attempt, and its header and checksum are
                // rewritten each time.
                WriteCommandReadMultiPages(0x80, buffer, (uint) buffer.Length);

                byte ptcr = 0xFF;
                var resultOffset = 0;
                while (!retrieveCompleted) {

                    // A packet that is not read in this pass leaves no payload behind.
                    packet = null;
                    uint readFifoCount;
                    // A timeout steps the command counter back, to undo the advance made when the
                    // request was sent. Packet then stays null, so the inner loop ends after the
                    // control frame and the outer loop sends the request again.
                    if (CheckDeviceBusy(out readFifoCount, _api, 10000)) {
                        // Wait for chip response timeout!"
                        _commandFrameIndex--;
                        if (cmdAttempt == 0) {
                            throw new ViperException(ErrorCodes.ExternalFail,
                                string.Format("Timeout error after sending {0} command.", error));
                        }
                    }
                    else {
                        // Failed reads leave packet null, which also ends this attempt after the
                        // control frame.
                        response = _api.ReadFifoData(0x80, readFifoCount, 0, 0);
                        if (!response.Fail) {
                            // A frame that fails its checksum can still set packet, and the bytes
                            // are then handled below like a good packet.
                            if (!ExtractResultFromFrame(out packet, out ptcr, response)) {
                                if ((packet == null) && (cmdAttempt == 0)) {
                                    throw new ViperException(ErrorCodes.ExternalFail,
                                        string.Format("Framing Error in {0} - {1}", error, response.ResponseString));
                                }
                            }
                            else {
                                if (cmdAttempt == 0) {
                                    throw new ViperException(ErrorCodes.ExternalFail,
                                        string.Format("Framing Error in {0}: Object number {1}; Response: {2}",
                                            error, dataObjectNumber, response.ResponseString));
                                }
                            }
                        }
                        else {
                            if (cmdAttempt == 0) {
                                throw new ViperException(ErrorCodes.ExternalFail,
                                    string.Format("Failed to read data from FIFO in I2C APIs - {0}",
                                        response.ResponseString));
                            }
                        }
                    }

                    // Sent after every reply frame before the next one is polled, including after
                    // failures.
                    WriteControlFrame();

                    // No payload from this frame ends the current attempt. Whether the outer loop
                    // retries is decided by the success test after the inner loop.
                    if (packet == null) {
                        break;
                    }

                    var dataObjectLength = 0;
                    // ptcr 0x00 is an unchained reply: byte 0 is the status, bytes 2-3 the
                    // big-endian object length and the data starts at byte 4. A non-zero status
                    // leaves objectData null, so the next attempt sends the request again.
                    if (ptcr == 0x00) {
                        // An unchained reply completes the read whatever its status. A non-zero
                        // status only leaves objectData null.
                        retrieveCompleted = true;
                        if (packet[0] == 0x00) {
                            // No chaining - Status must be 0
                            dataObjectLength = packet[3];
                            // The object length from the header sizes the buffer for the whole
                            // object. Later chain packets copy into it at resultOffset.
                            dataObjectLength |= (packet[2] << 8);
                            Console.WriteLine(" WriteCommandReadMultiPagesRetry: No chaining; Result length {0} ",
                                dataObjectLength);
                            objectData = new byte[dataObjectLength];
                            // Copies every byte after the 4-byte header. The declared length must
                            // be at least packet.Length - 4 or Array.Copy throws.
                            Array.Copy(packet, 4, objectData, 0, packet.Length - 4);
                            resultOffset += packet.Length - 4;
                        }
                    }
                    else {
                        // A chain's first packet must be exactly 271 bytes. Its 4-byte header
                        // leaves 267 data bytes. Worked example for a 600-byte object: first 267,
                        // then a 271-byte middle packet (offset 538), then a 62-byte last packet
                        // (offset 600).
                        if ((ptcr == 0x01) && (packet.Length == responseMaxLength - 1)) {
                            // First packet of chain; Status 0
                            Console.WriteLine(
                                " WriteCommandReadMultiPagesRetry: First packet of chain; Status {0} - Packet Length: {1} ",
                                packet[0], packet.Length);

                            if (packet[0] == 0x00) {
                                // First packet of chain; Status 0
                                dataObjectLength = packet[3];
                                dataObjectLength |= (packet[2] << 8);
                                Console.WriteLine(
                                    " WriteCommandReadMultiPagesRetry: First packet of chain; Data length {0} ",
                                    dataObjectLength);
                                objectData = new byte[dataObjectLength];
                                Array.Copy(packet, 4, objectData, 0, packet.Length - 4);
                                resultOffset += packet.Length - 4;

                                }
                        }
                        else {
                            // Middle packets are exactly 271 bytes of pure data, with no header.
                            if ((ptcr == 0x02) && (packet.Length == (responseMaxLength - 1))) {
                                // Intermediate packet of chain
                                Console.WriteLine(
                                    " WriteCommandReadMultiPagesRetry: Intermediate packet of chain; Length: {0} ",
                                    packet.Length);

                                // When the first packet carried a non-zero status, objectData is
                                // null. The offset still advances, but nothing is stored.
                                if (objectData != null) {
                                    Array.Copy(packet, 0, objectData, resultOffset, packet.Length);
                                }

                                resultOffset += packet.Length;
                            }
                            else {
                                // A last packet of any length ends the chain. Any other ptcr, or a
                                // first or middle packet of the wrong size, is skipped, and the
                                // loop polls for another frame.
                                if (ptcr == 0x04) {
                                    // Last packet of chain
                                    Console.WriteLine(
                                        " WriteCommandReadMultiPagesRetry: Last packet of chain; Length {0} ",
                                        packet.Length);

                                    if (objectData != null) {
                                        Array.Copy(packet, 0, objectData, resultOffset, packet.Length);
                                    }

                                    resultOffset += packet.Length;
                                    // Completion alone is not success. The test after the loop
                                    // also needs objectData to be allocated.
                                    retrieveCompleted = true;

                                }
                            }
                        }
                    }
                }

                // Success needs the whole reply and a buffer allocated from a header with status 0.
                if (retrieveCompleted && (objectData != null)) {
                    //Success - Break while loop
                    break;
                }
            }
            // Reached after success or after seven attempts without a usable result.
            Console.WriteLine(" WriteCommandReadMultiPagesRetry: Done ");

            retBuffer = objectData;

            return false;
        }

        /// <summary>
        /// Writes length bytes of buffer to a data object at objectOffset. Small objects go in one
        /// frame and larger ones in a chain, resent whole on up to seven attempts. retValue is the
        /// reply payload of the last frame sent. One control frame follows the whole exchange. The
        /// return value is always false.
        /// </summary>
        public bool WriteCommandWriteMultiPagesRetry(out byte[] retValue, byte objectRange, byte objectAddress, int objectOffset, byte[] buffer, uint length,byte dataObjectNumber, string error ) {
            const byte pageAddress = 0x80;

            byte[] reply = null;
            uint readFifoCount=0;
            bool writeCompleted = false;

            // Loop for retries
            var cmdAttempt = 7;
            while (cmdAttempt-- > 0) {
                I2CApiResponseFifo response = null;
                byte[] commandFrame = null;

                var dataObjectLen = length;
                uint responseMaxLength = 272;

                // 263 data bytes is the most that fits in one frame with the 9 bytes of fixed
                // fields after ptcr.
                if (dataObjectLen <= responseMaxLength - 9) {
                    // Frame size = 3 header bytes + 9 fixed bytes + data + 2 checksum bytes.
                    // Example: 100 data bytes give a 114-byte frame whose length field is 109.
                    commandFrame = new byte[dataObjectLen + 14];

                    //2 Bytes Header + 2 0 0 6 
                    commandFrame[3] = 0x00;
                    // Fixed command bytes, sent as given.
                    commandFrame[4] = 0x02;
                    commandFrame[5] = 0x40;
                    // Inner length counts range, address and the two offset bytes plus the data.
                    // Example: 100 data bytes give 0x00 0x68.
                    commandFrame[6] = SecondByte(dataObjectLen + 4);
                    commandFrame[7] = LowByte(dataObjectLen + 4);
                    commandFrame[8] = objectRange;
                    commandFrame[9] = objectAddress;
                    // The caller's offset goes in bytes 10-11, as in the first chained frame.
                    commandFrame[10] = SecondByte(objectOffset);
                    commandFrame[11] = LowByte(objectOffset);
                    
                    // buffer must hold at least length bytes.
                    Array.Copy(buffer, 0, commandFrame, 12, dataObjectLen);
                    // Sent through the no-wait sender, which advances the command counter. The
                    // poll below steps it back on timeout.
                    WriteCommandReadMultiPages(pageAddress, commandFrame, (uint)commandFrame.Length);

                    // Wait for the return
                    if (CheckDeviceBusy(out readFifoCount, _api, 10000)) {
                        // Wait for chip response timeout!"
                        _commandFrameIndex--;
                        // Earlier timeouts fall through to the success test, which fails because
                        // reply is unchanged, so the frame is resent.
                        if (cmdAttempt == 0) {
                            throw new ViperException(ErrorCodes.ExternalFail,
                                string.Format("Timeout error after sending {0} command.",error));
                        }
                    }
                    else {
                        response = _api.ReadFifoData(pageAddress, readFifoCount, 0, 0);
                        if (!response.Fail) {
                            byte ptcr = 0xFF;
                            if (!ExtractResultFromFrame(out reply, out ptcr, response)) {
                                if ((reply == null) && (cmdAttempt == 0)) {
                                    throw new ViperException(ErrorCodes.ExternalFail,
                                        string.Format("Frame Error in {0} - {1}", error, response.ResponseString));
                                }
                            }
                            else {
                                if (cmdAttempt == 0) {
                                    throw new ViperException(ErrorCodes.ExternalFail,
                                        string.Format("Framing Error in {0}: Object number {1}; Response: {2}",
                                            error, dataObjectNumber, response.ResponseString));
                                }
                            }
                        }
                        else {
                            if (cmdAttempt == 0) {
                                throw new ViperException(ErrorCodes.ExternalFail,
                                    string.Format("Failed to read data from FIFO in I2C APIs - {0}",
                                        response.ResponseString));
                            }
                        }
                    }

                }
                else {
                    // Worked chain for 600 bytes: the first frame carries 263, leaving 337.
                    // Because 337 > 272, a middle frame carries 271, leaving 66. The last frame
                    // carries 66 bytes in a 72-byte frame. In total 263 + 271 + 66 = 600.
                    uint bytesWritten = 0;
                    // Each attempt sends the whole chain again.
                    writeCompleted = false;
                    while (!writeCompleted) {
                        if (bytesWritten == 0) {
                            // The first chained frame is always 277 bytes: 272 counted bytes plus
                            // the five framing bytes. It repeats the single-frame layout with a
                            // ptcr of 0x01.
                            commandFrame = new byte[responseMaxLength + 5];

                            //2 Bytes Header + 1 0 0 6 
                            commandFrame[3] = 0x01;
                            commandFrame[4] = 0x02;
                            commandFrame[5] = 0x40;
                            commandFrame[6] = (byte) (((dataObjectLen + 4) >> 8) & 0xFF);
                            commandFrame[7] = (byte) ((dataObjectLen + 4) & 0xFF);
                            commandFrame[8] = objectRange;
                            commandFrame[9] = objectAddress;
                            commandFrame[10] = SecondByte(objectOffset);
                            commandFrame[11] = LowByte(objectOffset);
                            // Exactly 263 data bytes go into the first frame, and both counters
                            // move by that amount.
                            Array.Copy(buffer, 0, commandFrame, 12, responseMaxLength - 9);
                            dataObjectLen -= (responseMaxLength - 9);
                            bytesWritten += (responseMaxLength - 9);
                        }
                        else {
                            // The chaining depends on the length of the current line. Maxlength - 1 bytes can be written together
                            if (dataObjectLen > responseMaxLength) {
                                // Middle frames are 277 bytes with a ptcr of 0x02 and 271 data
                                // bytes starting at byte 4.
                                commandFrame = new byte[responseMaxLength + 5];

                                // Data length larger than length?. This IS not the last line so no need to write length
                                commandFrame[3] = 0x02;
                                Array.Copy(buffer, bytesWritten, commandFrame, 4, responseMaxLength - 1);
                                
                                dataObjectLen -= (responseMaxLength - 1);
                                bytesWritten += (responseMaxLength - 1);
                            }
                            else {
                                //Last line
                                var lastMessageLength = dataObjectLen + 1;
                                // The last frame is sized to the remainder: remaining data, plus
                                // ptcr, plus five framing bytes. Its ptcr is 0x04, and completion
                                // is marked.
                                commandFrame = new byte[lastMessageLength + 5];
                                commandFrame[3] = 0x04;
                                Array.Copy(buffer, bytesWritten, commandFrame, 4, lastMessageLength - 1);
                                writeCompleted = true;
                                bytesWritten += (lastMessageLength - 1);
                            }
                        }
                        // Every chained frame is polled and read before the next one is built.
                        // Only the reply to the final frame survives in reply.
                        WriteCommandReadMultiPages(pageAddress, commandFrame, (uint)commandFrame.Length);
                        // Wait for the return
                        if (CheckDeviceBusy(out readFifoCount, _api, 10000)) {
                            // Wait for chip response timeout!"
                            _commandFrameIndex--;
                            if (cmdAttempt == 0) {
                                throw new ViperException(ErrorCodes.ExternalFail,
                                    string.Format("Timeout error after sending {0} command.", error));
                            }
                        }
                        else {
                            response = _api.ReadFifoData(pageAddress, readFifoCount, 0, 0);
                            if (!response.Fail) {
                                byte ptcr = 0xFF;
                                if (!ExtractResultFromFrame(out reply, out ptcr, response)) {
                                    if ((reply == null) && (cmdAttempt == 0)) {
                                        throw new ViperException(ErrorCodes.ExternalFail,
                                            string.Format("Frame Error in {0} - {1}", error, response.ResponseString));
                                    }
                                }
                                else {
                                    if (cmdAttempt == 0) {
                                        throw new ViperException(ErrorCodes.ExternalFail,
                                            string.Format("Framing Error in {0}: Object number {1}; Response: {2}",
                                                error, dataObjectNumber, response.ResponseString));
                                    }
                                }
                            }
                            else {
                                if (cmdAttempt == 0) {
                                    throw new ViperException(ErrorCodes.ExternalFail,
                                        string.Format("Failed to read data from FIFO in I2C APIs - {0}",
                                            response.ResponseString));
                                }
                            }
                        }
                    }
                }

                // Success needs a reply payload of at least two bytes. Otherwise the outer loop
                // starts the write again from its first frame.
                if (reply != null && reply.Length >= 2) {
                    //Success - Break while Loop 
                    break;
                }
            }
            // One control frame after the whole exchange, not after each frame as in the read
            // routine.
            WriteControlFrame();

            retValue = reply;

            return false;
        }


        /// <summary>
        /// Reads the error register once through the retrying single-frame send. It returns 0xFF
        /// when the reply starts with 0xFF, the fifth payload byte when the reply is exactly five
        /// bytes, and otherwise 0. A five-byte reply overrides the 0xFF case.
        /// </summary>
        public byte CheckErrorRegister() {
            byte result = 0x00;
            // Fixed request frame. Bytes 0-2 and the last two are filled in by WriteCommandFrame.
            var buffer = new byte[]
                {0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x02, 0xF1, 0xC2, 0x00, 0x00};

            byte[] retArray;
            byte retByte;

            WriteCommandFrame(out retArray, out retByte, 0x80, buffer, 12, false);
            if (retArray == null) {
                Console.WriteLine(" FAIL: Checking Error Register ");
            }
            else {
                if (retArray[0] == 0xFF) {
                    result = 0xFF;
                }
                if (retArray.Length == 5) {
                    result = retArray[4];
                }
            }

            // A control frame follows the reply in every case, including a null reply.
            WriteControlFrame();

            return result;
        }
        
        /// <summary>
        /// BitConverter.ToString renders the hash as uppercase hex pairs joined by hyphens, such as
        /// "0A-FF-…".
        /// </summary>
        public string ComputeHash(byte[] inputBytes, System.Security.Cryptography.HashAlgorithm algorithm){
            return BitConverter.ToString(algorithm.ComputeHash(inputBytes));
        }

        /// <summary>
        /// Maps lifecycle byte values to names. The four known values each add one low bit to the
        /// last: 0x01, 0x03, 0x07, 0x0F. Any other byte gives "Invalid state".
        /// </summary>
        public string TranslateAccessState(byte inputBytes) {
            string inputString = null;

            switch (inputBytes) {
                case 0x01:
                    inputString = "Creation state";
                    break;
                case 0x03:
                    inputString = "Initialization state";
                    break;
                case 0x07:
                    inputString = "Operation state";
                    break;
                case 0x0F:
                    inputString = "Termination state";
                    break;
                default:
                    inputString = "Invalid state";
                    break;
            }

            return inputString;
        }

        /// <summary>
        /// Maps one metadata or access-condition byte to a short token. Example: 0x05 gives "op".
        /// Unlisted bytes give "RFU", and TranslateAndValidateCustomerSettings uses that token to
        /// reject user-entered bytes.
        /// </summary>
        public string TranslateMetaData(byte inputBytes) {
            string inputString;

            switch (inputBytes) {
                case 0x00:
                    inputString = "ALW";
                    break;
                case 0x01:
                case 0x02:
                    inputString = "cr";
                    break;
                case 0x03:
                    inputString = "in";
                    break;
                case 0x04:
                case 0x05:
                case 0x06:
                case 0x07:
                    inputString = "op";
                    break;
                case 0x08:
                case 0x09:
                case 0x0A:
                case 0x0B:
                case 0x0C:
                case 0x0D:
                case 0x0E:
                case 0x0F:
                    inputString = "te";
                    break;
                case 0x70:
                    inputString = "LcsG";
                    break;
                case 0xE0:
                    inputString = "LcsA";
                    break;
                case 0xE1:
                    inputString = "LcsO";
                    break;
                case 0xFA:
                    inputString = "==";
                    break;
                case 0xFB:
                    inputString = ">";
                    break;
                case 0xFC:
                    inputString = "<";
                    break;
                case 0xFD:
                    inputString = "&&";
                    break;
                case 0xFE:
                    inputString = "||";
                    break;
                case 0xFF:
                    inputString = "NEV";
                    break;
                default:
                    inputString = "RFU";
                    break;

            }

            return inputString;
        }

        /// <summary>
        /// Maps the device error-register value 0x00-0x0C to text. CheckErrorRegister(string) uses
        /// it in its failure message, and other values give "Unknown error code".
        /// </summary>
        public string TranslateErrorCode(byte inputBytes) {
            string inputString;

            switch (inputBytes) {
                case 0x00:
                    inputString = "No Error";
                    break;
                case 0x01:
                    inputString = "Invalid OID";
                    break;
                case 0x02:
                    inputString = "Invalid Password";
                    break;
                case 0x03:
                    inputString = "Invalid Param field";
                    break;
                case 0x04:
                    inputString = "Invalid length field";
                    break;
                case 0x05:
                    inputString = "Invalid parameter in data field";
                    break;
                case 0x06:
                    inputString = "Internal process error";
                    break;
                case 0x07:
                    inputString = "Access condition not satisfied";
                    break;
                case 0x08:
                    inputString = "Offset & data exceed data object boundary";
                    break;
                case 0x09:
                    inputString = "Metadata truncation error";
                    break;
                case 0x0A:
                    inputString = "Invalid command field";
                    break;
                case 0x0B:
                    inputString = "Command out of sequence";
                    break;
                case 0x0C:
                    inputString = "Application not opended";
                    break;
                default:
                    inputString = "Unknown error code";
                    break;
            }

            return inputString;
        }

        /// <summary>
        /// Each byte is written as a space followed by two uppercase hex digits. Example: {0x0A,
        /// 0xFF} gives " 0A FF".
        /// </summary>
        public string ConvertByteToString(byte[] buffer) {
            var temp = new StringBuilder();
            foreach (var b in buffer) {
                temp.Append($" {b:X2}");
            }
            return temp.ToString();
        }

        /// <summary>
        /// Returns the shared MetaDataObject after the read. Tags missing from this reply keep the
        /// values left by earlier reads on the same instance.
        /// </summary>
        public void ReadMetaData(out SLS32MetaDataObject metaDataObject, int dutId, byte addr1, byte addr2, string typeInfo) {
            ReadMetaData( dutId,  addr1,  addr2,  typeInfo);
            metaDataObject = MetaDataObject;
        }

        /// <summary>
        /// Function to read the Meta Data of an object
        /// </summary>
        /// <param name="dutId">DUT ID</param>
        /// <param name="addr1">1st byte of address</param>
        /// <param name="addr2">2nd byte of address</param>
        /// <param name="typeInfo">String to store unkown info</param>
        public void ReadMetaData(int dutId, byte addr1, byte addr2, string typeInfo) {
            byte[] retArray;

            // Request frame with the two address bytes at 8 and 9. WriteCommandFrame overwrites
            // bytes 0-2 and 10-11 with the header and checksum.
            byte[] buffer = new byte[12];

            buffer[0] = 0x00;
            buffer[1] = 0x00;
            buffer[2] = 0x07;
            buffer[3] = 0x00;
            buffer[4] = 0x81;
            buffer[5] = 0x01;
            buffer[6] = 0x00;
            buffer[7] = 0x02;
            buffer[8] = addr1;
            buffer[9] = addr2;
            buffer[10] = 0x00;
            buffer[11] = 0x00;

            // Only addresses E0E0-E0EF and F1D0-F1EF are read. Any other pair throws before
            // anything is sent, so no control frame follows in that case.
            if ((addr1 == 0xE0 && (addr2 >= 0xE0 && addr2 <= 0xEF)) ||
                (addr1 == 0xF1 && (addr2 >= 0xD0 && addr2 <= 0xEF))) {

                byte retByte;
                WriteCommandFrame(out retArray, out retByte, 0x80, buffer, 0x0C);
            }
            else {
                // typeInfo only labels messages and logs. It never changes what is read.
                throw new ViperException(ErrorCodes.ExternalFail,
                    $" Invalid META addr1 for 'ReadMetaData()' - 0x{addr1:X}-0x{addr2:X} for {typeInfo} ");
            }

            if (retArray == null) {
                Console.WriteLine(" FAIL: No META Data ");
            }
            else {
                var stringBuilder = new StringBuilder();
                // Replies longer than seven bytes are treated as tagged metadata. Shorter ones are
                // only printed in raw form.
                if (retArray.Length > 7) {
                    var stringBuilder1 = new StringBuilder();
                    for (int i = 4; i < retArray.Length; i++) {
                        stringBuilder.Append(i < retArray.Length - 1 ? $"{retArray[i]:X2}-" : $"{retArray[i]:X2}");
                    }
                    Console.WriteLine(" DUT{0} - '0x{1:X2} - 0x{2:X2}' data object META DATA from chip: {3} ", dutId,
                        addr1, addr2, stringBuilder);
                    // Rejects the reply only when both checks fail: byte 4 is not 0x20 and byte 5
                    // plus 5 differs from the reply length.
                    if ((retArray[4] != 0x20) && ((retArray[5] + 5) != retArray.Length)) {
                        throw new ViperException(ErrorCodes.ExternalFail,
                            $" Invalid META data found for {typeInfo} Certificate ");
                    }

                    // Byte 5 gives the size of the metadata block copied from byte 6 onward. That
                    // block is what the tag parser reads.
                    var buffer1 = new byte[retArray[5]];

                    Array.Copy(retArray, 6, buffer1, 0, retArray[5]);
                    for (var i = 0; i < buffer1.Length; i++) {
                        stringBuilder1.Append(i < buffer1.Length - 1 ? $"{buffer1[i]:X2}-" : $"{buffer1[i]:X2}");
                    }

                    string tempString;
                    // A parse failure throws with the text parsed so far. Success logs the
                    // readable summary.
                    if (ExtractInfoFromMetaData(out tempString, buffer1)) {
                        throw new ViperException(ErrorCodes.ExternalFail,
                            $" Invalid META data found for {typeInfo} Certificate {tempString} ");
                    }

                    Logger.Info($" DUT{dutId} - {typeInfo}: '0x{addr1:X2} - 0x{addr2:X2}': {tempString}");
                }
                else {
                    // Short replies are logged byte by byte and are not parsed, so MetaDataObject
                    // is left as it was.
                    for (var i = 0; i < retArray.Length; i++) {
                        stringBuilder.Append(i < retArray.Length - 1 ? $"{retArray[i]:X2}-" : $"{retArray[i]:X2}");
                    }
                    Console.WriteLine(" DUT{0} - '0x{1:X2} - 0x{2:X2}' RAW data from chip: {3} ", dutId, addr1, addr2,
                        stringBuilder);
                }
            }

            // Sent after any reply that was consumed, including a null one.
            WriteControlFrame();
        }

        /// <summary>
        /// Function to check Error Register and return error code, if any
        /// </summary>
        /// <returns>Error received from chip on last command</returns>
        public byte CheckErrorRegister(string errorInfo) {
            // Same request as the parameterless overload. Here a non-zero register value is
            // treated as an error.
            var buffer = new byte[]
                {0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x02, 0xF1, 0xC2, 0x00, 0x00};

            byte[] retArray;
            byte retByte;
            byte result = 0x00;

            // Up to five reads. The register must read exactly 0x00 in a five-byte reply, or the
            // last failed read throws AlgoEvalFail. The method therefore returns 0 or throws.
            var chking = 5;
            while (chking-- > 0) {
                WriteCommandFrame(out retArray, out retByte, 0x80, buffer, 12, false);
                // A null reply, a wrong-length reply and a non-zero value all retry silently until
                // the fifth read.
                if (retArray == null) {
                    if (chking == 0) {
                        throw new ViperException(ErrorCodes.AlgoEvalFail,
                            $"Unable to read Error Register after {errorInfo}");
                    }
                }
                else {
                    if (retArray.Length != 5) {
                        if (chking == 0) {
                            throw new ViperException(ErrorCodes.AlgoEvalFail,
                                $"Unable to read Error Register after {errorInfo} - Format is not a match");
                        }
                    }
                    else {
                        // Example: five reads all showing 0x07 throw with "0x07 - Access condition
                        // not satisfied".
                        if (retArray[4] != 0x00) {
                            //Error seen, 
                            if (chking == 0) {
                                throw new ViperException(ErrorCodes.AlgoEvalFail,
                                    $"{errorInfo} Error - Value in Error Register: 0x{retArray[4]:X2} - {TranslateErrorCode(retArray[4])}");
                            }
                        }
                        else {
                            // Setting the counter to zero ends the loop after the first clean
                            // read.
                            chking = 0;

                            result = retArray[4];
                        }
                    }
                }
            }

            // One control frame after the whole check, not after each read.
            WriteControlFrame();

            return result;
        }

        /// <summary>
        /// Parses tag-length-value entries. Each entry is a tag byte, a length byte, then length
        /// value bytes. Values go into MetaDataObject, and a readable summary builds up in
        /// extractedString. The method returns true on failure. Example: C0 01 07 gives "LcsO =
        /// Operation state, ".
        /// </summary>
        public bool ExtractInfoFromMetaData(out string extractedString, byte[] metaData) {
            var failure = false;

            var metaDataLength = metaData.Length;
            var offset = 0;
            string returnString = null;

            // Parsing stops at the end of the data or at the first failure. Fields set before a
            // failure keep their new values.
            while (offset < metaDataLength && !failure) {
                var tag = metaData[offset++];
                var length = metaData[offset++];

                switch (tag) {
                    // Only tags C0, C4, C5, D0, D1 and D2 are accepted. Any other tag fails the
                    // whole parse.
                    case 0xC0:
                        if (length == 0x01) {
                            MetaDataObject.Lcso = (metaData[offset++]);
                            MetaDataObject.LcsoString = TranslateAccessState(MetaDataObject.Lcso);
                            returnString += $"LcsO = {MetaDataObject.LcsoString}, ";
                        }
                        else {
                            // A bad lifecycle length replaces the summary text rather than
                            // appending to it.
                            returnString = "Invalid length for Data object Life Cycle status";
                            failure = true;
                        }
                        break;
                    // Size bytes are stored in the order received and printed as one hex number.
                    // Example: 04 00 gives "0x0400".
                    case 0xC4:
                        returnString += "Max Size of Data Object = 0x";
                        MetaDataObject.Size = new byte[length];
                        for (var i = 0; i < length; i++) {
                            MetaDataObject.Size[i] = (metaData[offset++]);
                            returnString += $"{MetaDataObject.Size[i]:X2}";
                        }
                        returnString += ", ";
                        break;
                    case 0xC5:
                        returnString += "Used Size of Data Object = 0x";
                        var usedSize = new byte[length];
                        for (var i = 0; i < length; i++) {
                            usedSize[i] = (metaData[offset++]);
                            returnString += $"{usedSize[i]:X2}";
                        }
                        returnString += ", ";
                        MetaDataObject.UsedSize = usedSize;
                        break;
                    case 0xD0:
                        returnString += "Change Access Condition: ";
                        MetaDataObject.ChangeAccessCondition = new byte[length];
                        for (var i = 0; i < length; i++) {
                            MetaDataObject.ChangeAccessCondition[i] = (metaData[offset++]);
                            returnString += $"{TranslateMetaData(MetaDataObject.ChangeAccessCondition[i])} ";
                        }
                        returnString += ", ";
                        break;
                    case 0xD1:
                        returnString += "Read Access Condition: ";
                        var readAccess = new byte[length];
                        for (var i = 0; i < length; i++) {
                            readAccess[i] = (metaData[offset++]);
                            returnString += $"{TranslateMetaData(readAccess[i])} ";
                        }
                        returnString += ", ";
                        MetaDataObject.ReadAccessCondition = readAccess;
                        break;
                    case 0xD2:
                        returnString += "Delete Access Condition: ";
                        // Delete conditions are only rendered into the summary. MetaDataObject
                        // gets no field for them.
                        for (var i = 0; i < length; i++) {
                            returnString += $"{TranslateMetaData(metaData[offset++])} ";
                        }
                        returnString += ", ";
                        break;
                    default:
                        failure = true;
                        break;
                }
            }
            extractedString = returnString;
            return failure;
        }

        /// <summary>
        /// Returns a copy of a DER certificate (starting 0x30 0x82) found either at the start of
        /// input or after a 9-byte prefix tagged C0 or C2. It also sets VendorCertIdentityType from
        /// that prefix byte. The result is null when no certificate is found or its length exceeds
        /// _certSize.
        /// </summary>
        public byte[] ExtractX509Cert(byte[] input) {
            byte[] result = null;

            // Needs at least four input bytes, because the header is read before any check.
            var tag1 = ((input[0] << 8) | input[1]);
            // Total blob size is the big-endian DER length plus the 4 header bytes. Example: 30 82
            // 01 F4 gives 0x1F4 + 4 = 504.
            var blobLength = (((input[2] << 8) | input[3]) + 4);
            VendorCertIdentityType = AuthenticationIdentityType.OneWayAuthenticationIdentity;

            // The direct path needs both the DER tag and a size within _certSize. An oversized
            // certificate falls to the else branch, where the same tag at index 0 is rejected by
            // the size test below.
            if (tag1 == 0x3082 && blobLength <= _certSize) {

                // A blob that claims more bytes than the input holds is cut to what is present.
                // The returned array is then shorter than the DER length says.
                if (blobLength > input.Length) {
                    blobLength = input.Length;
                }

                result = new byte[blobLength];
                Array.Copy(input, 0, result, 0, blobLength);
            }
            else {
                // The first byte selects the identity type. Anything else keeps the one-way type
                // set above.
                if (input[0] == 0xC0)
                    VendorCertIdentityType = AuthenticationIdentityType.TlsIdentity;
                else if (input[0] == 0xC2)
                    VendorCertIdentityType = AuthenticationIdentityType.UsbTypeCIdentity;

                int index = 0;

                if (VendorCertIdentityType != AuthenticationIdentityType.OneWayAuthenticationIdentity) {
                    // Prefixed inputs carry their own big-endian length in bytes 1-2 plus a 3-byte
                    // header. The 9-byte skip is applied only when that length fits in the input.
                    var chainingLength = (input[1] << 8 | input[2]) + 3;
                    if (chainingLength <= input.Length) {
                        Console.WriteLine(" ExtractX509Cert: Skip 0x{0:x2} tag", (byte) VendorCertIdentityType);
                        // When the prefix length does not fit, index stays 0, and the DER check
                        // below fails on the C0 or C2 byte, giving null.
                        index = 9;
                    }
                }
                else {
                    //Security Authentication data
                    var certLength = (input[2] << 8 | input[3] ) + 4;
                    // Either way, index stays 0 here, so one-way inputs are checked for the DER
                    // tag at their first byte.
                    if (certLength <= input.Length) {
                        index = 0;
                    }
                }

                // Needs at least index + 4 input bytes for this check and the length read that
                // follows.
                if ((((input[index] << 8) | input[index + 1]) != 0x3082)) {
                    return (null);
                }

                blobLength = (((input[index + 2] << 8) | input[index + 3]) + 4);

                // Blobs larger than the certificate buffers are rejected outright, not truncated.
                if (blobLength > _certSize) {
                    return (null);
                }

                // As in the direct path, a blob longer than what remains after index is cut to
                // fit.
                if (blobLength > input.Length - index) {
                    blobLength = input.Length - index;
                }

                result = new byte[blobLength];
                Array.Copy(input, index, result, 0, blobLength);
            }

            return (result);
        }

        /// <summary>
        /// Example: 0x1234 gives 0x34.
        /// </summary>
        public byte LowByte(long value) {
            return (byte) (value & 0xFF);
        }

        /// <summary>
        /// Example: 0x1234 gives 0x12. Bits above the second byte are dropped.
        /// </summary>
        public byte SecondByte(long value) {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Validation only: the parsed bytes are thrown away, and errors collects one entry per bad
        /// element.
        /// </summary>
        public bool ValidateCustomerSettings(ref Collection<DriverValidationError> errors, string testString, byte objectNumber, string errorString) {
            byte[] ignored;
            return TranslateAndValidateCustomerSettings(ref errors, out ignored, testString, objectNumber, errorString);
        }

        /// <summary>
        /// Translation only: problems go into a private list that is dropped. The caller learns of
        /// them only through the true return value.
        /// </summary>
        public bool TranslateStateStringToByte(out byte[] outBytes, string testString, byte objectNumber, string errorString) {
            var errors = new Collection<DriverValidationError>();
            return TranslateAndValidateCustomerSettings(ref errors, out outBytes, testString, objectNumber, errorString);
        }

        /// <summary>
        /// Parses a hyphen-separated string of hex bytes into testBytes. Each bad element adds a
        /// validation error and sets the true return value. Example: "00-E1-FF" gives {0x00, 0xE1,
        /// 0xFF} and false.
        /// </summary>
        public bool TranslateAndValidateCustomerSettings(ref Collection<DriverValidationError> errors, out byte[] testBytes, string testString, byte objectNumber, string errorString) {
            var errorFlag = false;

            var tempStringArray = new string[0];

            // A null or empty string gives an empty array with no error.
            if (!string.IsNullOrEmpty(testString)) {
                tempStringArray = testString.Split('-');
            }

            var numElements = tempStringArray.Length;
            byte[] myBytes = new byte[numElements];

            for (var i = 0; i < numElements; i++) {
                // Empty elements come from doubled, leading or trailing hyphens, such as "01--02"
                // or "01-".
                if (tempStringArray[i].Length == 0) {
                    errors.Add(new DriverValidationError((int)VALIDATION_ERROR.INVALID_PROPERTIES,
                        $"Arbitrary Data Object {objectNumber} - {errorString}: Use only one separator between Hex-Byte values or remove it from the end."));
                    errorFlag = true;
                }
                else if (tempStringArray[i].Length > 2) {
                    // Elements of one or two characters pass this check, so "7" reads as 0x07.
                    errors.Add(new DriverValidationError((int)VALIDATION_ERROR.INVALID_PROPERTIES,
                        $"Arbitrary Data Object {objectNumber} - {errorString}: Invalid Format detected at '{tempStringArray[i]}' - define only one Hex-Byte value at a time, separated with a '-'."));
                    errorFlag = true;
                }
                else {
                    // Convert.ToByte with base 16 throws FormatException on non-hex characters, so
                    // such input raises an exception instead of a validation error.
                    var writeValue = Convert.ToByte(tempStringArray[i], 16);

                    // Bytes that TranslateMetaData does not know are rejected. Example: "10" reads
                    // as 0x10, which maps to "RFU".
                    if (TranslateMetaData(writeValue) == "RFU") {
                        errors.Add(new DriverValidationError((int)VALIDATION_ERROR.INVALID_PROPERTIES,
                            $"Arbitrary Data Object {objectNumber} - {errorString}: Undefined character detected: '{writeValue:X}'"));
                        errorFlag = true;
                    }
                    else {
                        myBytes[i] = writeValue;
                    }
                }
            }

            // Rejected elements stay 0x00 at their position, so the array always has one entry per
            // element.
            testBytes = myBytes;

            return errorFlag;
        }

        /// <summary>
        /// Logs startText followed by each byte as two uppercase hex digits and a space. A null
        /// buffer logs only startText.
        /// </summary>
        public void WriteBufferToLogFile(string startText, byte[] buffer) {
            var stringBuilder = new StringBuilder();

            stringBuilder.Append(startText);
            if (buffer != null) {
                foreach (var myByte in buffer) {
                    stringBuilder.Append($"{myByte:X2} ");
                }
            }
            Logger.Info(stringBuilder.ToString());
        }
    }
}
