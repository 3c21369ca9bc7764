using System;
using AlgoFoundation;
using AlgoI2C;


namespace AlgoInfSLS32A
{
	/// <summary>
	/// I2C Infineon SLS32Airx Parameters
	/// </summary>
	[Serializable()]
	public class SLS32Parameters: I2CParameters
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public SLS32Parameters()
		{
			/* Parameters specific to the device:*/
			SizeInPages = 0;
			// These defaults are overwritten by InfSls32Algo.Init for PageSize, clock, timeouts,
			// voltage and chip ID.
			PageSize = 32;
			PageProgDelay = 10000;
			PageReadDelay = 0;

			/* For general I2C parameters */
			IoVoltage = AlgoI2CPhy.I2CVoltage.IoVoltage3_3_Volt;
            BusyTimeoutMs = 500;
            InitTimeoutMs = 3000;
			ClockSpeed = AlgoI2CPhy.I2CClock.Value1500kHz;
			AddressCount = 1;
			// SlaveAddress here is not what the bus uses; power-up sets the device select address
			// to 0x60.
			SlaveAddress = 0xA0;
			DevAddressBitsInSlaveAddress = 0;

            MfgId = 0x00;
            ChipId = new byte[]{0xDE};

            NumUserPages = 0;

			DutId = 0;
			Cnt = 0;
			JobProcess = 0;

            this.DataObjectCount = 0;
            this.DataObjectCountType2 = 0;

            this.CertificateSize = 1024;
        }

        #region Proerties 

        /// <summary>
        /// Number of data objects on the chip
        /// </summary>
        public long DataObjectCount { get; set; }
        public long DataObjectCountType2 { get; set; }

        public long RootCaCertificateCount { get; set; }

        public int CertificateSize { get; set; }
        #endregion
    }
}
