using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;

namespace System.Runtime.CompilerServices { sealed class ModuleInitializerAttribute : Attribute { } }

namespace ValroLor.Tests
{
    // The outside-service stand-ins, started once for the run as the README starts them
    // (python3 stubs/services/serve.py), and the program pointed at them through its one setting.
    static class StandIns
    {
        static Process server;
        internal static string Origin { get; private set; }

        // Mono keeps no Windows machine id (MachineGuid, which LicenseDeviceIdentity reads): before the tests' first
        // registry access, Mono's registry is moved to a folder of the tests' own (MONO_REGISTRY_PATH) that has one.
        [ModuleInitializer]
        internal static void MachineId()
        {
            if (Type.GetType("Mono.Runtime") == null) return;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ValroLor.Tests-registry"));
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                if (key.GetValue("MachineGuid") == null) key.SetValue("MachineGuid", Guid.NewGuid().ToString());
        }

        // A pack as the catalogue stand-in serves it to this PC under a paid key.
        internal static byte[] Pack(string name)
        {
            Use();
            using (var web = new WebClient())
                return web.UploadValues(Origin + "/catalogue/api/catalogue/download", new System.Collections.Specialized.NameValueCollection {
                    { "protocol", "3" }, { "device_id", LicenseDeviceIdentity.Id }, { "device_name", "tests" }, { "key", "KK1.sub_test1" }, { "name", name } });
        }

        internal static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "services", "serve.py"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        // Starts the stand-in program if it is not running yet and points the program's clients at it.
        internal static string Use()
        {
            if (server == null || server.HasExited)
            {
                var start = new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs", "services", "serve.py") + "\" --port 0 --stdin-bound")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
                server = Process.Start(start);
                string line = server.StandardOutput.ReadLine() ?? "";
                Origin = line.Substring(line.IndexOf("http://", StringComparison.Ordinal));
            }
            MainForm.UseServiceStandIns(Origin);
            return Origin;
        }
    }
}
