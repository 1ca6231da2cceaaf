/*
 * Runs the program's entry point in-process and checks its exit codes and its first window. One
 * test points the workspace preference at a missing folder under a temporary XDG config home and
 * expects exit code 3 and a recorded message box. Another builds the main window on a temp
 * workspace behind a granted lease. Each test puts back, in a finally block, whatever environment,
 * override or access state it changed.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    public class StartTests
    {
        static int Main(params string[] args)
        {
            // Main is non-public, so it is fetched by reflection, and Invoke wraps anything it
            // throws in a TargetInvocationException.
            var main = typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void TestSwitchesReturnTwoBeforeAnythingElse()
        {
            Assert.Equal(2, Main("--lctest"));
        }

        [Fact]
        public void UnusableWorkspacePreferenceExitsWithThree()
        {
            string home = Lease.TempDir("start-home");
            string old = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            bool quiet = Quiet.Forced;
            try
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
                Directory.CreateDirectory(Path.GetDirectoryName(ImsStore.WorkspaceSetting));
                File.WriteAllText(ImsStore.WorkspaceSetting, Path.Combine(home, "gone", "workspace"));
                // Forced quiet mode records boxes in Quiet.Boxes, so the test is not held by a
                // modal box and can count them.
                Quiet.Forced = true;
                int before = Quiet.Boxes.Count;
                Assert.Equal(3, Main());
                Assert.True(Quiet.Boxes.Count > before);
            }
            finally
            {
                Quiet.Forced = quiet;
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", old);
                Directory.Delete(home, true);
            }
        }

        [Fact]
        public void MainWindowIsBuiltAndShownBehindTheGate()
        {
            string ws = Lease.TempDir("start-ws");
            string oldOverride = ImsStore.Override;
            try
            {
                ImsStore.Override = ws;
                Lease.Grant();
                using (var main = Lease.Track(new MainForm(Path.Combine(ws, "kk-cummins.pack"))))
                {
                    main.Show();
                    // Twenty rounds of DoEvents with 50 ms sleeps, about a second, let the shown
                    // form handle its queued messages before Visible is checked.
                    for (int i = 0; i < 20; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                    Assert.True(main.Visible);
                    main.Close();
                }
            }
            finally
            {
                PlanAccess.Revoke();
                ImsStore.Override = oldOverride;
                try { Directory.Delete(ws, true); } catch (IOException) { }
            }
        }
    }
}
