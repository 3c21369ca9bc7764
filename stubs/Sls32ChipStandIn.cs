// Stand-in for the chip in the socket: an OPTIGA Trust E or Trust X security chip on the I2C bus.
// It answers the driver's frames as the chip's I2C protocol describes them (registers, frames and
// their checksum, chaining, command and response APDUs, data objects with metadata and access
// conditions, last error code, challenge signing). It is not the chip's firmware. It stands in the
// namespace of the framework's basic I2C parts, which InfSls32EnterProgMode imports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlgoI2CPhy;

namespace AlgoI2CBasic
{
    public class Sls32ChipStandIn : IAlgoI2CApi
    {
        private const int MaxPacketData = 271;
        private static readonly byte[] Always = { 0x00 };
        private static readonly byte[] Never = { 0xFF };

        private class DataObject
        {
            public byte[] Data;
            public int Used;
            public byte Lcso;
            public byte[] Change;
            public byte[] Read;
        }

        /// <summary>
        /// A command the chip refuses, with the code it leaves in the last error code object.
        /// </summary>
        private class Refused : Exception
        {
            public readonly byte Code;
            public Refused(byte code) { Code = code; }
        }

        private readonly Dictionary<ushort, DataObject> _objects = new Dictionary<ushort, DataObject>();
        private readonly Queue<byte[]> _pending = new Queue<byte[]>();
        private readonly List<byte> _command = new List<byte>();
        private readonly ECDsa _deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private byte[] _challenge = new byte[0];
        private bool _vcc, _vio, _released;

        /// <summary>
        /// A new chip as it leaves the factory: Trust X or Trust E, its vendor certificate bare
        /// (0x30) or behind a 0xC0 or 0xC2 tag, in its socket or not.
        /// </summary>
        public Sls32ChipStandIn(bool trustX, byte vendorCertTag = 0x30, bool emptySocket = false)
        {
            EmptySocket = emptySocket;
            int certSlotSize = trustX ? 1728 : 1024;

            var request = new CertificateRequest("CN=Device Certificate, OU=Security Chips, O=Chip Vendor, C=DE", _deviceKey, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            byte[] vendorCert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20)).RawData;
            if (vendorCertTag != 0x30)
            {
                int length = vendorCert.Length;
                vendorCert = new byte[] { vendorCertTag, (byte)((length + 6) >> 8), (byte)(length + 6), 0, (byte)((length + 3) >> 8), (byte)(length + 3), 0, (byte)(length >> 8), (byte)length }.Concat(vendorCert).ToArray();
            }

            Add(0xE0C2, RandomNumberGenerator.GetBytes(25), 25, 0x07, Never, Always);
            Add(0xE0C5, new byte[1], 1, 0x07, Never, Always);
            Add(0xF1C2, new byte[1], 1, 0x07, Never, Always);
            Add(0xE0E0, vendorCert, certSlotSize, 0x07, Never, Always);
            Add(0xE0E1, Enumerable.Range(0, 1024).Select(i => (byte)(i % 64 + 1)).ToArray(), certSlotSize, 0x01, new byte[] { 0xE1, 0xFC, 0x07 }, Always);
            for (int i = 0; i < (trustX ? 16 : 32); i++)
            {
                Add((ushort)(0xF1D0 + i), new byte[100], 100, 0x01, Always, Always);
            }
            if (trustX)
            {
                Add(0xF1E0, new byte[1500], 1500, 0x01, Always, Always);
                Add(0xF1E1, new byte[1500], 1500, 0x01, Always, Always);
                Add(0xE0E8, new byte[1024], 1024, 0x01, Always, Always);
                Add(0xE0EF, new byte[1024], 1024, 0x01, Always, Always);
            }
        }

        /// <summary>
        /// No chip in the socket: every read fails.
        /// </summary>
        public bool EmptySocket { get; set; }

        /// <summary>
        /// The bytes a data object holds now (its used size).
        /// </summary>
        public byte[] ObjectData(ushort oid)
        {
            return _objects[oid].Data.Take(_objects[oid].Used).ToArray();
        }

        public byte ObjectLcso(ushort oid)
        {
            return _objects[oid].Lcso;
        }

        #region IAlgoI2CApi

        public I2CClock ClockSpeed { private get; set; }
        public int AddressCount { private get; set; }
        public int DeviceSelectAddress { private get; set; }
        public int AddressIncrementSize { private get; set; }

        public void SetReset(bool release)
        {
            _released = release;
            ResetCommandInterface();
            _objects[0xF1C2].Data[0] = 0x00;
        }

        public void VccPowerUp(float volt) { _vcc = true; }
        public void VioPowerUp(float volt) { _vio = true; }
        public void VccPowerDown() { _vcc = false; }
        public void VioPowerDown() { _vio = false; }

