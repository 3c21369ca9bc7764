using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using AlgoFoundation;
using AlgoI2C;
using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverBase;

namespace AlgoInfSLS32A
{
    #region Power Up and Power Down

    /// <summary>
    /// Infineon Optiga Trust operation for PowerUp
    /// </summary>
    [Serializable]
    public class InfSLS32PowerUpOperation : IRun
    {
        #region variables

        // IO
        private AlgoI2CPhy.IAlgoI2CApi _api;
        // Parameters
        private SLS32Parameters _parms;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public InfSLS32PowerUpOperation(AlgoI2CPhy.IAlgoI2CApi api, SLS32Parameters parameters)
        {
            _api = api;
            _parms = parameters;
            VccVoltage = 3.3f;
            // Only a 1.8 V IO setting selects 1.8 V; every other setting gives 3.3 V.
            VioVoltage = _parms.IoVoltage == I2CVoltage.IoVoltage1_8_Volt ? 1.8f : 3.3f;
        }

        public float VccVoltage { get; set; }
        public float VioVoltage { get; set; }

        /// <summary>
        /// Run method
        /// </summary>
        public void Run()
        {
            // Power up VIO and VCC
            _api.SetReset(false);
            // Set VCC
            _api.VccPowerUp(VccVoltage);

            // Set VIO
            _api.VioPowerUp(VioVoltage);

            Console.WriteLine("DUT{0} - Do PowerUp VCC:{1:f} - VCCio:{2:f} ", this._parms.DutId, VccVoltage, VioVoltage);
            // Reset is held active while VCC and VIO come up; the 20 ms waits let the supplies
            // settle before release and let the chip start before the bus is set up.
            Thread.Sleep(20);
            _api.SetReset(true);

            Thread.Sleep(20);

            // Bus settings are applied after reset is released, since a fresh power-up leaves the
            // command interface to be reset with them.
            _api.ClockSpeed = _parms.ClockSpeed;
            _api.AddressCount = 1;
            // The device answers at 0x60, with a single address byte and no auto increment.
            _api.DeviceSelectAddress = 0x60;
            _api.AddressIncrementSize = 0;

            _api.ResetCommandInterface();
        }


        #region Other Operational statuses
        /// <summary>
        /// Value if this step is optional
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Value when the step is enabled
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        private bool _enabled = true;

        /// <summary>
        /// Name of this step
        /// </summary>
        public string Name
        {
            get { return "Power Up"; }
        }

        /// <summary>
        /// Value if this step modifies the Device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Value if this step should run in serial
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }
        #endregion

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
    #endregion

    /// <summary>
    /// Infineon Optiga Trust E code for PowerDown
    /// </summary>
    [Serializable]
    public class InfSLS32PowerDownOperation : IRun
    {
        #region variables

        private readonly AlgoI2CPhy.IAlgoI2CApi _api;
        private readonly SLS32Parameters _parms;
        #endregion

        /// <summary>
        /// 
        /// </summary>
        public bool DeviceProgrammingSuccessful { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="api"></param>
        /// <param name="parameters"></param>
        public InfSLS32PowerDownOperation(AlgoI2CPhy.IAlgoI2CApi api, SLS32Parameters parameters)
        {
            _api = api;
            _parms = parameters;
        }

        /// <summary>
        /// Run method
        /// </summary>
        public void Run()
        {
            // Reset is asserted before removing power, the reverse of the power-up order.
            _api.SetReset(false);
            _api.VccPowerDown();
            _api.VioPowerDown();
        }

        #region Other operational convensions
        /// <summary>
        /// Value if this step is optional
        /// </summary>
        public bool Optional
        {
            get { return false; }
        }

        /// <summary>
        /// Value when the step is enabled
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        private bool _enabled = true;

        /// <summary>
        /// Name of this step
        /// </summary>
        public string Name
        {
            get { return "Power Down"; }
        }

        /// <summary>
        /// Value if this step modifies the Device
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        /// <summary>
        /// Value if this step should run in serial
        /// </summary>
        public bool RunSerial
        {
            // Unlike power-up, power-down may run in parallel across sockets.
            get { return false; }
        }
        #endregion 

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
