using System;
using System.Diagnostics;
using System.IO;

namespace ValroLor.Tests
{
    // The outside-service stand-ins, started once for the run as the README starts them
    // (python3 stubs/services/serve.py), and the program pointed at them through its one setting.
    static class StandIns
    {
        static Process server;
        internal static string Origin { get; private set; }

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
