// Runs a job's actions on one chip stand-in, as the programming system would:
//   Example E|X <job file> program|read ... [--tag 30|C0|C2] [--empty-socket]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AlgoI2CBasic;
using Newtonsoft.Json.Linq;
using SecurityAppliance;
using ViperExceptions;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var positional = new List<string>();
            byte vendorCertTag = 0x30;
            bool emptySocket = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--tag" && i + 1 < args.Length)
                {
                    vendorCertTag = Convert.ToByte(args[++i], 16);
                }
                else if (args[i] == "--empty-socket")
                {
                    emptySocket = true;
                }
                else
                {
                    positional.Add(args[i]);
                }
            }
            if (positional.Count < 3 || (positional[0] != "E" && positional[0] != "X"))
            {
                Console.WriteLine("Usage: Example E|X <job file> program|read ... [--tag 30|C0|C2] [--empty-socket]");
                return 2;
            }

            // The serial number file is named relative to the job file.
            JObject job = JObject.Parse(File.ReadAllText(positional[1]));
            string serialNumberFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(positional[1])), (string)job["SerialNumberFile"] ?? "");
            bool trustX = positional[0] == "X";
            var host = new Host(trustX, job, new Sls32ChipStandIn(trustX, vendorCertTag, emptySocket), new SecurityApplianceStandIn(serialNumberFile));

            foreach (string action in positional.Skip(2))
            {
                try
                {
                    string stopped = host.Run(action);
                    if (stopped != null)
                    {
                        Console.WriteLine(stopped);
                        return 1;
                    }
                }
                catch (ViperException exception)
                {
                    Console.WriteLine("{0} failed - {1}: {2}", action, exception.ErrorCode, exception.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
