using System;

namespace AlgoInfSLS32A
{
    #region Enum
    /// <summary>
    /// Authentication identity types
    /// </summary>
    public enum AuthenticationIdentityType
    {
        [System.ComponentModel.Description("0x30: One-Way Authentication Identity (bare certificate: no tag)")]
        OneWayAuthenticationIdentity = 0x30,

        [System.ComponentModel.Description("0xc0: TLS Identity")]
        TlsIdentity = 0xc0,

        [System.ComponentModel.Description("0xc2: USB Type-C Identity")]
        UsbTypeCIdentity = 0xc2,
    };

    #endregion
    /// <summary>
    /// A class to hold all the meta data relevant to each data object.
    /// </summary>
    public class SLS32MetaDataObject
    {
        /// <summary>
        /// Tag and Lcso start at 0xFFFF and 0xFF, values the constructor uses to mark them as not
        /// yet read.
        /// </summary>
        public uint Tag;
        public byte Lcso;
        public string LcsoString;


        /// <summary>
        /// Size fields are kept as raw byte arrays as read from the metadata.
        /// </summary>
        public byte[] Size;
        public byte[] UsedSize;
        public byte[] ChangeAccessCondition;
        public byte[] ReadAccessCondition;

        /// <summary>
        /// Constructor
        /// </summary>
        public SLS32MetaDataObject()
        {
            this.Tag = 0xFFFF;
            this.Lcso = 0xFF;
        }

    }
}
