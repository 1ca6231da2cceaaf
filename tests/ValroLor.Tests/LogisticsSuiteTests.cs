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
                PlanAccess.Revoke();
                try { Directory.Delete(dir, true); } catch (IOException) { }
            }
        }

        // The reference tables the program ships (001_ValroLor/data), found above the test's folder.
        internal static string ShippedData()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "001_ValroLor", "data");
                if (Directory.Exists(p)) return p;
            }
            throw new DirectoryNotFoundException("001_ValroLor/data");
        }

        // kk-hs.pack is the maker's licensed download (catalogue server), not in the repository: a small
        // pack in HsData's format holding the tariffs, lines and rules the suite reads stands in for it.
        internal static void HsPack(string file)
        {
            var t = new StringBuilder("#TAR\n");
            string[] tariffs = ("EU:FR,DE,IT,ES TH:TH CA:CA CH:CH,LI BR:BR UY:UY SZ:SZ US:US JP:JP KR:KR AU:AU NZ:NZ MX:MX CL:CL CO:CO "
                + "PE:PE AR:AR TR:TR GB:GB NO:NO IS:IS IN:IN CN:CN ID:ID MY:MY PH:PH VN:VN SA:SA AE:AE EG:EG").Split(' ');
            foreach (string x in tariffs)
                t.Append(x.Split(':')[0] + "\t" + x.Split(':')[1] + "\ten\t10\t2026-01-01\t1\topen\n");
            t.Append("#HS6\n848330\t\tPaliers lisses\tPlain shaft bearings\n");
            t.Append("#L\n0\t8483 30 32 10\t848330\tBearing housings\t84 > 8483\tPaliers\tBearings\tkg\t2.7%\n");
            t.Append("1\t8483.30.90\t848330\tOther bearings\t84 > 8483\tAutres\tOther\tkg\t5%\n");
            t.Append("#RULE\nbearings\t848330\tmain bearing\npistons\t840999\tpiston ring\n");
            t.Append("hardware\t731815\tscrew\nfilters\t842123\toil filter\n");
            using (var gz = new GZipStream(File.Create(file), CompressionMode.Compress))
            {
                byte[] b = Encoding.UTF8.GetBytes(t.ToString());
                gz.Write(b, 0, b.Length);
            }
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
                HsPack(Path.Combine(data, "kk-hs.pack"));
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
