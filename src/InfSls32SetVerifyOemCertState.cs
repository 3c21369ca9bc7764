/*
 * For job process SecureProgrammingVerify or SecureVerifyOnly, reads the metadata of data object
 * E0E1 and compares its LcsO byte with the selected state. A chip already past that state fails, a
 * lower state is written with one SetDataObject frame, and an equal one is left alone. Both paths
 * then read the metadata again and require an exact match. Every failure throws a ViperException
 * with FailFunctionalTest.
 */
using System;
using System.Collections.ObjectModel;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Moves the life-cycle state (LcsO) of the OEM certificate data slot E0E1 to the selected
    /// state and reads it back. The state only moves forward.
    /// </summary>
    public class InfSls32SetVerifyOemCertState : IRun, IOperation
    {
        private SLS32Parameters _parms;
        private InfSls32Data _i2CSls32Data;
        /// <summary>
        /// The CertificateLcso value cast to a byte, so it is compared numerically with the chip's
        /// LcsO byte.
        /// </summary>
        private byte _state;

        public InfSls32SetVerifyOemCertState(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data, InfSls32Algo.CertificateLcso state)
        {
            _parms = parameters;
            _i2CSls32Data = i2cSls32Data;
            _state = (byte)state;
        }

        public string Name => "Infineon SLS32 Set and Verify OEM Certificate State";

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public void Run()
        {
            // Runs only for job process 2 or 3.
            if (_parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureProgrammingVerify || _parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureVerifyOnly)
            {
                SLS32MetaDataObject meta;
                _i2CSls32Data.ReadMetaData(out meta, _parms.DutId, 0xE0, 0xE1, "OEM Certificate");

                if (meta.Lcso > _state)
                {
                    throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Dut {0}: OEM Certificate LcsO in chip 0x{1:X2} is higher than the selected state 0x{2:X2}", _parms.DutId, meta.Lcso, _state));
                }

                // When the two are equal no frame is sent; the read-back below still checks the
                // state.
                if (meta.Lcso < _state)
                {
                    // SetDataObject metadata (0x82, param 0x01) of E0E1 at offset 0: 20 03 C0 01 <state>
                    byte[] message = { 0x00, 0x00, 0x00, 0x00, 0x82, 0x01, 0x00, 0x09, 0xE0, 0xE1, 0x00, 0x00, 0x20, 0x03, 0xC0, 0x01, _state, 0x00, 0x00 };
                    byte[] recvAlive;
                    byte statusWord;
                    // Sent with authent false; the control frame follows straight after, as in the
                    // authentication step.
                    _i2CSls32Data.WriteCommandFrame(out recvAlive, out statusWord, 0x80, message, (uint)message.Length, false);
                    _i2CSls32Data.WriteControlFrame();

                    // A null response, or one whose first byte is 0xFF, counts as a failed write.
                    if (recvAlive == null || recvAlive[0] == 0xFF)
                    {
                        throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Dut {0}: Failed to write the OEM Certificate state 0x{1:X2}", _parms.DutId, _state));
                    }
                }

                // Read again even when nothing was written, so a write that did not take effect is
                // caught.
                _i2CSls32Data.ReadMetaData(out meta, _parms.DutId, 0xE0, 0xE1, "OEM Certificate");
                if (meta.Lcso != _state)
                {
                    throw new ViperException(ErrorCodes.FailFunctionalTest, string.Format("Dut {0}: OEM Certificate LcsO in chip 0x{1:X2} is not the selected state 0x{2:X2}", _parms.DutId, meta.Lcso, _state));
                }
                Console.WriteLine(" DUT{0}: OEM Certificate LcsO = {1} ", _parms.DutId, meta.LcsoString);
            }
        }
    }
}
