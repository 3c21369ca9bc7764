using AlgoI2C;
using AlgoI2CPhy;
using AlgoFoundation;

using System.Security.Cryptography;

using DataIO.Viper.DriverInterface;
using DataIO.Viper.DriverBase.Driver;

namespace AlgoInfSLS32A
{
    public partial class InfSls32Algo
    {
        #region Continuity Methods

        /// <summary>
        /// Continuity Algo
        /// Return true for continuity failure detected.
        /// Return false for continuity passed.
        /// </summary>
        /// <returns></returns>
        public override bool DoContinuityTest()
        {
            // Continuity always reports pass here, since no pin measurement is made.
            bool retVal = false;

            Logger.Info(" *** Dut {0}: ALGO-Cont - Start*** ", this.DutId);
            Logger.Info(" *** Dut {0}: ALGO-Cont - End, --- >>> Result {1}  <<< --- *** ", this.DutId, retVal);
            return retVal;
        }

        /// <summary>
        /// Empty socket test algo.
        /// Return true for empty socket test succeeded.
        /// Return false for empty socket test failure.
        /// </summary>
        /// <returns></returns>
        public override bool DoEmptySocketTest()
        {
            Logger.Info(" *** Dut {0}: ALGO-EST - Start*** ", this.DutId);
            bool retVal = false;
            // The empty socket test powers the device and tries two reads; either read failing
            // marks the socket as empty.
            base.PowerUp.Run();

            // Reads 4 bytes at 0x84 and 2 bytes at 0x81; a device present must answer both.
            if (I2CApi.ReadFifoData(0x84, 4, 0, 0).Fail)
            {
                retVal = true;
            }

            if (I2CApi.ReadFifoData(0x81, 2, 0, 0).Fail)
            {
                retVal = true;
            }
            // Turn power off we are done with it.
            base.PowerDown.Run();

            Logger.Info(" *** Dut {0}: ALGO-EST - End, --- >>> Result {1}  <<< --- *** ", this.DutId, retVal);
            return retVal;
        }


        #endregion
    }
}
