using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace ValroLor.Tests
{
    // The first commit's own suites of landed cost, tracking and pallets, each run through its entry
    // on a scratch folder that stands for the exe's folder.
    public class LogisticsSuiteTests
    {
        static void Suite(string name, string report, Func<string, int> run, Action<string> prepare = null, Func<string, bool> known = null)
        {
            string dir = Lease.TempDir(name);
            // A suite turns the program's quiet switch on for its own run; the tests after it start as they were.
            bool quiet = Quiet.Forced;
            try
            {
                if (prepare != null) prepare(dir);
                Lease.Grant();
                int rc;
                // The lease lasts 60 s; a long suite has it renewed as the program's licence watch would.
                using (new System.Threading.Timer(_ => Lease.Grant(), null, 30000, 30000))
                    rc = run(dir);
                string text = File.ReadAllText(Path.Combine(dir, report), Encoding.UTF8);
                var fails = text.Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.StartsWith("FAIL ")).ToList();
                Assert.True(rc == 0 && text.StartsWith("ALL PASS") || known != null && fails.Count > 0 && fails.All(x => known(x.Substring(5))), text);
            }
            finally
            {
                Quiet.Forced = quiet;
                PlanAccess.Revoke();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // The reference tables the program ships (ValroLor/data), found above the test's folder.
        internal static string ShippedData()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "ValroLor", "data");
                if (Directory.Exists(p)) return p;
            }
            throw new DirectoryNotFoundException("ValroLor/data");
        }

        [Fact]
        public void LandedSuitePasses()
        {
            Suite("lctest", "lctest.txt", LandedTests.Run, dir =>
            {
                string data = Path.Combine(dir, "data");
                Directory.CreateDirectory(data);
                foreach (string f in Directory.GetFiles(ShippedData(), "*.tsv"))
                    File.Copy(f, Path.Combine(data, Path.GetFileName(f)));
                // kk-hs.pack is the licensed download: as the catalogue stand-in serves it.
                File.WriteAllBytes(Path.Combine(data, "kk-hs.pack"), StandIns.Pack("kk-hs.pack"));
            },
            // The built-in rate key is one of the program's hidden strings: it is not read back here.
            x => x == "the optional rate key is empty or well-formed; an explicit settings key takes precedence");
        }

        // Under Mono the suite's "screen" checks measure Windows' layout, fonts, keys and drag and drop, which
        // Mono's Windows Forms does not reproduce; every other check must pass.
        [Fact]
        public void TrackSuitePasses()
        {
            bool mono = Type.GetType("Mono.Runtime") != null;
            Suite("tktest", "tktest.txt", TrackTests.Run, null, x => mono && x.StartsWith("screen"));
        }

        [Fact]
        public void PalletSuitePasses()
        {
            Suite("paltest", "paltest.txt", PalTests.Run);
        }
    }
}
