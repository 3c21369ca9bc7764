// Stand-in for the programming system's chip-data service and its Security Appliance (a hardware
// security module): it hands out the job's certificate serial numbers, checks the chip's signed
// challenge, and runs the appliance's "program" and "verify" scripts with .NET's own cryptography
// and an OEM signing key made when it is made. It is not the appliance's firmware.
using System;
using System.IO;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SecurityAppliance
{
    public class SecurityApplianceStandIn
    {
        private readonly ECDsa _oemKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        private readonly X500DistinguishedName _oemIssuer = new X500DistinguishedName("CN=OEM Device Signing CA, O=OEM");
        private readonly string _serialNumberFile;
        private int _serialNumbersUsed;
        private uint _deviceContexts;

        /// <param name="serialNumberFile">Lines of "index, 40 hex digits, 0, 20, R"; each is used once.</param>
        public SecurityApplianceStandIn(string serialNumberFile)
        {
            _serialNumberFile = serialNumberFile;
        }

        /// <summary>
        /// Answers the driver's InvokeProvideChipData requests; null when there is no answer.
        /// </summary>
        public byte[] ProvideChipData(int dutId, string request, string flags, byte[] data)
        {
            switch (request)
            {
                case "ecdsa-verify-data":
                    return new byte[] { (byte)(VerifyChallenge(data) ? 1 : 0) };
                case "get-certificate-serial-number":
                    return NextSerialNumber();
                case "guardian-script-call":
                    return ScriptCall(flags, data);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Data: random length and signature length (2 bytes each, little-endian), 4 flag bytes, the
        /// random, its r || s signature and the DER vendor certificate that holds the public key.
        /// </summary>
        private static bool VerifyChallenge(byte[] data)
        {
            int randomLength = BitConverter.ToUInt16(data, 0);
            int signatureLength = BitConverter.ToUInt16(data, 2);
            using X509Certificate2 vendor = X509CertificateLoader.LoadCertificate(data.AsSpan(8 + randomLength + signatureLength));
            using ECDsa key = vendor.GetECDsaPublicKey();
            return key.VerifyData(data.AsSpan(8, randomLength), data.AsSpan(8 + randomLength, signatureLength), HashAlgorithmName.SHA256);
        }

        private byte[] NextSerialNumber()
        {
            if (!File.Exists(_serialNumberFile))
            {
                return null;
            }
            string[] lines = File.ReadAllLines(_serialNumberFile).Where(line => line.Trim().Length > 0).ToArray();
            if (_serialNumbersUsed >= lines.Length)
            {
                return null;
            }
            return Convert.FromHexString(lines[_serialNumbersUsed++].Split(',')[1].Trim());
        }

        /// <summary>
        /// A script call as SentriXScriptRpcFormat formats it; the answer carries the script's
        /// kwargs and the device context.
        /// </summary>
        private byte[] ScriptCall(string flags, byte[] data)
        {
            JObject call = JObject.Parse(Encoding.UTF8.GetString(data));
            byte[][] args = call["args"].Select(arg => Convert.FromHexString((string)arg)).ToArray();
            var kwargs = new JObject();
            switch ((string)call["script"])
            {
                case "program":
                    kwargs["Cert"] = Convert.ToHexString(IssueOemCertificate(args[0], args[1]));
                    break;
                case "verify":
                    kwargs["Verified"] = VerifyOemCertificate(args[0], args[1]);
                    break;
            }
            uint context = (uint)JObject.Parse(flags)["device_context"];
            var answer = new JObject { ["kwargs"] = kwargs, ["device_context"] = context != 0 ? context : ++_deviceContexts };
            return Encoding.UTF8.GetBytes(answer.ToString());
        }

        /// <summary>
        /// A certificate with the vendor certificate's subject and public key and the given serial
        /// number, issued and signed by the OEM signing key.
        /// </summary>
        private byte[] IssueOemCertificate(byte[] serialNumber, byte[] vendorCert)
        {
            using X509Certificate2 vendor = X509CertificateLoader.LoadCertificate(vendorCert);
            var request = new CertificateRequest(vendor.SubjectName, vendor.PublicKey, HashAlgorithmName.SHA256);
            using X509Certificate2 oem = request.Create(_oemIssuer, X509SignatureGenerator.CreateForECDsa(_oemKey), vendor.NotBefore, vendor.NotAfter, serialNumber);
            return oem.RawData;
        }

        /// <summary>
        /// True when both certificates carry the same public key and the OEM certificate's signature
        /// verifies with the OEM signing key.
        /// </summary>
        private bool VerifyOemCertificate(byte[] vendorCert, byte[] oemCert)
        {
            using X509Certificate2 vendor = X509CertificateLoader.LoadCertificate(vendorCert);
            using X509Certificate2 oem = X509CertificateLoader.LoadCertificate(oemCert);
            if (!vendor.GetPublicKey().SequenceEqual(oem.GetPublicKey()))
            {
                return false;
            }
            AsnReader certificate = new AsnReader(oemCert, AsnEncodingRules.DER).ReadSequence();
            ReadOnlyMemory<byte> toBeSigned = certificate.ReadEncodedValue();
            certificate.ReadSequence();
            byte[] signature = certificate.ReadBitString(out _);
            return _oemKey.VerifyData(toBeSigned.Span, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
