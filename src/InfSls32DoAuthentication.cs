using System;
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Authenticates the chip: a random challenge goes to the chip, which signs it with the private
    /// key of its vendor certificate. RndData and SigData are what InfSLS32WriteOemCert sends to the
    /// Security Appliance.
    /// </summary>
    public class InfSls32DoAuthentication : IRun, IOperation
    {
        private SLS32Parameters _parms;
        private InfSls32Data _i2CSls32Data;

        public InfSls32DoAuthentication(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2cSls32Data)
        {
            _parms = parameters;
            _i2CSls32Data = i2cSls32Data;
        }

        public string Name => "Infineon SLS32 Authentication";

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public void Run()
        {
            // Only job process 2 sends the challenge and its signature to the appliance.
            if (_parms.JobProcess == (int)InfSls32Algo.JobProgVerifyProcessSls32.SecureProgrammingVerify)
            {
                RandomNumberGenerator.Fill(_i2CSls32Data.RndData);
                int rndLength = _i2CSls32Data.RndData.Length;

                // SetAuthMsg (0x19), param 0x01: the challenge
                byte[] setAuthMsg = new byte[rndLength + 10];
                setAuthMsg[4] = 0x19;
                setAuthMsg[5] = 0x01;
                setAuthMsg[6] = _i2CSls32Data.SecondByte(rndLength);
                setAuthMsg[7] = _i2CSls32Data.LowByte(rndLength);
                Array.Copy(_i2CSls32Data.RndData, 0, setAuthMsg, 8, rndLength);
                SendCommand(setAuthMsg, false, "SetAuthMsg");

                // GetAuthMsg (0x18), param 0x02: the signature, 64 bytes after the response header
                byte[] getAuthMsg = { 0x00, 0x00, 0x00, 0x00, 0x18, 0x02, 0x00, 0x00, 0x00, 0x00 };
                byte[] rData = SendCommand(getAuthMsg, true, "GetAuthMsg");
                Array.Copy(rData, 4, _i2CSls32Data.SigData, 0, _i2CSls32Data.SigData.Length);
                Console.WriteLine(" DUT{0}: Chip signed the challenge ", _parms.DutId);
            }
        }

        private byte[] SendCommand(byte[] frame, bool authent, string commandName)
        {
            byte[] rData;
            byte status;
            _i2CSls32Data.WriteCommandFrame(out rData, out status, 0x80, frame, (uint)frame.Length, authent);
            _i2CSls32Data.WriteControlFrame();

            if (rData == null || rData[0] == 0xFF)
            {
                throw new ViperException(ErrorCodes.DeviceCommunicationError, string.Format("Fail on {0} command during authentication", commandName));
            }
            return rData;
        }
    }
}
