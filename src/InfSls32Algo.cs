/*
 * Configures the driver for one I2C secure device and builds the operations that will run against
 * it. The constructor sets fixed identity, timing, clock and default job selections. Init then
 * copies those properties into one SLS32Parameters object and creates the power steps, the
 * pre-region steps, one memory region per data object with its write, read and verify steps, and
 * the second-set certificate steps. Every operation receives the same I2CApi, Parameters and
 * InfSls32Data, so data one step stores in InfSls32Data is visible to the others. Validate, Put
 * and CollectDeviceInfo all work on the state that Init sets up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlgoI2C;
using AlgoFoundation;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using DataIO.Viper.DriverBase;
using ViperExceptions;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// I2C Infineon SLS32Airx algo
    /// </summary>
    [Serializable]
	public partial class InfSls32Algo : BasicI2CAlgo
	{
        /// <summary>
        /// Stays null until Init runs, so Put depends on Init having been called first.
        /// </summary>
        public SLS32Parameters Parameters { get; set; }
        [Configurable("Smallest possible number of bytes that can be programmed", ConfigurationAccess.ReadOnly, "Can be as small as one Byte.")]
        public long PageSize { get; set; }
        /// <summary>
        /// Size in bytes of the certificate buffer; it is passed to InfSls32Data.Init and copied
        /// into Parameters.
        /// </summary>
        public int CertificateSize { get; set; }

        /// <summary>
        /// Sets how many data-object regions Init builds; with the default of 32, slots 1 to 32 are
        /// created with tags 0xD0 to 0xEF.
        /// </summary>
        public long DataObjectCount { get; set; }
        /// <summary>
        /// Created in the constructor with a reference to this algo, then bound to the I2C API in
        /// Init; it is the shared store used by every operation.
        /// </summary>
        public InfSls32Data InfSls32Data { get; set; }

        /// <summary>
        /// Available states for the OEM Certificate data slot
        /// </summary>
        public enum CertificateLcso
        {
            /// <summary>
            /// Zero is the constructor default, and Validate rejects it whenever a certificate job
            /// is selected.
            /// </summary>
            [Description("0x00: Undefined State - please make a selection")]
            LcsoUndefinedState = 0,

            [Description("0x01: Creation State - un-locked / default from Factory.")]
            LcsoCreationState = 0x01,

            [Description("0x03: Initialization State - un-locked ")]
            LcsoInitializationState = 0x03,

            [Description("0x07: Operational State - LOCKED !!!")]
            LcsoOperationalState = 0x07,

            [Description("0x0f: Termination State - *** UNUSABLE ***")]
            LcsoTerminationState = 0x0f,
        }

        /// <summary>
        /// Init reads this value once and hands it to InfSls32SetVerifyOemCertState, so changing it
        /// after Init does not reach that operation.
        /// </summary>
        [ProcessAttributes("Certificate Data Object State Selection:",
        "Select the desired state for the OEM Certificate data slot.",
        typeof(CertificateLcso))]
        public CertificateLcso CertificateState { get; set; }

        /// <summary>
        /// Init stores the integer value of the selected member in Parameters.JobProcess; for
        /// example, SecureProgrammingVerify becomes 2.
        /// </summary>
        public enum JobProgVerifyProcessSls32
        {
            [Description("Security Certificate Provisioning and Verification ")]
            SecureProgrammingVerify = 0x02,

            [Description("Security Certificate Verification only ")]
            SecureVerifyOnly = 0x03,

            [Description("Skip Security Provisioning - Data object programming only")]
            DataProgramming = 0x00
        }

        public enum JobBceProcessSls32
        {
            [Description("Skip reset operation")]
            None = 0x00,

            [Description("Reset the OEM Certificate to default pattern")]
            Erase = 0x01
        }

        /// <summary>
        /// Exposes the inherited JobBceProcessEnum under this name; Init compares its integer value
        /// with Erase (1) to decide whether to queue the certificate reset.
        /// </summary>
        public Enum JobBceProcessEnumSls32
        {
            get { return JobBceProcessEnum; }
            set { JobBceProcessEnum = value; }
        }

        #region Continuity Variables

        /// <summary>
        /// Builds a new list on each read. List.Find returns null for a pin name that is not
        /// present, so entries can be null.
        /// </summary>
        public List<IPinResource> ContinuityPins
        {
            get
            {
                return new List<IPinResource>()
                {
                    this.InterposerPinResources.Find(p => p.PinName == "EX2"),
		            this.InterposerPinResources.Find(p => p.PinName == "EX3"),
		            this.InterposerPinResources.Find(p => p.PinName == "EX4"),
		            this.InterposerPinResources.Find(p => p.PinName == "EX5")
                };
            }
        }

        #endregion

        #region Data Slot configurations

        /// <summary>
        /// List to define all data objects.
        /// </summary>
        public List<InfSls32DataObjectOperation> DataSlot { get; set; }

        /// <summary>
        /// To define the Tag of the data object
        /// </summary>
        public List<InfSLS32DataObjectOperationTag> DataSlotTag { get; set; }

        #endregion

        #region public methods

        /// <summary>
		/// Constructor
		/// </summary>
		public InfSls32Algo() : base()
		{
			// Fixed device description; DriverId below is derived from DeviceId, Version,
			// AlgoTypeVersion and AlgoFlavor.
			this.FamilyFlag = DriverFamilyFlag.Sls32;
            this.ReleaseStatus = DriverReleaseStatus.Beta;
			this.Name = "Optiga Trust E";
			this.AlgoTypeVersion = 1;

			//This is the technical version, which is validated in our QA Process
			this.Version = 4;
			this.AlgoFlavor = 0;
			this.DeviceId = 0x0000_77FD;
			this.MemorySize = "3-kbit";

			this.Manufacturer = ManufacturerList.Infineon;
			this.Keywords = "Provisioning OPTIGA Trust E";
			this.DeviceMenuName = "SLS32AIA020A";
			this.DevicePackage = "USON10";
			this.AdapterListString = "120001";
            // Both values are copied into Parameters by Init, and DataObjectCount also controls
            // the loop there.
            this.CertificateSize = 1024; // In Bytes
            DataObjectCount = 32;

			this.NumUserPages = 100;
			this.PageSize = 1; // In Bytes
            this.ChipId = new byte[] { 0x0A };
            this.IoVoltage = I2CVoltage.IoVoltage3_3_Volt; 
            this.PartNamesString = "SLS32AIA020A";
            // Packs the fields by shifting them 40, 32, 20 and 8 bits. With DeviceId 0x77FD,
            // Version 4, AlgoTypeVersion 1 and AlgoFlavor 0 the result is 0x77FD0400100000.
            this.DriverId = DeviceId * 0x100_000_000_00UL + Version * 0x100_000_000UL + AlgoTypeVersion * 0x100_000UL + AlgoFlavor * 0x100UL;
			this.DriverFeature =
				"Certificate Ownership Transfer, 32 Arbitrary data objects";
			this.FootNotes =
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
  The <index> and the <20 byte serial number> must both be different for every certificate to be provisioned, i.e. they must be different for every line of the serial number file.
- You also need to select the result state for the OEM device certificate data slot.
  The state can only be moved forward: Creation (0x01) -> Initialization (0x03) -> Operational (0x07) -> Termination (0x0f).
  The certificate can no longer be changed once the data slot is locked ( State: 0x07 – Operational State)

The OEM ID and Product ID are obtained from the product summary after creation of a product in the OEM Management tool (OMS).
The following information is needed for the creation of a product in the OMS:
- Infineon device certificate verification public key
- OEM device certificate template to be used in creating the OEM device certificate
- OEM device certificate signing key pair (wrapped public and private key pair)
The certificate slot into which the OEM device certificate will be written is 1024 Bytes in size.

This device also offers 32 'Arbitrary data objects' which are each 100 Bytes in size.
You can also enable the option to modify the META-data of each 'Arbitrary data object'.";
			// Copied into Parameters by Init. ClockSpeed is then applied to the API by the
			// power-up step.
			this.InitTimeoutMs = 2000;
			this.BusyTimeoutMs = 1000;
			this.ClockSpeed = I2CClock.Value3400kHz;
			this.PinResourceFilter = new[] { "EX2&SKIP", "EX3", "EX4", "EX5" };
            // Certificate provisioning is the default job. The undefined certificate state makes
            // Validate fail until the user chooses a state.
            InfSls32Data = new InfSls32Data(this);
            JobProcessEnum = JobProgVerifyProcessSls32.SecureProgrammingVerify;
            JobBceProcessEnumSls32 = JobBceProcessSls32.None;
            CertificateState = InfSls32Algo.CertificateLcso.LcsoUndefinedState;
		}
        
        /// <summary>
        /// Builds every operation from the current property values, so settings changed afterwards
        /// are not picked up by objects already created.
        /// </summary>
        public override void Init()
        {
            // Binds the shared data store to the I2C API and sizes it for the certificate before
            // any operation receives it.
            InfSls32Data.Init(this.I2CApi, CertificateSize);
            this.DataSlot = new List<InfSls32DataObjectOperation>();

            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            // Snapshot of the algo's properties; every operation below shares this one instance,
            // so a later change such as Put's JobProcess is seen by all of them.
            this.Parameters = new SLS32Parameters()
            {
                PageSize = PageSize,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs  = BusyTimeoutMs,
                IoVoltage = IoVoltage,
                ChipId = ChipId,
                NumUserPages = NumUserPages,
                DutId = DutId,
                JobProcess = Convert.ToInt32(JobProcessEnum),

                DataObjectCount = DataObjectCount,
                CertificateSize = CertificateSize,
            };

            // Replaces the power-up step, which DoEmptySocketTest also runs through base.PowerUp.
            this.PowerUp = new InfSLS32PowerUpOperation(this.I2CApi, Parameters);

            // Queued in this order: enter programming mode, read the OEM certificate, read the
            // vendor certificate, authenticate.
            this.PreRegionOperations.Add(new InfSls32EnterProgMode(this.I2CApi, Parameters, this.InfSls32Data));
            this.PreRegionOperations.Add(new InfSLS32ReadOemCert(this.I2CApi, Parameters, this.InfSls32Data));
            this.PreRegionOperations.Add(new InfSLS32ReadVendorCert(this.I2CApi, Parameters, this.InfSls32Data));
            this.PreRegionOperations.Add(new InfSls32DoAuthentication(this.I2CApi, Parameters, this.InfSls32Data));

            // One dictionary instance is shared by all data-object regions.
            IDictionary<string, string> regionFeatures = new Dictionary<string, string>();
            regionFeatures.Add("IsDataAlgoBound", "true");
            regionFeatures.Add("RunConsumeOperationSerial", "true");

            // For i = 0 this creates "Arbitrary data object 1" with slot 1 and tag 0xD0. For i =
            // 31 it creates slot 32 with tag 0xEF.
            for (int i = 0; i < DataObjectCount; i++)
            {
                this.DataSlot.Add(new InfSls32DataObjectOperation(
                    string.Format("Arbitrary data object {0}", i + 1),
                    NumUserPages,
                    PageSize,                   // Page size - in Bytes
                    0,                          // Offset - not used
                    1,                          // Page size is always == 1
                    1,                          // Pages 
                    false,                      // for serial programming reserved
                    0,                          // 0 = for slices
                    regionFeatures,
                    (byte)(i + 1),              // Slot (Logical sector)
                    0xF1,                       // In Hex: 0xf1
                    (byte)(0xD0 + i)));         // In Hex: 0xd0 (208 - Dec)

                // Each region is registered with the base class and given write, read and verify
                // steps. It also gets a post-region step that writes its metadata.
                this.MemoryRegions.Add(this.DataSlot[i]);
                this.DataSlot[i].Operations.Add(new InfSls32DataObjectWriteOperation(this.I2CApi, Parameters, this.InfSls32Data, this.DataSlot[i]));
                this.DataSlot[i].Operations.Add(new InfSls32DataObjectReadOperation(this.I2CApi, Parameters, this.InfSls32Data, this.DataSlot[i]));
                this.DataSlot[i].Operations.Add(new InfSls32DataObjectVerifyOperation(this.I2CApi, Parameters, this.InfSls32Data, this.DataSlot[i]));
                this.PostRegionOperations.Add(new InfSls32WriteDataObjectMetaData(this.I2CApi, Parameters, this.InfSls32Data, this.DataSlot[i]));
            }

            // The reset operation is only queued when Erase is selected; with None the second set
            // has no pre-region step from here.
            if (Convert.ToInt32(JobBceProcessEnumSls32) == (int)JobBceProcessSls32.Erase)
            {
                this.PreRegionOperationsSet2.Add(new InfSLS32ResetOemCert(this.I2CApi, Parameters, this.InfSls32Data));
            }

            // Issue Writing OEM Certificate at the end of set2
            this.PostRegionOperationsSet2.Add(new InfSLS32WriteOemCert(this.I2CApi, Parameters, this.InfSls32Data));
            // After the OEM certificate is written, it is verified, and then its data-slot state
            // is set to the CertificateState captured at this point.
            this.PostRegionOperationsSet2.Add(new InfSls32VerifyOemCert(this.I2CApi, Parameters, this.InfSls32Data));
            this.PostRegionOperationsSet2.Add(new InfSls32SetVerifyOemCertState(this.I2CApi, Parameters, this.InfSls32Data, this.CertificateState));

            this.PowerDown = new InfSLS32PowerDownOperation(this.I2CApi, Parameters);
        }

        /// <summary>
        /// Method to verify that the cert data has a state selected
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DataIO.Viper.DriverInterface.Driver.DriverValidationError> errors)
        {
            // Returns true when a problem is found, either the missing state error added here or a
            // failure reported by ValidateOperations.
            bool success = false;
            if (CertificateState == CertificateLcso.LcsoUndefinedState)
            {
                // Only the two certificate jobs need a state; DataProgramming (0) passes this
                // check even when the state is undefined.
                if (Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessSls32.SecureProgrammingVerify || Convert.ToInt32(JobProcessEnum) == (int)JobProgVerifyProcessSls32.SecureVerifyOnly)
                {
                    errors.Add(new DataIO.Viper.DriverInterface.Driver.DriverValidationError(DataIO.Viper.DriverInterface.Driver.ValidationErrorCode.CertificateStateNotSelected,
                    string.Format("Please define a state for the OEM Certificate Data slot.")));
                    success = true;
                }
            }
            // All four operation lists are passed to ValidateOperations, so errors from any
            // operation are added to the same collection.
            if (this.ValidateOperations(ref errors, this.PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                success = true;
            }

            return success;
        }

        /// <summary>
        /// Either recognised command sets JobProcess to 0xFF, which is not one of the job enum
        /// values, and returns "ok". Any other text leaves the parameters unchanged and returns
        /// "unknown command".
        /// </summary>
        public override string Put(string cmd)
        {
            Logger.Info("Dut {0}: AlgoIFXTrustE --> Put(string cmd) is called with: '{1}'", DutId, cmd);

            string returnVal = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Parameters.JobProcess = 0xFF;
                returnVal = "ok";
            }

            return returnVal;
        }
        #endregion public methods

        /// <summary>
        /// Reads certificates and UID from the shared data store, so the result reflects whatever
        /// the earlier operations stored there.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            // When extraction yields null, a one-byte zero array is used instead, so the string
            // conversion always gets an array.
            byte[] dataVendor = InfSls32Data.ExtractX509Cert(InfSls32Data.VendorCertData) ?? new byte[1];
            byte[] dataOem = InfSls32Data.ExtractX509Cert(InfSls32Data.FinalOemCertData) ?? new byte[1];

            // oem_cert is filled from the vendor certificate and final_cert from the final OEM
            // certificate.
            var DeviceData = new
            {
                Adapter_State_Pins = 2,

                uid_data = new
                {
                    uid = InfSls32Data.ConvertByteToString(InfSls32Data.UidData)
                },

                cert_data = new
                {
                    oem_cert = InfSls32Data.ConvertByteToString(dataVendor),
                    final_cert = InfSls32Data.ConvertByteToString(dataOem),
                }
            };
            
            // Json.NET writes the anonymous object's property names exactly as declared, including
            // the underscores.
            return Newtonsoft.Json.JsonConvert.SerializeObject(DeviceData);
        }
    }
}