        public void ResetCommandInterface()
        {
            _pending.Clear();
            _command.Clear();
        }

        public I2CApiResponseFifo ReadFifoData(byte register, uint length, uint writeDelay = 0, uint readDelay = 0)
        {
            byte[] data = null;
            if (Answers)
            {
                int pending = _pending.Count > 0 ? _pending.Peek().Length : 0;
                switch (register)
                {
                    case 0x80:
                        data = pending > 0 ? _pending.Dequeue() : null;
                        break;
                    case 0x81:
                        // Data register length: the largest frame
                        data = new byte[] { 0x01, 0x15 };
                        break;
                    case 0x82:
                        // I2C state: response ready with the length of the pending frame
                        data = new byte[] { (byte)(pending > 0 ? 0x40 : 0x00), 0x00, (byte)(pending >> 8), (byte)pending };
                        break;
                    case 0x84:
                        // Maximum SCL frequency in kHz
                        data = new byte[] { 0x00, 0x00, 0x01, 0x90 };
                        break;
                }
            }
            return new I2CApiResponseFifo(data ?? new byte[length], data == null);
        }

        public void WriteFifoData(byte register, byte[] buffer, uint length, uint writeDelay, uint readDelay)
        {
            byte[] frame = buffer.Take((int)length).ToArray();
            // Frames with a wrong checksum and control frames are taken and dropped
            if (!Answers || register != 0x80 || frame.Length < 5 || (frame[0] & 0x80) != 0 ||
                Checksum(frame, frame.Length - 2) != (frame[frame.Length - 2] << 8 | frame[frame.Length - 1]))
            {
                return;
            }

            byte pctr = frame[3];
            if (pctr != 0x02 && pctr != 0x04)
            {
                _command.Clear();
            }
            _command.AddRange(frame.Skip(4).Take(frame.Length - 6));
            _pending.Clear();

            // The first fragments of a chained command are acknowledged with a control frame
            if (pctr == 0x01 || pctr == 0x02)
            {
                _pending.Enqueue(Frame(0x80, new byte[0]));
                return;
            }

            byte[] response = Execute(_command.ToArray());
            _command.Clear();
            if (response.Length <= MaxPacketData)
            {
                _pending.Enqueue(Frame(0x00, new byte[] { 0x00 }.Concat(response).ToArray()));
                return;
            }
            for (int at = 0; at < response.Length; at += MaxPacketData)
            {
                byte packet = (byte)(at == 0 ? 0x01 : at + MaxPacketData >= response.Length ? 0x04 : 0x02);
                _pending.Enqueue(Frame(0x00, new[] { packet }.Concat(response.Skip(at).Take(MaxPacketData)).ToArray()));
            }
        }

        #endregion

        private bool Answers
        {
            get { return _vcc && _vio && _released && !EmptySocket; }
        }

        private void Add(ushort oid, byte[] content, int size, byte lcso, byte[] change, byte[] read)
        {
            var dataObject = new DataObject { Data = new byte[size], Used = content.Length, Lcso = lcso, Change = change, Read = read };
            content.CopyTo(dataObject.Data, 0);
            _objects[oid] = dataObject;
        }

        /// <summary>
        /// Runs a command APDU (Cmd, Param, InLen, data) and gives the response APDU (Sta, UnDef,
        /// OutLen, data).
        /// </summary>
        private byte[] Execute(byte[] apdu)
        {
            // A command code with bit 7 set clears the last error code first
            if ((apdu[0] & 0x80) != 0)
            {
                _objects[0xF1C2].Data[0] = 0x00;
            }
            try
            {
                byte[] output = Run(apdu[0] & 0x7F, apdu[1], apdu.Skip(4).ToArray());
                return new byte[] { 0x00, 0x00, (byte)(output.Length >> 8), (byte)output.Length }.Concat(output).ToArray();
            }
            catch (Refused refused)
            {
                _objects[0xF1C2].Data[0] = refused.Code;
                return new byte[] { 0xFF, 0x00, 0x00, 0x00 };
            }
        }

