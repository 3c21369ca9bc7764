// The programming system's part, and no more: for each action it creates the driver, hands it the
// job's settings, the chip and the Security Appliance, and runs the driver's operations in the
// system's order.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using AlgoI2CBasic;
using AlgoInfSLS32A;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json.Linq;
using SecurityAppliance;

namespace Example
{
    public class Host
    {
        private readonly bool _trustX;
        private readonly JObject _job;
        private readonly Sls32ChipStandIn _chip;
        private readonly SecurityApplianceStandIn _appliance;

        /// <param name="job">JobProcess, CertificateState and JobBceProcess by their names, and
        /// DataObjects by object number: Data (hex) and [Configurable] settings by property name.</param>
        public Host(bool trustX, JObject job, Sls32ChipStandIn chip, SecurityApplianceStandIn appliance)
        {
            _trustX = trustX;
            _job = job;
            _chip = chip;
            _appliance = appliance;
        }

        /// <summary>
        /// The driver of the last action.
        /// </summary>
        public InfSls32Algo Algo { get; private set; }

        /// <summary>
        /// The bytes each region read in the last read action, by region name.
        /// </summary>
        public Dictionary<string, byte[]> ReadBack { get; } = new Dictionary<string, byte[]>();

        /// <summary>
        /// Runs "program" or "read". Returns null when the operations ran, or why the system stopped
        /// before them; a ViperException from an operation passes on.
        /// </summary>
        public string Run(string action)
        {
            if (action != "program" && action != "read")
            {
                return string.Format("Unknown action '{0}': use program or read", action);
            }

            Algo = _trustX ? new InfSls32AlgoTrustX() : new InfSls32Algo();
            Algo.JobProcessEnum = Enum.Parse<InfSls32Algo.JobProgVerifyProcessSls32>((string)_job["JobProcess"]);
            Algo.CertificateState = Enum.Parse<InfSls32Algo.CertificateLcso>((string)_job["CertificateState"]);
            Algo.JobBceProcessEnumSls32 = Enum.Parse<InfSls32Algo.JobBceProcessSls32>((string)_job["JobBceProcess"]);
            Algo.I2CApi = _chip;
            Algo.ChipDataHandler = _appliance.ProvideChipData;
            Algo.Init();

            var data = new Dictionary<IMemoryRegion, byte[]>();
            foreach (var (number, settings) in (JObject)_job["DataObjects"] ?? new JObject())
            {
                var region = Algo.MemoryRegions.OfType<InfSls32DataObjectOperation>().Single(r => r.DataObjNumber == int.Parse(number));
                foreach (PropertyInfo property in region.GetType().GetProperties().Where(p => p.IsDefined(typeof(ConfigurableAttribute)) && settings[p.Name] != null))
                {
                    property.SetValue(region, settings[property.Name].ToObject(property.PropertyType));
                }
                if (settings["Data"] != null)
                {
                    data[region] = Convert.FromHexString((string)settings["Data"]);
                }
            }

            var errors = new Collection<DriverValidationError>();
            if (Algo.Validate(ref errors))
            {
                return "Validation failed:" + string.Concat(errors.Select(error => string.Format("\n  {0}: {1}", error.Code, error.Message)));
            }
            if (Algo.DoEmptySocketTest())
            {
                return "Empty socket: no device answered";
            }
            if (Algo.DoContinuityTest())
            {
                return "Continuity test failed";
            }

            if (action == "read")
            {
                Algo.Put("algo_read");
            }
            Algo.PowerUp.Run();
            Algo.PreRegionOperations.ForEach(operation => operation.Run());
            if (action == "program")
            {
                Algo.PreRegionOperationsSet2.ForEach(operation => operation.Run());
                foreach (var (region, bytes) in data)
                {
                    foreach (string name in new[] { "Program", "Verify" })
                    {
                        ((IConsumeDataV3)region.Operations.Single(operation => operation.Name == name)).BeginWrite(new MultiSlice(bytes, 0, bytes.Length));
                    }
                }
                Algo.PostRegionOperations.ForEach(operation => operation.Run());
                Algo.PostRegionOperationsSet2.ForEach(operation => operation.Run());
            }
            else
            {
                foreach (IMemoryRegion region in Algo.MemoryRegions)
                {
                    byte[] buffer = new byte[region.NumSlices];
                    ((IProduceDataV3)region.Operations.Single(operation => operation.Name == "Read")).Read(new MultiSlice(buffer, 0, buffer.Length));
                    ReadBack[region.Name] = buffer;
                    Console.WriteLine("{0}: {1}", region.Name, Convert.ToHexString(buffer));
                }
            }
            Algo.PowerDown.Run();

            Console.WriteLine(Algo.CollectDeviceInfo());
            return null;
        }
    }
}
