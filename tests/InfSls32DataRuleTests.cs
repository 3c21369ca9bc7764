/*
 * Checks the parts of InfSls32Data that need no bus: frame parsing with its length and checksum,
 * finding a certificate behind its tag, turning access-condition strings into bytes, and reading
 * metadata TLVs. xUnit builds a fresh instance per test, so no parsed state carries over between
 * tests. Several of these methods return false on success and true on error, and the assertions
 * follow that.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlgoI2CPhy;
using AlgoInfSLS32A;
using DataIO.Viper.DriverInterface.Driver;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The rules of InfSls32Data that need no chip: frames, certificate tags, access conditions and
    /// metadata.
    /// </summary>
    public class InfSls32DataRuleTests
    {
        private readonly InfSls32Data _data = new InfSls32Data();

        public InfSls32DataRuleTests()
        {
            // No I2C interface is given, so only bus-free methods can be called; 1024 is the slot
            // size that the oversized-certificate test measures against.
            _data.Init(null, 1024);
        }

        private byte[] WithChecksum(params byte[] frame)
        {
            uint checksum = _data.CalcFast(frame, (uint)frame.Length);
            return frame.Concat(new[] { (byte)(checksum >> 8), (byte)checksum }).ToArray();
        }

        [Fact]
        public void ExtractResultFromFrameChecksLengthAndChecksum()
        {
            byte[] result;
            byte ptcr;

            // FCTR 0x00, LEN 0x0003, then PCTR 0x04 and two payload bytes: the result is the
            // payload after the PCTR, and false means no error.
            Assert.False(_data.ExtractResultFromFrame(out result, out ptcr, new I2CApiResponseFifo(WithChecksum(0x00, 0x00, 0x03, 0x04, 0xAA, 0xBB), false)));
            Assert.Equal(new byte[] { 0xAA, 0xBB }, result);
            Assert.Equal(0x04, ptcr);
            // A control frame as InfSls32Data.Init holds it
            Assert.False(_data.ExtractResultFromFrame(out result, out ptcr, new I2CApiResponseFifo(new byte[] { 0x80, 0x00, 0x00, 0x0C, 0xEC }, false)));

            // LEN claims 4 bytes but only 3 follow, so an error is expected.
            Assert.True(_data.ExtractResultFromFrame(out result, out ptcr, new I2CApiResponseFifo(WithChecksum(0x00, 0x00, 0x04, 0x00, 0xAA, 0xBB), false)));
            // Flipping index 4 (0xAA to 0xAB) after the checksum is computed makes the checksum
            // stale.
            byte[] corrupted = WithChecksum(0x00, 0x00, 0x03, 0x00, 0xAA, 0xBB);
            corrupted[4] ^= 0x01;
            Assert.True(_data.ExtractResultFromFrame(out result, out ptcr, new I2CApiResponseFifo(corrupted, false)));
        }

        [Theory]
        [InlineData(0x30, AuthenticationIdentityType.OneWayAuthenticationIdentity)]
        [InlineData(0xC0, AuthenticationIdentityType.TlsIdentity)]
        [InlineData(0xC2, AuthenticationIdentityType.UsbTypeCIdentity)]
        public void ExtractX509CertFindsTheCertificateBehindItsTag(byte tag, AuthenticationIdentityType identity)
        {
            byte[] certificate = new byte[] { 0x30, 0x82, 0x00, 0x10 }.Concat(Enumerable.Range(1, 16).Select(i => (byte)i)).ToArray();
            // Tagged form: the tag, then three length fields, each a 0 byte plus 2 bytes, for
            // 20+6=26, 20+3=23 and 20, the same layout as JobTests.Tag.
            byte[] stored = tag == 0x30 ? certificate : new byte[] { tag, 0x00, 0x1A, 0x00, 0x00, 0x17, 0x00, 0x00, 0x14 }.Concat(certificate).ToArray();

            // The 40 trailing zeros stand for the rest of the slot; only the 20 bytes named by the
            // DER header must come back.
            Assert.Equal(certificate, _data.ExtractX509Cert(stored.Concat(new byte[40]).ToArray()));
            Assert.Equal(identity, _data.VendorCertIdentityType);
        }

        [Fact]
        public void ExtractX509CertRefusesACertificateLargerThanTheSlot()
        {
            // The header claims 0x0400 = 1024 content bytes, 1028 with the header, which is more
            // than the 1024-byte slot, so null is expected even though the buffer holds them all.
            Assert.Null(_data.ExtractX509Cert(new byte[] { 0x30, 0x82, 0x04, 0x00 }.Concat(new byte[1100]).ToArray()));
        }

        [Theory]
        [InlineData("E1--FC", "Use only one separator")]
        [InlineData("E1-FC07", "Invalid Format detected at 'FC07'")]
        [InlineData("E1-FC-10", "Undefined character detected: '10'")]
        public void TranslateAndValidateCustomerSettingsRefusesMalformedAccessConditions(string condition, string message)
        {
            var errors = new Collection<DriverValidationError>();
            byte[] bytes;

            Assert.True(_data.TranslateAndValidateCustomerSettings(ref errors, out bytes, condition, 5, "Read Access Condition"));
            Assert.Contains(message, Assert.Single(errors).Message);
        }

        [Fact]
        public void TranslateAndValidateCustomerSettingsTurnsAnAccessConditionIntoBytes()
        {
            var errors = new Collection<DriverValidationError>();
            byte[] bytes;

            Assert.False(_data.TranslateAndValidateCustomerSettings(ref errors, out bytes, "E1-FC-07", 5, "Read Access Condition"));
            Assert.Equal(new byte[] { 0xE1, 0xFC, 0x07 }, bytes);
            Assert.Empty(errors);
        }

        [Fact]
        public void ExtractInfoFromMetaDataTakesTheKnownTagsOnly()
        {
            string info;

            Assert.False(_data.ExtractInfoFromMetaData(out info, new byte[] { 0xC0, 0x01, 0x03, 0xC4, 0x02, 0x00, 0x64, 0xC5, 0x02, 0x00, 0x0F, 0xD0, 0x03, 0xE1, 0xFC, 0x07, 0xD1, 0x01, 0x00 }));
            Assert.Equal(0x03, _data.MetaDataObject.Lcso);
            Assert.Equal(new byte[] { 0x00, 0x64 }, _data.MetaDataObject.Size);
            Assert.Equal(new byte[] { 0x00, 0x0F }, _data.MetaDataObject.UsedSize);
            Assert.Equal(new byte[] { 0xE1, 0xFC, 0x07 }, _data.MetaDataObject.ChangeAccessCondition);
            Assert.Equal(new byte[] { 0x00 }, _data.MetaDataObject.ReadAccessCondition);

            Assert.True(_data.ExtractInfoFromMetaData(out info, new byte[] { 0xE5, 0x01, 0x00 }));
            Assert.True(_data.ExtractInfoFromMetaData(out info, new byte[] { 0xC0, 0x02, 0x03, 0x03 }));
            Assert.Equal("Invalid length for Data object Life Cycle status", info);
        }
    }
}