        private byte[] Run(int cmd, byte param, byte[] data)
        {
            switch (cmd)
            {
                case 0x70:  // OpenApplication
                    return new byte[0];
                case 0x19:  // SetAuthMsg: the challenge
                    _challenge = data;
                    return new byte[0];
                case 0x18:  // GetAuthMsg: r || s of the challenge's ECDSA signature
                    return _deviceKey.SignData(_challenge, HashAlgorithmName.SHA256);
                case 0x01:
                case 0x02:
                    break;
                default:
                    throw new Refused(0x0A);
            }

            DataObject dataObject;
            if (!_objects.TryGetValue((ushort)(data[0] << 8 | data[1]), out dataObject))
            {
                throw new Refused(0x01);
            }
            int offset = data.Length >= 4 ? data[2] << 8 | data[3] : 0;

            if (param == 0x01)
            {
                return cmd == 0x01 ? Metadata(dataObject) : SetMetadata(dataObject, data.Skip(6).ToArray());
            }

            if (cmd == 0x01)
            {
                int length = data.Length >= 6 ? data[4] << 8 | data[5] : dataObject.Used;
                Check(Allowed(dataObject.Read, dataObject.Lcso), 0x07);
                Check(offset <= dataObject.Used, 0x08);
                return dataObject.Data.Skip(offset).Take(Math.Min(length, dataObject.Used - offset)).ToArray();
            }

            byte[] bytes = data.Skip(4).ToArray();
            Check(Allowed(dataObject.Change, dataObject.Lcso), 0x07);
            Check(offset + bytes.Length <= dataObject.Data.Length, 0x08);
            // Param 0x40 erases the object before the write
            if (param == 0x40)
            {
                Array.Clear(dataObject.Data);
                dataObject.Used = 0;
            }
            bytes.CopyTo(dataObject.Data, offset);
            dataObject.Used = Math.Max(dataObject.Used, offset + bytes.Length);
            return new byte[0];
        }

        private static byte[] Metadata(DataObject dataObject)
        {
            var tlv = new List<byte> { 0xC0, 0x01, dataObject.Lcso, 0xC4, 0x02, (byte)(dataObject.Data.Length >> 8), (byte)dataObject.Data.Length, 0xC5, 0x02, (byte)(dataObject.Used >> 8), (byte)dataObject.Used };
            tlv.Add(0xD0);
            tlv.Add((byte)dataObject.Change.Length);
            tlv.AddRange(dataObject.Change);
            tlv.Add(0xD1);
            tlv.Add((byte)dataObject.Read.Length);
            tlv.AddRange(dataObject.Read);
            return new byte[] { 0x20, (byte)tlv.Count }.Concat(tlv).ToArray();
        }

        /// <summary>
        /// Takes LcsO (C0), change (D0) and read (D1) access from the TLVs after the 0x20 tag and its
        /// length, while the object is not yet operational; LcsO only moves forward.
        /// </summary>
        private static byte[] SetMetadata(DataObject dataObject, byte[] tlv)
        {
            Check(dataObject.Lcso < 0x07, 0x07);
            byte lcso = dataObject.Lcso;
            byte[] change = dataObject.Change, read = dataObject.Read;
            for (int i = 0; i + 1 < tlv.Length; i += 2 + tlv[i + 1])
            {
                byte[] value = tlv.Skip(i + 2).Take(tlv[i + 1]).ToArray();
                switch (tlv[i])
                {
                    case 0xC0:
                        Check(value[0] >= lcso, 0x07);
                        lcso = value[0];
                        break;
                    case 0xD0:
                        change = value;
                        break;
                    case 0xD1:
                        read = value;
                        break;
                    default:
                        throw new Refused(0x05);
                }
            }
            dataObject.Lcso = lcso;
            dataObject.Change = change;
            dataObject.Read = read;
            return new byte[0];
        }

        private static void Check(bool condition, byte errorCode)
        {
            if (!condition)
            {
                throw new Refused(errorCode);
            }
        }

        /// <summary>
        /// Access condition: 00 always, FF never, E1 FA/FB/FC v: the object's LcsO ==, > or &lt; v.
        /// </summary>
        private static bool Allowed(byte[] condition, byte lcso)
        {
            if (condition[0] != 0xE1)
            {
                return condition[0] == 0x00;
            }
            return condition[1] == 0xFA ? lcso == condition[2] : condition[1] == 0xFB ? lcso > condition[2] : condition[1] == 0xFC && lcso < condition[2];
        }

        /// <summary>
        /// A frame: FCTR, LEN, the payload and its checksum, high byte first.
        /// </summary>
        private static byte[] Frame(byte fctr, byte[] payload)
        {
            byte[] frame = new byte[payload.Length + 5];
            frame[0] = fctr;
            frame[1] = (byte)(payload.Length >> 8);
            frame[2] = (byte)payload.Length;
            payload.CopyTo(frame, 3);
            int checksum = Checksum(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)(checksum >> 8);
            frame[frame.Length - 1] = (byte)checksum;
            return frame;
        }

        /// <summary>
        /// CRC-16 with the reflected polynomial 0x8408 and initial value 0.
        /// </summary>
        private static int Checksum(byte[] data, int length)
        {
            int crc = 0;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
                }
            }
            return crc;
        }
    }
}
