using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValroLor.Tests
{
    // The installer is its own program: these tests run it as a user would, through `mono SafeDeployment.exe`.
    public class InstallerTests
    {
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SafeDeployment.exe");

        static (int code, string output) Run(params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, text);
            }
        }

        // A marked child of the temp folder, the only root besides the per-user product folder that ValidateRoot accepts.
        static string IsolatedRoot()
        {
            string root = Path.Combine(Path.GetTempPath(), "TellelioNordara-Installer-Smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, ".isolated-installer-test"), "TellelioNordara isolated installer smoke test v1");
            return root;
        }

        [Fact]
        public void CheckVerifiesAMarkedInstallation()
        {
            string root = IsolatedRoot();
            try
            {
                File.WriteAllText(Path.Combine(root, ".kk-customer-install-v1.tsv"),
                    "TellelioNordaraCustomerInstaller-v1\r\n" + new string('A', 64) + "\tValroLor.exe\r\n");
                var r = Run("check", root);
                Assert.True(r.code == 0, r.output);
                Assert.Contains("Verified safe customer installation", r.output);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void CheckRefusesAChangedManifest()
        {
            string root = IsolatedRoot();
            try
            {
                File.WriteAllText(Path.Combine(root, ".kk-customer-install-v1.tsv"),
                    "TellelioNordaraCustomerInstaller-v1\r\n" + new string('A', 64) + "\tnot-a-program-file.txt\r\n");
                var r = Run("check", root);
                Assert.Equal(20, r.code);
                Assert.Contains("manifest was changed", r.output);
                // Without a marker the folder is not an installation at all.
                File.Delete(Path.Combine(root, ".kk-customer-install-v1.tsv"));
                r = Run("check", root);
                Assert.Equal(20, r.code);
                Assert.Contains("not an existing customer installation", r.output);
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void RefusesARootOutsideTheCustomerFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), "TellelioNordara-Installer-Smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); // no isolation marker
            try
            {
                var r = Run("check", root);
                Assert.Equal(20, r.code);
                Assert.Contains("Install only into the separate per-user customer folder", r.output);
                Assert.Equal(20, Run("check").code);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
