using System;
using System.IO;
using ValroLor;
using Xunit;

// Windows Forms under Mono: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValroLor.Tests
{
    // Tests begin behind the licence gate: they grant the lease the way a verified licence does
    // (LicenseGate.SetLease hands the server's lease to PlanAccess.Grant). Nothing in the program does this.
    static class Lease
    {
        internal static readonly string[] All = { "parts", "stock", "sales", "customers", "landed", "imports", "hs",
            "multicurrency", "shipments", "tradefairs", "hotels", "purchasing", "warehouses", "permissions",
            "approvals", "audit", "opportunities" };

        // A verified lease's device id: 64 lowercase hex characters (PlanAccess.ValidDeviceId).
        internal const string Device = "5e1f0c3a9b7d2e4f6a8c0b1d3e5f7a9c2b4d6e8f0a1c3e5b7d9f1a3c5e7b9d0f";

        internal static void Grant(params string[] features)
        {
            PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", features.Length == 0 ? All : features,
                15, 10, false, 7, Device, 3));
        }

        // A window's Windows Forms timers outlive it (they tick on the thread's hidden window): a test's main
        // window stops them when it is disposed, so they don't run into the next test's window.
        internal static MainForm Track(MainForm form)
        {
            form.Disposed += (sender, e) =>
            {
                foreach (var field in typeof(MainForm).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
                    if (field.FieldType == typeof(System.Windows.Forms.Timer)) ((System.Windows.Forms.Timer)field.GetValue(form))?.Stop();
            };
            return form;
        }

        // Mono's file dialog opens on the folder it last used (~/.mono/mwf_config) and, where that is gone, on the
        // user's Desktop folder; an account without one stops the dialog on a message box. The tests' dialogs have one.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void DesktopFolder()
        {
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        }

        internal static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
