/*
 * Gives the agent a lasting registry GUID and, when given a username and password, stores the
 * username and a hash of the normalized password.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SetCredentials {
    class Program {
        static void Main(string[] args) {

            try {

                // GetValue returns null when the key is absent and "" when only the value is, so
                // either case means no GUID yet.
                var agentGuid = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "AgentGuid", "");
                if (string.IsNullOrEmpty(agentGuid)) {
                    agentGuid = Guid.NewGuid().ToString();
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "AgentGuid", agentGuid);
                }

                if (args.Length > 1) {
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "username", args[0]);
                    // The password is trimmed, lowercased, then i and l become 1 and o becomes 0
                    // before SHA-256 and Base64; for example " Oil " becomes "011".
                    Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "password", Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.UTF8.GetBytes(args[1].Trim().ToLower().Replace('i', '1').Replace('l', '1').Replace('O', '0').Replace('o', '0')))));
                }
            }
            catch (UnauthorizedAccessException) {
                // Only denied registry access is caught here, and it ends the process with exit
                // code 1.
                Console.WriteLine("Unable to write to registry key");
                Environment.Exit(1);
            }
        }
    }
}
