using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AlgoI2CBasic;
using AlgoInfSLS32A;
using Example;
using Newtonsoft.Json.Linq;
using SecurityAppliance;
using ViperExceptions;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The jobs, each run through the example's host on the chip and appliance stand-ins.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The serial on the first line that Appliance writes (index 1), in the uppercase form
        /// X509Certificate2.SerialNumber gives; 40 hex digits make the 20 bytes the job requires.
        /// </summary>
        private const string FirstSerialNumber = "0102030405060708090A0B0C0D0E0F1011120001";
        private static readonly byte[] FactoryPattern = Enumerable.Range(0, 1024).Select(i => (byte)(i % 64 + 1)).ToArray();

        private static byte[] Bytes(int count, int seed)
        {
            // Reproducible filler: byte i is i*31+seed truncated to a byte, so seed 1 gives 1, 32,
            // 63, and different seeds give different contents.
            return Enumerable.Range(0, count).Select(i => (byte)(i * 31 + seed)).ToArray();
        }

        private static JObject Job(string process, string state = "LcsoCreationState", string bce = "None", Dictionary<string, object> dataObjects = null)
        {
            // DataObjects is keyed by object number as a string; these tests show "1" landing in
            // 0xF1D0, "32" in 0xF1EF on Trust E, and "17" to "20" in F1E0, F1E1, E0E8 and E0EF on
            // Trust X.
            return JObject.FromObject(new { JobProcess = process, CertificateState = state, JobBceProcess = bce, DataObjects = dataObjects ?? new Dictionary<string, object>() });
        }

        private static SecurityApplianceStandIn Appliance(int serialNumbers)
        {
            string file = Path.GetTempFileName();
            // Appliance(0) writes an existing but empty file, so the appliance gives no serial
            // number at all.
            File.WriteAllLines(file, Enumerable.Range(1, serialNumbers).Select(i => $"{i}, 0102030405060708090a0b0c0d0e0f10111200{i:x2}, 0, 20, R"));
            return new SecurityApplianceStandIn(file);
        }

        private static Host Run(bool trustX, Sls32ChipStandIn chip, SecurityApplianceStandIn appliance, JObject job, string action = "program")
        {
            var host = new Host(trustX, job, chip, appliance);
            // A null return means the job ran through; validation errors would come back here as
            // text.
            Assert.Null(host.Run(action));
            return host;
        }

        private static ViperException Fails(bool trustX, Sls32ChipStandIn chip, SecurityApplianceStandIn appliance, JObject job)
        {
            return Assert.Throws<ViperException>(() => new Host(trustX, job, chip, appliance).Run("program"));
        }

        private static byte[] Tag(byte type, int length)
        {
            return new byte[] { type, (byte)((length + 6) >> 8), (byte)(length + 6), 0, (byte)((length + 3) >> 8), (byte)(length + 3), 0, (byte)(length >> 8), (byte)length };
        }

        private static void AssertOemCertificate(Sls32ChipStandIn chip)
        {
            // Either slot may hold a bare DER certificate (0x30) or one behind the 9-byte tag
            // header, which is skipped.
            byte[] vendorSlot = chip.ObjectData(0xE0E0), oemSlot = chip.ObjectData(0xE0E1);
            using X509Certificate2 vendor = X509CertificateLoader.LoadCertificate(vendorSlot[0] == 0x30 ? vendorSlot : vendorSlot[9..]);
            using X509Certificate2 oem = X509CertificateLoader.LoadCertificate(oemSlot[0] == 0x30 ? oemSlot : oemSlot[9..]);
            // The appliance copies the vendor certificate's public key, so both keys must match,
            // and the first issued certificate takes the first serial.
            Assert.Equal(vendor.GetPublicKey(), oem.GetPublicKey());
            Assert.Equal(FirstSerialNumber, oem.SerialNumber);
        }

        [Fact]
        public void TrustEProvisioningWritesTheOemCertificateItsStateAndTheDataObjects()
        {
            var chip = new Sls32ChipStandIn(false);
            byte[] data = Bytes(100, 1);

            Run(false, chip, Appliance(1), Job("SecureProgrammingVerify", "LcsoInitializationState", dataObjects: new Dictionary<string, object> { ["1"] = new { Data = Convert.ToHexString(data) } }));

            AssertOemCertificate(chip);
            Assert.Equal(0x30, chip.ObjectData(0xE0E1)[0]);
            // LcsoInitializationState lands on the chip as LcsO 0x03.
            Assert.Equal(0x03, chip.ObjectLcso(0xE0E1));
            Assert.Equal(data, chip.ObjectData(0xF1D0));
            // Metadata is only written where enabled
            Assert.Equal(0x01, chip.ObjectLcso(0xF1D0));
        }

        [Fact]
        public void TrustXProvisioningTagsTheOemCertificateAndWritesType1Type2AndRootCaObjects()
        {
            var chip = new Sls32ChipStandIn(true, 0xC0);
            byte[] type1 = Bytes(100, 2), type2 = Bytes(1500, 3), rootCa = Bytes(600, 4);

            Run(true, chip, Appliance(1), Job("SecureProgrammingVerify", "LcsoOperationalState", dataObjects: new Dictionary<string, object>
            {
                ["1"] = new { Data = Convert.ToHexString(type1) },
                ["17"] = new { Data = Convert.ToHexString(type2) },
                ["19"] = new { Data = Convert.ToHexString(rootCa), Tag = "TlsIdentity" },
            }));

            byte[] oemSlot = chip.ObjectData(0xE0E1);
            // A vendor certificate behind 0xC0 means the OEM certificate must get a 0xC0 header
            // sized to the bytes after it.
            Assert.Equal(Tag(0xC0, oemSlot.Length - 9), oemSlot[..9]);
            AssertOemCertificate(chip);
            Assert.Equal(0x07, chip.ObjectLcso(0xE0E1));
            Assert.Equal(type1, chip.ObjectData(0xF1D0));
            Assert.Equal(type2, chip.ObjectData(0xF1E0));
            // The TlsIdentity tag puts a 0xC0 header in front of the root CA bytes stored in E0E8.
            Assert.Equal(Tag(0xC0, rootCa.Length).Concat(rootCa), chip.ObjectData(0xE0E8));
        }

        [Fact]
        public void VerificationOnlyPassesForAProvisionedChipAndCollectDeviceInfoReportsItsCertificates()
        {
            var chip = new Sls32ChipStandIn(false);
            SecurityApplianceStandIn appliance = Appliance(1);
            Run(false, chip, appliance, Job("SecureProgrammingVerify"));
            byte[] oemSlot = chip.ObjectData(0xE0E1);

            Host host = Run(false, chip, appliance, Job("SecureVerifyOnly"));

            // A verify-only run must leave the provisioned OEM certificate as it was.
            Assert.Equal(oemSlot, chip.ObjectData(0xE0E1));
            JObject info = JObject.Parse(host.Algo.CollectDeviceInfo());
            // Formats bytes as the device info does, each as a space and two uppercase hex digits,
            // so 0x0A, 0xFF becomes " 0A FF".
            Func<byte[], string> spaced = bytes => string.Concat(bytes.Select(b => $" {b:X2}"));
            Assert.Equal(spaced(chip.ObjectData(0xE0C2)), (string)info["uid_data"]["uid"]);
            Assert.Equal(spaced(chip.ObjectData(0xE0E0)), (string)info["cert_data"]["oem_cert"]);
            Assert.Equal(spaced(oemSlot), (string)info["cert_data"]["final_cert"]);
        }

        [Fact]
        public void DataProgrammingLeavesTheOemCertificateSlotUntouched()
        {
            var chip = new Sls32ChipStandIn(false);
            byte[] data = Bytes(100, 5);

            // A data job needs no serial, so Appliance(0) is enough; object 32 is the last Trust E
            // object, 0xF1EF.
            Run(false, chip, Appliance(0), Job("DataProgramming", "LcsoUndefinedState", dataObjects: new Dictionary<string, object> { ["32"] = new { Data = Convert.ToHexString(data) } }));

            Assert.Equal(FactoryPattern, chip.ObjectData(0xE0E1));
            Assert.Equal(data, chip.ObjectData(0xF1EF));
        }

        [Fact]
        public void ReadJobReadsTheMetadataAndGivesBackTheProgrammedBytes()
        {
            var chip = new Sls32ChipStandIn(true);
            SecurityApplianceStandIn appliance = Appliance(0);
            byte[] data = Bytes(1500, 255);
            Run(true, chip, appliance, Job("DataProgramming", dataObjects: new Dictionary<string, object>
            {
                ["18"] = new { Data = Convert.ToHexString(data) },
                ["20"] = new { EnableModifyStateAndChangeAccessCondition = true, ValueLcso = "LcsoInitializationState" },
            }));

            // The read job is given no data objects, yet the bytes programmed before must come
            // back.
            Host host = Run(true, chip, appliance, Job("DataProgramming"), "read");

            Assert.Equal(data, host.ReadBack["Arbitrary data object 18 (Type 2)"]);
            // The last metadata read is that of root CA E0EF, object 20
            Assert.Equal(0x03, host.Algo.InfSls32Data.MetaDataObject.Lcso);
        }

        [Fact]
        public void ResetWritesTheDefaultPatternBackIntoTheOemCertificateSlot()
        {
            var chip = new Sls32ChipStandIn(false);
            SecurityApplianceStandIn appliance = Appliance(1);
            Run(false, chip, appliance, Job("SecureProgrammingVerify"));
            // Makes sure the slot really was changed, so that the next assertion shows the reset
            // and not the factory state.
            Assert.NotEqual(FactoryPattern, chip.ObjectData(0xE0E1));

            Run(false, chip, appliance, Job("DataProgramming", bce: "Erase"));

            Assert.Equal(FactoryPattern, chip.ObjectData(0xE0E1));
        }

        [Fact]
        public void ValidateRefusesACertificateJobWithoutStateAndAMalformedAccessCondition()
        {
            // The certificate job fails validation, which comes back as text rather than as an
            // exception.
            string noState = new Host(true, Job("SecureProgrammingVerify", "LcsoUndefinedState"), new Sls32ChipStandIn(true), Appliance(1)).Run("program");
            Assert.Contains("Please define a state for the OEM Certificate Data slot.", noState);

            var malformed = Job("DataProgramming", dataObjects: new Dictionary<string, object> { ["3"] = new { ChangeAccessCondition = "E1--FC" } });
            // The message names the object and the field before the parse error.
            Assert.Contains("Arbitrary Data Object 3 - Change Access Condition: Use only one separator", new Host(false, malformed, new Sls32ChipStandIn(false), Appliance(0)).Run("program"));
        }

        [Fact]
        public void AccessConditionsRefuseALaterWriteOrRead()
        {
            var chip = new Sls32ChipStandIn(false);
            var job = Job("DataProgramming", dataObjects: new Dictionary<string, object>
            {
                ["1"] = new { Data = Convert.ToHexString(Bytes(100, 7)), EnableModifyStateAndChangeAccessCondition = true, ValueLcso = "LcsoOperationalState", ChangeAccessCondition = "E1-FC-07" },
                ["2"] = new { EnableModifyStateAndChangeAccessCondition = true, ReadAccessCondition = "FF" },
            });
            Run(false, chip, Appliance(0), job);
            Assert.Equal(0x07, chip.ObjectLcso(0xF1D0));

            ViperException refused = Fails(false, chip, Appliance(0), job);

            Assert.Contains("Access condition not satisfied", refused.Message);

            // The refused read of object 2 ends after its retries
            Task<ViperException> read = Task.Run(() => Assert.Throws<ViperException>(() => new Host(false, job, chip, Appliance(0)).Run("read")));
            // The 60-second bound turns a retry loop that never ends into a failed assertion
            // instead of a hung test.
            Assert.True(read.Wait(TimeSpan.FromSeconds(60)));
            Assert.Contains("No data from object provided", read.Result.Message);
        }

        [Fact]
        public void AChainedWriteLandsAtItsOffset()
        {
            var chip = new Sls32ChipStandIn(true);
            chip.VccPowerUp(3.3f);
            chip.VioPowerUp(3.3f);
            chip.SetReset(true);
            var data = new InfSls32Data();
            data.Init(chip, 1728);
            byte[] bytes = Bytes(600, 6);

            // 0xF1 and 0xE0 are the high and low bytes of object 0xF1E0; the 600 bytes start at
            // offset 100.
            data.WriteCommandWriteMultiPagesRetry(out _, 0xF1, 0xE0, 100, bytes, (uint)bytes.Length, 17, "writing Data Object");

            Assert.Equal(bytes, chip.ObjectData(0xF1E0)[100..700]);
        }

        [Fact]
        public void AnEmptySocketStopsTheJob()
        {
            var host = new Host(true, Job("DataProgramming"), new Sls32ChipStandIn(true, emptySocket: true), Appliance(0));

            // With EmptySocket set, every read fails, and Host reports it as text instead of
            // throwing.
            Assert.Equal("Empty socket: no device answered", host.Run("read"));
        }

        [Fact]
        public void PutAnswersUnknownCommandForAnythingButReadAndLfm()
        {
            var algo = new InfSls32AlgoTrustX { I2CApi = new Sls32ChipStandIn(true) };
            algo.Init();

            Assert.Equal("unknown command", algo.Put("algo_erase"));
            Assert.Equal("ok", algo.Put("algo_lfm"));
        }

        [Fact]
        public void ALockedOemCertificateSlotStopsTheCertificateWrite()
        {
            var chip = new Sls32ChipStandIn(false);
            // Two serials, so that the second run is stopped by the locked slot and not by a
            // used-up file.
            SecurityApplianceStandIn appliance = Appliance(2);
            Run(false, chip, appliance, Job("SecureProgrammingVerify", "LcsoOperationalState"));

            Assert.Contains("OEM Certificate data slot is already locked", Fails(false, chip, appliance, Job("SecureProgrammingVerify", "LcsoOperationalState")).Message);
        }

        [Fact]
        public void TheCertificateStateIsNeverMovedBack()
        {
            var chip = new Sls32ChipStandIn(false);
            SecurityApplianceStandIn appliance = Appliance(1);
            Run(false, chip, appliance, Job("SecureProgrammingVerify", "LcsoOperationalState"));

            Assert.Contains("is higher than the selected state", Fails(false, chip, appliance, Job("SecureVerifyOnly", "LcsoInitializationState")).Message);
            // The refused run must not lower LcsO from 0x07.
            Assert.Equal(0x07, chip.ObjectLcso(0xE0E1));
        }

        [Fact]
        public void AUsbTypeCVendorCertificateIsRefused()
        {
            SecurityApplianceStandIn appliance = Appliance(1);
            // The same appliance is then used again below; 194 is the tag 0xC2.
            Assert.Contains("Unsupported vendor certificate tag: 194", Fails(false, new Sls32ChipStandIn(false, 0xC2), appliance, Job("SecureProgrammingVerify")).Message);

            // The refused chip used up no serial number
            var chip = new Sls32ChipStandIn(false);
            Run(false, chip, appliance, Job("SecureProgrammingVerify"));
            // The second chip still gets FirstSerialNumber, which shows that the refused chip drew
            // no serial.
            AssertOemCertificate(chip);
        }

        [Fact]
        public void VerificationFailsWhenTheApplianceDidNotSignTheOemCertificate()
        {
            var chip = new Sls32ChipStandIn(false);
            Run(false, chip, Appliance(1), Job("SecureProgrammingVerify"));

            // Each appliance makes its own OEM key, so a new appliance cannot verify the first
            // appliance's signature; verification needs no serial, so Appliance(0) is enough.
            Assert.Contains("Vendor Certificate and OEM Certificate are not a match.", Fails(false, chip, Appliance(0), Job("SecureVerifyOnly")).Message);
        }

        [Fact]
        public void AUsedUpSerialNumberFileStopsProvisioning()
        {
            var chip = new Sls32ChipStandIn(false);

            // The empty serial file makes the appliance give no serial number, and the job stops
            // with this length message.
            Assert.Contains("Certificate Serial Number length is not 20!", Fails(false, chip, Appliance(0), Job("SecureProgrammingVerify")).Message);
            // The stopped job must leave the OEM certificate slot at its factory content.
            Assert.Equal(FactoryPattern, chip.ObjectData(0xE0E1));
        }
    }
}
