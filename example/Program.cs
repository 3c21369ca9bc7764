// Runs jobs' actions on one chip stand-in, as the programming system would:
//   Example E|X <job file> program|read ... [<job file> program|read ...] [--tag 30|C0|C2] [--empty-socket]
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
            if (positional.Count < 3 || (positional[0] != "E" && positional[0] != "X") || positional[1] == "program" || positional[1] == "read")
            {
                Console.WriteLine("Usage: Example E|X <job file> program|read ... [<job file> program|read ...] [--tag 30|C0|C2] [--empty-socket]");
                return 2;
            }

            // One chip and one appliance for the whole run, so that a later job meets what an
            // earlier one provisioned and the appliance verifies the OEM certificates it issued.
            bool trustX = positional[0] == "X";
            var chip = new Sls32ChipStandIn(trustX, vendorCertTag, emptySocket);
            SecurityApplianceStandIn appliance = null;
            Host host = null;

            foreach (string argument in positional.Skip(1))
            {
                // An argument other than an action is a job file; it sets the job for the actions
                // after it.
                if (argument != "program" && argument != "read")
                {
                    JObject job = JObject.Parse(File.ReadAllText(argument));
                    if (appliance == null)
                    {
                        // The serial number file is named relative to the first job file.
                        string serialNumberFile = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(argument)), (string)job["SerialNumberFile"] ?? "");
                        appliance = new SecurityApplianceStandIn(serialNumberFile);
                    }
                    host = new Host(trustX, job, chip, appliance);
                    continue;
                }
                try
                {
                    string stopped = host.Run(argument);
                    if (stopped != null)
                    {
                        Console.WriteLine(stopped);
                        return 1;
                    }
                }
                catch (ViperException exception)
                {
                    Console.WriteLine("{0} failed - {1}: {2}", argument, exception.ErrorCode, exception.Message);
                    return 1;
                }
            }
            return 0;
        }
    }
}
