/*
 * Describes one secure-element device type to the programming framework and builds its job from
 * that description. The constructor only fixes identity, memory sizes, bus settings and job
 * defaults. Init reads those values and creates the shared InfSls32Data state and one
 * SLS32Parameters object, then hands both to every operation it creates. Those operations are
 * power up, the pre-region steps, one region per data object with write, read and verify, the
 * metadata and OEM certificate steps, and power down. Validate checks the certificate-state choice
 * against the selected job, and Put lets a host command change the job mode held in Parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AlgoFoundation;
using AlgoI2C;
using AlgoI2CPhy;
using DataIO.Viper.DriverBase.Driver;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// The counts and sizes set in the constructor decide how many regions Init creates. Changing
    /// DataObjectCount, DataObjectCountType2 or RootCaCertificateCount therefore changes the region
    /// list and every data object number that follows it.
    /// </summary>
    [Serializable]
    public class InfSls32AlgoTrustX : InfSls32Algo
    {
        public InfSls32AlgoTrustX()
        {
            FamilyFlag = (DriverFamilyFlag)6;
            ReleaseStatus = DriverReleaseStatus.Unreleased;
            Name = "Optiga Trust X";
            AlgoTypeVersion = 2;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 24986;
            MemorySize = "10-kbit";
            Manufacturer = ManufacturerList.Infineon;
            Keywords = "Provisioning Optiga Trust X";
            DeviceMenuName = "SLS32AIA020X";
            DevicePackage = "USON10";
            AdapterListString = "120001";                               // Device Id and Families

            // Memory Configuration
            CertificateSize = 1728;
            // Type 1 objects: 16 regions of NumUserPages slices each. With PageSize 1 below, a
            // slice is one byte, so each region is 100 bytes.
            DataObjectCount = 16;
            NumUserPages = 100;

            // Type 2 objects use the same PageSize, giving 2 regions of 1500 bytes. Init numbers
            // them after the Type 1 objects.
            DataObjectCountType2 = 2;
            NumUserPagesType2 = 1500;

            // Root CA regions take RootCaCertificateSize slices, which is 1024 bytes each at
            // PageSize 1. They are numbered after the Type 2 objects.
            RootCaCertificateCount = 2;
            RootCaCertificateSize = 1024;

            // PageSize is the slice size of every region and the SliceSize of every read, write
            // and verify operation. Those operations use NumberOfSlices and SliceOffset directly
            // as byte counts and offsets, which matches the region only while PageSize is 1.
            PageSize = 1;
            ChipId = new byte[] { 0x0A };

            IoVoltage = I2CVoltage._5;

            PartNamesString = "SLS32AIA020X";
            // DriverId is computed once from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so
            // all four must be set above this line. Changing any of them later does not update
            // DriverId.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            DriverFeature = "OEM Certificate support";
            //Driver Release Notes 
            FootNotes = 
                @"This support allows you to transfer ownership of the device certificate.
You can enable this feature in Job Process Selection, here are the choices:
- Security Certificate Provisioning and Verification:
  The existing Vendor device certificate will be read and sent to the Security Appliance to generate an OEM device certificate.
  The new OEM certificate will be sent back to the programmer and written into the second certificate data slot.
  Afterward both certificates are re-read and sent back to the Security Appliance for verification.
- Security Certificate Verification only:
  Both certificates will be read and sent to the Security Appliance for verification.  This will ensure that the
  Vendor device certificate and the OEM device certificate share the same public key information.
- Skip Security Provisioning - Data object programming only:
  With this selection you will disable all certificate operations to the chip.

You will need to provide the following information if you select one of the first two selections:
- OEM ID
- Product ID
- Certificate Serial Number File – Comma Separated Value file containing 20 byte serial numbers for all Trust E devices to be provisioned.
  Each serial number must consist of 20 bytes (40 hexadecimal digits).
  The format of each line of the serial number file is as follows:
    <index>, <20 byte serial number>, 0, 20, R
     1, 0102030405060708090a0b0c0d0e0f1011120001, 0, 20, R
     2, 0102030405060708090a0b0c0d0e0f1011120002, 0, 20, R
  The <index> and the <20 byte serial number> must both be different for every certificate to be provisioned,
    i.e. they must be different for every line of the serial number file.
- You also need to select the result state for the OEM device certificate data slot.
  The state can only be moved forward: Creation (0x01) -> Initialization (0x03) -> Operational (0x07) -> Termination (0x0f).
  The certificate can no longer be changed once the data slot is locked ( State: 0x07 – Operational State)

The OEM ID and Product ID are obtained from the product summary after creation of a product in the OEM Management tool (OMS).
The following information is needed for the creation of a product in the OMS:
- Infineon device certificate verification public key
- OEM device certificate template to be used in creating the OEM device certificate
- OEM device certificate signing key pair (wrapped public and private key pair)
The certificate slot into which the OEM device certificate will be written is 1728 Bytes in size.
Each device will be provisioned with a different OEM device certificate.

This device also offers 2 Root CA Public Key Certificate structures which are each 1024 Bytes in size.
If used, these certificates are specified as part of the job data in the Data Management Software application (DMS).
As a consequence, these certificates will be the same for every device provisioned by the DMS job.
You also need to enable the TAG feature once you add a Certificate to this data object.

This device offers 16 Type 1 'Arbitrary data objects' which are each 100 Bytes in size,
  and 2 Type 2 'Arbitrary data objects' which are each 1500 Bytes in size.
The type 2 data object also support the TAG feature in case a Certificate will be stored here.

You can also enable the option to modify the META-data of each 'Arbitrary data object' and for the Root CA certificates.";

            // HW Configuration
            InitTimeoutMs = 2000;
            BusyTimeoutMs = 1000;
            ClockSpeed = I2CClock._400k;

            PinResourceFilter = new string[] { "EX2&SKIP", "EX3", "EX4", "EX5" };

            // The shared state gets a reference to this driver here, and Init later initializes it
            // with I2CApi and CertificateSize. The same instance is passed to every operation, so
            // anything it holds is seen by all of them.
            InfSls32Data = new InfSls32Data(this);

            // The default job runs secure programming followed by verify. Validate only demands a
            // certificate state for the SecureProgrammingVerify and SecureVerifyOnly choices.
            JobProcessEnum = JobProgVerifyProcessSls32.SecureProgrammingVerify;
            // Only the Erase value makes Init add the OEM certificate reset step; None adds
            // nothing.
            JobBceProcessEnumSls32 = JobBceProcessSls32.None;
            // The undefined default makes Validate fail for the secure job choices until a state
            // is chosen. The value in effect when Init runs is the one the state-setting step
            // receives.
            CertificateState = CertificateLcso.LcsoUndefinedState;

            // File List
            FileNameList = new string[2];
            // The two entries differ only in extension; the code here only stores the paths.
            FileNameList[0] =
                @"\InfSls32AlgoTrustX\OptigaTrustEX-42fcf67777a0df18faaea5badebf7f4039f88f8454e403d8b4fdaf93a3c36a04.stm";

            FileNameList[1] =
                @"\InfSls32AlgoTrustX\OptigaTrustEX-42fcf67777a0df18faaea5badebf7f4039f88f8454e403d8b4fdaf93a3c36a04.sts";
        }

        /// <summary>
        /// Number of Type 2 regions Init creates; it is also copied into Parameters.
        /// </summary>
        public long DataObjectCountType2 { get; set; }

        /// <summary>
        /// Slice count of each Type 2 region.
        /// </summary>
        public long NumUserPagesType2 { get; set; }

        /// <summary>
        /// Number of Root CA regions Init creates after the Type 2 ones; it is also copied into
        /// Parameters.
        /// </summary>
        public long RootCaCertificateCount { get; set; }

        /// <summary>
        /// Slice count of each Root CA region, and so its byte size while PageSize is 1.
        /// </summary>
        public long RootCaCertificateSize { get; set; }

        /// <summary>
        /// DataSlot and DataSlotTag are recreated here, but MemoryRegions and the operation lists
        /// are only appended to. The index arithmetic in the loops below relies on both region
        /// lists starting empty. All counts and job choices are read at call time, so set them
        /// before calling Init.
        /// </summary>
        public override void Init()
        {
            // Initialize device index
            InfSls32Data.Init(I2CApi, CertificateSize);

            // Initialize Regions
            DataSlot = new List<InfSls32DataObjectOperation>();
            DataSlotTag = new List<InfSLS32DataObjectOperationTag>();

            // Set up our single adapter
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);

            // Create list of part names based on the parsed PartNames attribute
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            //Set up the global parameters..
            Parameters = new SLS32Parameters()
            {
                PageSize = PageSize,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                IoVoltage = IoVoltage,
                ChipId = ChipId,
                NumUserPages = NumUserPages,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),
                DataObjectCount = DataObjectCount,
                DataObjectCountType2 = DataObjectCountType2,
                RootCaCertificateCount = RootCaCertificateCount,
                CertificateSize = CertificateSize,
            };

            // Power Up
            PowerUp = new InfSLS32PowerUpOperation(I2CApi, Parameters);

            // Add the pre-region operations
            PreRegionOperations.Add(new InfSls32EnterProgMode(I2CApi, Parameters, InfSls32Data));
            // These follow the programming-mode entry step in the order added: the OEM certificate
            // read, then the vendor certificate read, then authentication. All four share the same
            // InfSls32Data and Parameters.
            PreRegionOperations.Add(new InfSLS32ReadOemCert(I2CApi, Parameters, InfSls32Data));
            PreRegionOperations.Add(new InfSLS32ReadVendorCert(I2CApi, Parameters, InfSls32Data));
            PreRegionOperations.Add(new InfSls32DoAuthentication(I2CApi, Parameters, InfSls32Data));

            #region DATA SLOT CONFIGURATION

            // Region Features

            IDictionary<string, string> regionFeatures = new Dictionary<string, string>();
            // regionFeatures is one shared instance passed to every region, so changing it affects
            // every region.
            regionFeatures.Add("IsDataAlgoBound", "true");        // this must be True, allowing to override call back
            regionFeatures.Add("RunConsumeOperationSerial", "true");

            // create object Data Slot - CTO built objects
            byte sequence = 1;
            // In the Type 1 loop, sequence runs from 1 to 16 alongside k from 0 to 15. So k=0
            // gives object 1 at address bytes F1 D0, and k=15 gives object 16 at F1 DF.
            for (int k = 0; k < DataObjectCount; k++)
            {
                DataSlot.Add(new InfSls32DataObjectOperation(string.Format("Arbitrary data object {0} (Type 1)", k + 1),
                                                            numSlices: NumUserPages,
                                                            sliceSize: PageSize,
                                                            startAddress: 0,
                                                            blankState: 0x01,
                                                            minSubRangeSize: 1,
                                                            singleImagePerRegion: false,
                                                            memoryMapOffset: 0,
                                                            regionFeature: regionFeatures,
                                                            dataObjNumber: sequence,
                                                            addr1: 0xF1,
                                                            addr2: (byte)(0xD0 + k)));

                // DataSlot[sequence - 1] is the region just added, because DataSlot was emptied at
                // the top of Init and grows by one each pass.
                MemoryRegions.Add(DataSlot[sequence - 1]);
                // Each region gets write, read and verify operations in that order. All three are
                // bound to the same region, so they use its object number and address bytes.
                DataSlot[sequence - 1].Operations.Add(new InfSls32DataObjectWriteOperation(I2CApi, Parameters, InfSls32Data, DataSlot[sequence - 1]));
                DataSlot[sequence - 1].Operations.Add(new InfSls32DataObjectReadOperation(I2CApi, Parameters, InfSls32Data, DataSlot[sequence - 1]));
                DataSlot[sequence - 1].Operations.Add(new InfSls32DataObjectVerifyOperation(I2CApi, Parameters, InfSls32Data, DataSlot[sequence - 1]));
                // One metadata-writing step per region goes into the post-region list, so this
                // loop adds 16 of them.
                PostRegionOperations.Add(new InfSls32WriteDataObjectMetaData(I2CApi, Parameters, InfSls32Data, DataSlot[sequence - 1]));
                sequence++;
            }

            // data Objects with TAG option

            // create object Data Slot - TAG objects dynamically to the end of CTO list

            sequence = 1;
            // sequence restarts at 1 because it now indexes DataSlotTag, while DataSlot.Count (16)
            // is added to form the object number. So k=0 is object 17, named 'Arbitrary data
            // object 17 (Type 2)', at F1 E0, and k=1 is object 18 at F1 E1.
            for (int k = 0; k < DataObjectCountType2; k++)
            {
                DataSlotTag.Add(new InfSLS32DataObjectOperationTag(string.Format("Arbitrary data object {0} (Type 2)", (DataSlot.Count + 1 + k)),
                                                            numSlices: NumUserPagesType2,
                                                            sliceSize: PageSize,
                                                            startAddress: 0,
                                                            blankState: 0x01,
                                                            minSubRangeSize: 1,
                                                            singleImagePerRegion: false,
                                                            memoryMapOffset: 0,
                                                            regionFeature: regionFeatures,
                                                            dataObjNumber: (byte)(sequence + DataSlot.Count),
                                                            addr1: 0xF1,
                                                            addr2: (byte)(0xE0 + k)));

                // Same region and operation wiring as the Type 1 loop, using the Tag variant of
                // each operation and of the metadata step.
                MemoryRegions.Add(DataSlotTag[sequence - 1]);
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectWriteOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectReadOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectVerifyOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                PostRegionOperations.Add(new InfSls32WriteDataObjectMetaDataTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                sequence++;
            }

            // sequence is not reset here, so the Root CA regions follow the Type 2 ones in
            // DataSlotTag. With two of each, k=0 lands at index 2 with object number 19, and k=1
            // at index 3 with object number 20.
            for (int k = 0; k < RootCaCertificateCount; k++)
            {
                // The name uses k*7, giving 'Root CA certificate 0' and 'Root CA certificate 7'.
                // The second address byte is 0xE8 + k*7, giving E0 E8 and E0 EF.
                // singleImagePerRegion is true only for these regions.
                DataSlotTag.Add(new InfSLS32DataObjectOperationTag(string.Format("Root CA certificate {0}", (k * 7)),
                                                            numSlices: RootCaCertificateSize,
                                                            sliceSize: PageSize,
                                                            startAddress: 0,
                                                            blankState: 0x01,
                                                            minSubRangeSize: 1,
                                                            singleImagePerRegion: true,
                                                            memoryMapOffset: 0,
                                                            regionFeature: regionFeatures,
                                                            dataObjNumber: (byte)(sequence + DataSlot.Count),
                                                            addr1: 0xE0,
                                                            addr2: (byte)(0xE8 + (k * 7))));

                MemoryRegions.Add(DataSlotTag[sequence - 1]);
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectWriteOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectReadOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                DataSlotTag[sequence - 1].Operations.Add(new InfSls32DataObjectVerifyOperationTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                PostRegionOperations.Add(new InfSls32WriteDataObjectMetaDataTag(I2CApi, Parameters, InfSls32Data, DataSlotTag[sequence - 1]));
                sequence++;
            }

            // The Erase choice is read when Init runs, so it must be set before that call. Only
            // then is the OEM certificate reset added to the second pre-region set.
            if (Convert.ToInt32(JobBceProcessEnumSls32) == (int)JobBceProcessSls32.Erase)
            {
                PreRegionOperationsSet2.Add(new InfSLS32ResetOemCert(I2CApi, Parameters, InfSls32Data));
            }

            // Add the post region operations
            PostRegionOperationsSet2.Add(new InfSLS32WriteOemCert(I2CApi, Parameters, InfSls32Data));
            // The OEM certificate write, verify and state-setting steps are added to the second
            // post-region set whatever JobProcessEnum holds.
            PostRegionOperationsSet2.Add(new InfSls32VerifyOemCert(I2CApi, Parameters, InfSls32Data));
            // CertificateState is passed as it stands when Init runs; assigning a new state to
            // this driver afterwards does not reach this step.
            PostRegionOperationsSet2.Add(new InfSls32SetVerifyOemCertState(I2CApi, Parameters, InfSls32Data, CertificateState));

            #endregion


            // Power Down
            PowerDown = new InfSLS32PowerDownOperation(I2CApi, Parameters);
        }

        /// <summary>
        /// Returns true when an error was found, the reverse of a success flag. First it adds an
        /// error when the certificate state is still undefined for either secure job choice. Then
        /// it passes the same collection to base.ValidateOperations over all four operation lists.
        /// </summary>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            bool errorAccured = false;

            if (CertificateState == CertificateLcso.LcsoUndefinedState)
            {
                // JobProcessEnum is compared as an int, and any other job choice passes with an
                // undefined state.
                if ((Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessSls32.SecureProgrammingVerify) || 
                    (Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessSls32.SecureVerifyOnly))
                {
                    errors.Add(new DriverValidationError(DriverErrors.DriverConfiguration, "Please define a state for the OEM Certificate Data slot."));
                    errorAccured = true;
                }
            }

            // A true result from the base check also counts as an error. It never clears an error
            // found above.
            if (base.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2)) {errorAccured = true;}

            return errorAccured;
        }

        /// <summary>
        /// Accepts 'algo_read' or 'algo_lfm', sets JobProcess in Parameters to 0xFF and returns
        /// 'ok'. Any other text returns 'unknown command' and changes nothing. Parameters must be
        /// non-null by the time a matching command arrives.
        /// </summary>
        public override String Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoEmmc --> Put(string cmd) is called with: '{1}'", DutId, cmd);
            string msg = "unknown command";
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                // if there is a conflict with 'read'-operation, then use Viper-defined cmd
                Parameters.JobProcess = 0xFF; 
                msg = "ok";
            }
            return msg;
        }
    }
}
