/*
 * Runs the installer executable under mono and checks its exit codes, its console output and the
 * files it leaves in each folder. Run starts one process per command and returns the exit code
 * with stdout and stderr joined. IsolatedRoot gives each test a fresh temp folder carrying the
 * marker file the installer requires, and each test deletes that folder in a finally block. A
 * refusal shows as exit code 20, and success on check, register-uninstaller and uninstall as 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ValroLor.Tests
{
    // The installer is its own program: these tests run it as a user would, through `mono SafeDeployment.exe`.
    public class InstallerTests
    {
        /// <summary>
        /// The exe is looked up beside the test assembly, so the build must copy SafeDeployment.exe
        /// into the test output folder.
        /// </summary>
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SafeDeployment.exe");

        static (int code, string output) Run(params string[] args)
        {
            // Each argument is wrapped in double quotes so a path with spaces stays one argument:
            // Run("check", "/tmp/a b") passes "check" "/tmp/a b" after the quoted exe path.
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(info))
            {
                // Both streams are joined so an assertion finds a message whichever stream the
                // installer wrote it to; they are read to the end before WaitForExit.
                string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, text);
            }
        }

        // A marked child of the temp folder, the only root besides the per-user product folder that ValidateRoot accepts.
        static string IsolatedRoot()
        {
            // The GUID keeps parallel or leftover runs from sharing a folder.
            string root = Path.Combine(Path.GetTempPath(), "TellelioNordara-Installer-Smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The marker file's presence decides acceptance: RefusesARootOutsideTheCustomerFolder
            // shows the same kind of folder without it is refused.
            File.WriteAllText(Path.Combine(root, ".isolated-installer-test"), "TellelioNordara isolated installer smoke test v1");
            return root;
        }

        [Fact]
        public void InstallRefusesAPayloadThatDoesNotMatchAndWritesNothing()
        {
            string root = IsolatedRoot();
            try
            {
                string payload = Path.Combine(root, "payload"), target = Path.Combine(root, "app");
                Directory.CreateDirectory(payload);
                // The file has the expected name but not the expected content, so verification
                // fails before anything is copied and the target folder is never created.
                File.WriteAllText(Path.Combine(payload, "ValroLor.exe"), "MZ not the program");
                var r = Run("install", target, payload);
                // The second argument puts the installer's output into the failure message.
                Assert.True(r.code == 20, r.output);
                Assert.Contains("Embedded customer program verification failed", r.output);
                Assert.False(Directory.Exists(target));
            }
            finally { Directory.Delete(root, true); }
        }

        [Fact]
        public void UninstallRemovesTheRegisteredUninstallerAndKeepsChangedFiles()
        {
            string root = IsolatedRoot();
            try
            {
                string app = Path.Combine(root, "app");
                Directory.CreateDirectory(app);
                // The manifest is a header line, then one 64-character hash, a tab and a file name
                // per line, with CRLF endings.
                File.WriteAllText(Path.Combine(app, ".kk-customer-install-v1.tsv"),
                    "TellelioNordaraCustomerInstaller-v1\r\n" + new string('A', 64) + "\tValroLor.exe\r\n" + new string('B', 64) + "\tREADME.txt\r\n");
                // This content does not hash to the value listed for README.txt, so uninstall
                // reports it as modified and keeps it.
                File.WriteAllText(Path.Combine(app, "README.txt"), "changed by the customer");
                File.WriteAllText(Path.Combine(app, "Uninstall.exe"), "MZ uninstaller");
                // Registering records the uninstaller's hash in the .sha256 file; uninstall then
                // removes both that file and Uninstall.exe.
                var r = Run("register-uninstaller", app);
                Assert.True(r.code == 0, r.output);
                Assert.True(File.Exists(Path.Combine(app, ".kk-customer-uninstaller.sha256")));
                r = Run("uninstall", app);
                Assert.True(r.code == 0, r.output);
                Assert.Contains("Preserved modified program/help file: README.txt", r.output);
                Assert.True(File.Exists(Path.Combine(app, "README.txt")));
                Assert.False(File.Exists(Path.Combine(app, "Uninstall.exe")) || File.Exists(Path.Combine(app, ".kk-customer-uninstaller.sha256")));
            }
            finally { Directory.Delete(root, true); }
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
                // A manifest naming a file that is not a program file counts as changed and is
                // refused with code 20.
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
            // This is built the same way as IsolatedRoot but without the marker file.
            string root = Path.Combine(Path.GetTempPath(), "TellelioNordara-Installer-Smoke-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root); // no isolation marker
            try
            {
                var r = Run("check", root);
                Assert.Equal(20, r.code);
                Assert.Contains("Install only into the separate per-user customer folder", r.output);
                // With no folder argument, check also refuses with code 20.
                Assert.Equal(20, Run("check").code);
            }
            finally { Directory.Delete(root, true); }
        }
    }
}
