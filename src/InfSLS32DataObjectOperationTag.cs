using System;
using System.Collections.Generic;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoInfSLS32A
{
    /// <summary>
    /// Region for a data object with the TAG option (Type 2 objects and root CA slots). With a 0xC0
    /// or 0xC2 tag the data stands on the chip behind the 9-byte tag that InfSLS32WriteOemCert puts
    /// before a certificate: type, length+6, 0, length+3, 0, length.
    /// </summary>
    public class InfSLS32DataObjectOperationTag : InfSls32DataObjectOperation
    {
        private const int TagSize = 9;

        public InfSLS32DataObjectOperationTag(string name,
                                            long numSlices,
                                            long sliceSize,
                                            long startAddress,
                                            byte blankState,
                                            long minSubRangeSize,
                                            bool singleImagePerRegion,
                                            long memoryMapOffset,
                                            IDictionary<string, string> regionFeature,
                                            byte dataObjNumber,
                                            byte addr1,
                                            byte addr2) :

            base(name, numSlices, sliceSize, startAddress, blankState, minSubRangeSize, singleImagePerRegion, memoryMapOffset, regionFeature, dataObjNumber, addr1, addr2)
        {
            // A new region stores its data bare, without a tag.
            Tag = AuthenticationIdentityType.OneWayAuthenticationIdentity;
        }

        [Configurable("TAG: ", ConfigurationAccess.Viper, "Tag in front of the data: 0x30 none (bare certificate), 0xC0 TLS Identity, 0xC2 USB Type-C Identity", "DataObjectConfig")]
        public AuthenticationIdentityType Tag { get; set; }

        /// <summary>
        /// The bytes as Program writes them and Verify compares them: with a tag, the tag followed by
        /// the slice's data, from offset 0.
        /// </summary>
        public IMultiSlice TaggedSlice(IMultiSlice slice)
        {
            if (Tag == AuthenticationIdentityType.OneWayAuthenticationIdentity)
            {
                return slice;
            }

            long length = slice.NumberOfSlices;
            byte[] data = new byte[length + TagSize];
            data[0] = (byte)Tag;
            data[1] = (byte)((length + 6) >> 8);
            data[2] = (byte)(length + 6);
            data[4] = (byte)((length + 3) >> 8);
            data[5] = (byte)(length + 3);
            data[7] = (byte)(length >> 8);
            data[8] = (byte)length;
            Array.Copy(slice.Data, 0, data, TagSize, length);
            return new MultiSlice(data, 0, data.Length);
        }

        /// <summary>
        /// The slice as Read asks for it: with a tag, the bytes after the tag.
        /// </summary>
        public IMultiSlice UntaggedSlice(IMultiSlice slice)
        {
            if (Tag == AuthenticationIdentityType.OneWayAuthenticationIdentity)
            {
                return slice;
            }
            return new MultiSlice(slice.Data, slice.SliceOffset + TagSize, slice.NumberOfSlices);
        }
    }
}
