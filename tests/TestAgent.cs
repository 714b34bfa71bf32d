using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace AgentTests
{
    /// <summary>
    /// Points Mono's registry at a folder of the tests' own, then stores credentials the way a
    /// user does, with SetCredentials, before anything reads the agent's settings.
    /// </summary>
    static class TestAgent
    {
        public const string User = "tester";
        public const string Password = " Oil Pass ";

        public static readonly string RegistryFolder = Path.Combine(Path.GetTempPath(), "agenttests-" + Guid.NewGuid().ToString("N"));

        static TestAgent()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryFolder);
            SetCredentials(User, Password);
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "RESTEndpoint", "http://127.0.0.1:1/REST");
            Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Cydetro\Agent", "CydetroStorageUrl", "127.0.0.1:1");
        }

        public static void Init() { }

        public static void SetCredentials(params string[] args)
        {
            Assembly.Load("SetCredentials").GetType("SetCredentials.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Runs the agent as a user would, under Mono, with the tests' registry.
        /// </summary>
        public static int RunAgent(string arguments)
        {
            var exe = typeof(AgentService2.AgentDiagnostics).Assembly.Location;
            using (var p = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments) { UseShellExecute = false, RedirectStandardInput = true }))
            {
                p.StandardInput.Close();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
