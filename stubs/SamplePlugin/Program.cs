// Stand-in for a plugin module, and AgentCommon's example. The agent runs it as the module
// Cydetro.SamplePlugin-1.0 with the task's datasource id and plugin class as arguments, the
// connection info in the environment and the task's parameters on standard input.
using System;
using AgentCommon;

namespace SamplePlugin
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Logger's debuglogurlescape lines on standard output are what the agent relays into its log.
            ILog log = new Logger();
            log.InfoFormat("Sample plugin: datasource {0}, plugin class {1}", args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : "");
            log.Info("Connection info: " + Environment.GetEnvironmentVariable("ConnectionInfo"));

            var result = 0;
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var phone = line.Trim();
                if (phone.Length == 0) continue;

                var country = PhoneNumberCountryMatchers.Match(phone);
                if (country.CountryName == "Malformatted")
                {
                    log.ErrorFormat("{0}: malformatted number", phone);
                    result = 1;
                }
                else
                {
                    log.InfoFormat("{0}: {1}, {2}", phone, country.CountryName, PhoneNumberCountryMatchers.GetRegion(phone));
                }
            }

            return result;
        }
    }
}
