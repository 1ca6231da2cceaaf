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

        internal static void Grant(params string[] features)
        {
            PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", features.Length == 0 ? All : features,
                15, 10, false, 7, "test-device", 3));
        }

        internal static string TempDir(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
