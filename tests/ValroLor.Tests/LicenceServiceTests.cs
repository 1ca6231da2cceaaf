using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The licence, catalogue, update and diagnostics jobs against the stand-ins (stubs/services), started as the
    // README starts them and reached through the program's one setting.
    public class LicenceServiceTests : IDisposable
    {
        readonly string dir = Lease.TempDir("licence-service");
        readonly string oldOverride = ImsStore.Override;
        static readonly FieldInfo CurrentKey = typeof(LicenseGate).GetField("currentKey", BindingFlags.NonPublic | BindingFlags.Static);

        public LicenceServiceTests() { StandIns.Use(); ImsStore.Override = Path.Combine(dir, "ws"); Directory.CreateDirectory(ImsStore.Override); }

        public void Dispose()
        {
            PlanAccess.Revoke();
            CurrentKey.SetValue(null, "");
            LicenseGate.KeyFileOverride = null;
            ImsStore.Override = oldOverride;
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        // Runs each step on the shown window of type T once it is idle, one step a tick until the step returns true,
        // then closes it; open() is what shows the window.
        static void OnWindow<T>(Action open, params Func<T, bool>[] steps) where T : Form
        {
            int step = 0, ticks = 0;
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null || (bool)(typeof(T).GetProperty(typeof(T) == typeof(CatalogueDownloadForm) ? "Busy" : "Checking",
                    BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form))) return;
                if (step < steps.Length && ticks++ < 400) { if (steps[step](form)) step++; return; }
                form.Close();
            };
            timer.Start();
            try { open(); }
            finally { timer.Dispose(); }
            Assert.Equal(steps.Length, step);
        }

        static int Main()
        {
            return (int)typeof(MainForm).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        // A first start offers the trial: the licence service refuses it and a typed key, and closing the window
        // ends Main with 1.
        [Fact]
        public void ActivationWindowShowsTheServiceRefusalsAndMainExitsWithOne()
        {
            LicenseGate.KeyFileOverride = Path.Combine(dir, "licence", "subscription.key");
            int language = L.Cur;
            string trial = null, key = null;
            int exit = 0;
            try
            {
                OnWindow<LicenseGate.ActivationForm>(() => exit = Main(),
                    f => { Assert.True(f.OffersTrial); f.TrialButton.PerformClick(); return true; },
                    f => { trial = f.StatusText; f.KeyBox.Text = "KK1.sub_1QxYz0123456789"; f.VerifyButton.PerformClick(); return true; },
                    f => { key = f.StatusText; return true; });
            }
            finally { L.Cur = language; }
            Assert.Equal(TrialStart.FailureText("TRIAL_USED"), trial);
            Assert.Equal(LicenseGate.FailureText("KEY_UNKNOWN"), key);
            Assert.Equal(1, exit);
            Assert.False(PlanAccess.IsActive);
            Assert.False(File.Exists(LicenseGate.KeyFileOverride));
        }

        // The open main window renews its lease with the licence service; the refusal locks it with the reason.
        [Fact]
        public void RefusedLeaseRenewalLocksTheMainWindow()
        {
            CurrentKey.SetValue(null, "KK1.sub_test1");
            PlanAccess.Grant(new PlanLease(2, "business", "tiers-v2", "sub_test1", Lease.All, 15, 10, false, 7, LicenseDeviceIdentity.Id, 3));
            string shown = null;
            using (var main = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack"))))
            {
                LicenseGate.Watch(main);
                OnWindow<LicenseGate.ActivationForm>(() =>
                {
                    main.Show();
                    for (int i = 0; i < 200 && shown == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                }, f => { shown = f.StatusText; Assert.False(f.ControlBox); Assert.False(PlanAccess.IsActive); return true; });
            }
            Assert.Equal(LicenseGate.FailureText("KEY_UNKNOWN"), shown);
        }

        // Main's catalogue offer downloads the packs the licence includes into data beside the exe; the finder then
        // finds a part of the downloaded Cummins pack by its number.
        [Fact]
        public void OfferMissingDownloadsThePacksAndTheFinderSearchesThem()
        {
            Lease.Grant();
            CurrentKey.SetValue(null, "KK1.sub_test1");
            string exe = Path.Combine(dir, "exe"), data = Path.Combine(exe, "data");
            OnWindow<CatalogueDownloadForm>(() => Assert.True(CatalogueDownload.OfferMissing(exe)),
                f => { if (f.Stage == "ready") f.DownloadButton.PerformClick(); return f.Stage != "checking"; });
            Assert.True(File.Exists(Path.Combine(data, "kk-cummins.pack")));
            Assert.True(File.Exists(Path.Combine(data, "kk-hs.pack")));
            using (var hyundai = HyundaiCatalog.Load(Path.Combine(data, "hyundai")))
                Assert.Equal("Fuel hose", hyundai.Search("11LB-20310", "HYUNDAI", false, 10).Single().Name);
            using (var claims = VerifiedReplacementClaims.Load(Path.Combine(data, "verified-replacements")))
                Assert.Contains("11N6-90710", claims.Describe(BrandCatalogRules.IdFor("HYUNDAI", "11N6-90700")));
            using (var main = Lease.Track(new MainForm(Path.Combine(data, "kk-cummins.pack"))))
            {
                main.Show();
                Func<string, object> member = name => typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
                for (int i = 0; i < 200 && member("data") == null; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
                var list = (ListView)member("partList");
                ((TextBox)member("partBox")).Text = "3908121";
                for (int i = 0; i < 100 && list.Items.Count == 0; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(30); }
                Assert.Equal("3908121", list.Items[0].SubItems[1].Text);
                Assert.Contains("Fuel filter head", ((TextBox)member("details")).Text);
                main.Close();
            }
        }

        // A second start with automatic download saved: the offer asks the connection's cost, which off Windows has
        // no COM to answer, so it waits for the user instead of downloading, and the process lives on.
        [Fact]
        public void OfferMissingWithAutomaticDownloadSavedWaitsForTheUser()
        {
            Lease.Grant();
            CurrentKey.SetValue(null, "KK1.sub_test1");
            CatalogueTransfers.Automatic = true;
            string exe = Path.Combine(dir, "exe");
            OnWindow<CatalogueDownloadForm>(() => Assert.True(CatalogueDownload.OfferMissing(exe)), f => f.Stage == "ready");
            Assert.False(Directory.Exists(Path.Combine(exe, "data")) && Directory.GetFiles(Path.Combine(exe, "data"), "*.pack").Length > 0);
        }

        // The footer shows the newest release the update service lists and opens its download page.
        [Fact]
        public void UpdateFooterShowsTheNewestReleaseOfTheService()
        {
            using (var w = new Window("licence-update"))
            {
                var footer = w.Get<LinkLabel>("applicationUpdateFooter");
                for (int i = 0; i < 100 && !footer.Text.Contains("1.40.7.0"); i++) w.Pump();
                Assert.Contains("Version 1.40.7.0 is available", footer.Text);
                Assert.True(footer.LinkArea.Length > 0);
            }
            // Only a release with a version and an https download page is one.
            Version latest; string url;
            Assert.True(ApplicationUpdateMonitor.Read("{\"version\":\"1.39.9.0\",\"url\":\"https://brivador.example/d\"}", out latest, out url));
            Assert.False(ApplicationUpdateMonitor.Read("{\"version\":\"2.0\",\"url\":\"http://evil.example/d\"}", out latest, out url));
            Assert.False(ApplicationUpdateMonitor.Read("<html>", out latest, out url));
        }

        // The bug-report window's direct crash send reaches the diagnostics service, which keeps the packet.
        [Fact]
        public void DirectCrashSendIsKeptByTheDiagnosticsService()
        {
            using (var w = new Window("licence-crash"))
            {
                const string summary = "Version: 1.40.7\nException: System.NullReferenceException\nMethod: ValroLor.MainForm.PartFinderSearch";
                var sent = w.Get<SupportHelpActions>("supportActions").DirectCrash(summary);
                for (int i = 0; i < 200 && !sent.IsCompleted; i++) w.Pump();
                Assert.True(sent.Result);
            }
            using (var web = new WebClient())
                Assert.Contains("[1,\"crash\",true,[1,40,7],2,1]", web.DownloadString(StandIns.Origin + "/diagnostics/api/desktop/diagnostics"));
        }
    }
}
