// Stand-in for the programming system's driver framework: the JSON format of the script calls that
// the system forwards to its Security Appliance, done with Newtonsoft.Json. Not the system's own
// class; the Security Appliance stand-in reads and answers this format.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlgoFoundation
{
    public class SentriXScriptRpcFormat
    {
        private uint _deviceContext;

        /// <summary>
        /// The call of a script with its arguments, as UTF-8 JSON.
        /// </summary>
        public byte[] FormatScriptCallArgs(string script, object[] args)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { script, args }));
        }

        public string FormatScriptCallFlags(bool sendResults, bool saDisconnect, bool saReset, uint deviceContext)
        {
            return JsonConvert.SerializeObject(new { send_results = sendResults, disconnect = saDisconnect, reset = saReset, device_context = deviceContext });
        }

        /// <summary>
        /// Parses a response: nested objects become dictionaries, JSON values their .NET values.
        /// The device context it carries is kept for GetDeviceContext.
        /// </summary>
        public Dictionary<string, object> FormatScriptResponse(byte[] response)
        {
            JObject parsed = JObject.Parse(Encoding.UTF8.GetString(response));
            _deviceContext = (uint?)parsed["device_context"] ?? 0;
            return ToDictionary(parsed);
        }

        public uint GetDeviceContext()
        {
            return _deviceContext;
        }

        public string ConvertByteArrayToHexString(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        public byte[] ConvertHexStringToByteArray(string hex, bool reverse)
        {
            byte[] data = Convert.FromHexString(hex);
            if (reverse)
            {
                Array.Reverse(data);
            }
            return data;
        }

        private static Dictionary<string, object> ToDictionary(JObject json)
        {
            return json.Properties().ToDictionary(p => p.Name, p => p.Value switch
            {
                JObject inner => ToDictionary(inner),
                JValue value => value.Value,
                var other => (object)other,
            });
        }
    }
}
