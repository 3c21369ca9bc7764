using System;
using AlgoI2CPhy;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Program for a data object with the TAG option: the plain write of the region's tagged slice.
    /// </summary>
    [Serializable]
    public class InfSls32DataObjectWriteOperationTag : InfSls32DataObjectWriteOperation, IConsumeDataV3
    {
        public InfSls32DataObjectWriteOperationTag(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSLS32DataObjectOperationTag dataObject)
            : base(api, parameters, i2CSls32Data, dataObject)
        {
        }

        public new void BeginWrite(IMultiSlice slice)
        {
            base.BeginWrite(((InfSLS32DataObjectOperationTag)_dataObject).TaggedSlice(slice));
        }
    }

    /// <summary>
    /// Read for a data object with the TAG option: the object's bytes without the tag.
    /// </summary>
    [Serializable]
    public class InfSls32DataObjectReadOperationTag : InfSls32DataObjectReadOperation, IProduceDataV3
    {
        public InfSls32DataObjectReadOperationTag(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSLS32DataObjectOperationTag dataObject)
            : base(api, parameters, i2CSls32Data, dataObject)
        {
        }

        public new void Read(IMultiSlice dataSlice)
        {
            base.Read(((InfSLS32DataObjectOperationTag)_dataObject).UntaggedSlice(dataSlice));
        }
    }

    /// <summary>
    /// Verify for a data object with the TAG option: compares the chip's bytes with what Program
    /// wrote, the tag included.
    /// </summary>
    [Serializable]
    public class InfSls32DataObjectVerifyOperationTag : InfSls32DataObjectVerifyOperation, IConsumeDataV3
    {
        public InfSls32DataObjectVerifyOperationTag(IAlgoI2CApi api, SLS32Parameters parameters, InfSls32Data i2CSls32Data, InfSLS32DataObjectOperationTag dataObject)
            : base(api, parameters, i2CSls32Data, dataObject)
        {
        }

        public new void BeginWrite(IMultiSlice slice)
        {
            base.BeginWrite(((InfSLS32DataObjectOperationTag)_dataObject).TaggedSlice(slice));
        }
    }
}
