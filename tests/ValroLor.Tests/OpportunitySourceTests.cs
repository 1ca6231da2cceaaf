using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Smart Opportunities against the source stand-ins (stubs/services/svc_pncp.py, svc_ted.py, ...): each job
    // started from the screen's own handler, in a main window built as Main builds it, reading what the page shows.
    public class OpportunitySourceTests
    {
        static Window Open(string name)
        {
            StandIns.Use();
            var w = new Window(name);
            w.Get<TabControl>("mainTabs").SelectedTab = w.Get<TabPage>("pgOpportunities");
            w.Pump();
            return w;
        }

        // Runs a handler and waits for its background work to be shown.
        static void Run(Window w, string handler, params object[] args)
        {
            w.Call(handler, args);
            for (int i = 0; i < 600 && w.Get<bool>("oppBusy"); i++) w.Pump();
            Assert.False(w.Get<bool>("oppBusy"), handler + " did not finish");
        }

        static string[] Column(Window w, string list, int column)
        {
            return w.Get<ListView>(list).Items.Cast<ListViewItem>().Select(i => i.SubItems[column].Text).ToArray();
        }

        static string Status(Window w) { return w.Get<Label>("oppStatus").Text; }

        // Under Mono every control has an X window of its own; it shows only inside its parent's. A window
        // made for the page while the main window was still being put together has no parent and never shows.
        static IntPtr NativeParent(Control control)
        {
            var hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            object parent = hwnd.GetField("parent", flags).GetValue(hwnd.GetMethod("ObjectFromHandle").Invoke(null, new object[] { control.Handle }));
            return parent == null ? IntPtr.Zero : (IntPtr)hwnd.GetField("handle", flags).GetValue(parent);
        }

        // Brazil PNCP open proposals for one state, then the exact record with its items and
        // documents, then the text of its PDF edital.
        [Fact]
        public void PncpSearchDetailsAndDocument()
        {
            using (var w = Open("opp-pncp"))
            {
                Assert.Equal(w.Get<TabControl>("mainTabs").Handle, NativeParent(w.Get<TabPage>("pgOpportunities")));
                w.Get<DateTimePicker>("oppTo").Value = DateTime.Today.AddDays(30);
                w.Get<TextBox>("oppState").Text = "sp";
                Run(w, "OpportunitySearch");
                // SP only, closing within the 30 days asked: the notice closing later and the MG one are left out.
                Assert.Equal(new[] { "Prefeitura Municipal de Campinas" }, Column(w, "oppResults", 0));
                Assert.Contains("filtros de oleo", Column(w, "oppResults", 1)[0]);
                w.Get<ListView>("oppResults").Items[0].Selected = true;
                Run(w, "OpportunityVerify");
                string details = w.Get<TextBox>("oppDetails").Text;
                Assert.Contains("Filtro de oleo lubrificante original Cummins LF3000", details);
                Assert.Contains("Quantity: 80 UN", details);
                var documents = w.Get<ComboBox>("oppDocuments");
                documents.SelectedIndex = documents.Items.Cast<object>().ToList().FindIndex(d => d.ToString().Contains("Edital do pregao"));
                Run(w, "OpportunityReadDocument");
                Assert.Contains("] Item 1 filtro de oleo LF3000 - 120 unidades", w.Get<TextBox>("oppDetails").Text);
            }
        }

        // Brazil Comex Stat: the annual file of the year asked, summed for the NCM and months asked.
        [Fact]
        public void ComexDownloadShowsTheScopeAsked()
        {
            using (var w = Open("opp-comex"))
            {
                w.Get<TabControl>("oppViews").SelectedIndex = 2;
                w.Get<NumericUpDown>("oppYear").Value = 2025;
                w.Get<NumericUpDown>("oppMonthFrom").Value = 1;
                w.Get<NumericUpDown>("oppMonthTo").Value = 2;
                w.Get<TextBox>("oppNcm").Text = "842123";
                w.Get<TextBox>("oppPartner").Text = "249";
                Run(w, "OpportunityLoadMarket", false);
                var rows = w.Get<ListView>("oppMarketResults").Items.Cast<ListViewItem>().Select(i => i.SubItems[0].Text + " " + i.SubItems[1].Text + " " + i.SubItems[6].Text).ToArray();
                Assert.Equal(new[] { "2025-01 84212300 22,850.00", "2025-02 84212300 12,300.00" }, rows);
            }
        }

        // Europe TED competition notices for one buyer country and the keywords asked.
        [Fact]
        public void TedSearchShowsTheFilteredNotices()
        {
            using (var w = Open("opp-ted"))
            {
                w.Get<ComboBox>("oppRegion").SelectedIndex = 1;
                w.Get<DateTimePicker>("oppFrom").Value = DateTime.Today.AddDays(-30);
                w.Get<DateTimePicker>("oppTo").Value = DateTime.Today;
                w.Get<TextBox>("oppTedCountry").Text = "DEU";
                w.Get<TextBox>("oppTedKeywords").Text = "diesel filters";
                Run(w, "OpportunitySearch");
                var sources = Column(w, "oppResults", 6);
                Assert.True(sources.Length == 1 && sources[0].StartsWith("TED · 712345-2026 · "), Status(w));
                Assert.Equal("Supply of engine spare parts and filters for municipal vehicles", Column(w, "oppResults", 1)[0]);
            }
        }

        // Europe Eurostat Comext: the cells of the reporter, partner, product and months asked; an
        // unpublished month stays missing.
        [Fact]
        public void EurostatDownloadShowsTheScopeAsked()
        {
            using (var w = Open("opp-eurostat"))
            {
                w.Get<ComboBox>("oppRegion").SelectedIndex = 1;
                w.Get<NumericUpDown>("oppEuroYear").Value = 2025;
                w.Get<NumericUpDown>("oppEuroFrom").Value = 1;
                w.Get<NumericUpDown>("oppEuroTo").Value = 2;
                w.Get<ComboBox>("oppEuroReporter").Text = "DE";
                w.Get<TextBox>("oppEuroPartner").Text = "CN";
                w.Get<TextBox>("oppEuroProduct").Text = "842123";
                Run(w, "OpportunityLoadEurostat");
                var rows = w.Get<ListView>("oppEuroResults").Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text + " " + i.SubItems[4].Text + " " + i.SubItems[5].Text).ToArray();
                Assert.Equal(new[] { "2025-01 QUANTITY_IN_100KG 260", "2025-01 SUPPLEMENTARY_QUANTITY 22000", "2025-01 VALUE_IN_EUROS 310000",
                    "2025-02 QUANTITY_IN_100KG missing / unavailable", "2025-02 SUPPLEMENTARY_QUANTITY missing / unavailable", "2025-02 VALUE_IN_EUROS missing / unavailable" }, rows);
            }
        }

        // The US source keys where the US source keys dialog keeps them (the user's local data folder,
        // here a folder of the test's own), then the body run with them.
        static void WithUsKeys(Action body)
        {
            string dir = Lease.TempDir("us-keys"), old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
                Lease.Grant();
                new OpportunityUsCredentialStore().Save("SAM-KEY-1", "CENSUS-KEY-1", false, false);
                body();
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); System.IO.Directory.Delete(dir, true); }
        }

        // US SAM.gov competition notices for the types, state and title words asked.
        [Fact]
        public void SamSearchShowsTheFilteredNotices()
        {
            WithUsKeys(delegate
            {
                using (var w = Open("opp-sam"))
                {
                    w.Get<ComboBox>("oppRegion").SelectedIndex = 2;
                    w.Get<DateTimePicker>("oppFrom").Value = DateTime.Today.AddDays(-30);
                    w.Get<DateTimePicker>("oppTo").Value = DateTime.Today;
                    w.Get<TextBox>("oppSamState").Text = "VA";
                    w.Get<TextBox>("oppSamTitle").Text = "filters";
                    Run(w, "OpportunitySearch");
                    Assert.Equal(new[] { "Diesel engine oil filters for fleet maintenance" }, Column(w, "oppResults", 1));
                    Assert.StartsWith("SAM · 8b2c4d6e8f0a4b1c9d2e3f4a5b6c7d81 · ", Column(w, "oppResults", 6)[0]);
                }
            });
        }

        // US Census monthly imports for the commodity, partner and months asked; a month without a
        // record stays unavailable.
        [Fact]
        public void CensusDownloadShowsTheScopeAsked()
        {
            WithUsKeys(delegate
            {
                using (var w = Open("opp-census"))
                {
                    w.Get<ComboBox>("oppRegion").SelectedIndex = 2;
                    w.Get<TabControl>("oppViews").SelectedIndex = 2;
                    w.Get<NumericUpDown>("oppCensusYear").Value = 2025;
                    w.Get<NumericUpDown>("oppCensusFrom").Value = 1;
                    w.Get<NumericUpDown>("oppCensusTo").Value = 3;
                    w.Get<TextBox>("oppCensusProduct").Text = "842123";
                    w.Get<ComboBox>("oppCensusPartner").Text = "5700";
                    Run(w, "OpportunityLoadCensus");
                    var rows = w.Get<ListView>("oppCensusResults").Items.Cast<ListViewItem>().Where(i => i.SubItems[3].Text == "GEN / GEN_VAL_MO").Select(i => i.SubItems[0].Text + " " + i.SubItems[4].Text).ToArray();
                    Assert.True(rows.SequenceEqual(new[] { "2025-01 14820300", "2025-02 missing / unavailable", "2025-03 13877000" }), Status(w) + string.Join(",", rows));
                }
            });
        }

        // Each national source (in the order of the source list) searched for the last 30 days and
        // a keyword shows the one open notice its stand-in holds for them.
        [Fact]
        public void NationalSourcesShowTheFilteredNotices()
        {
            var expected = new[] {
                "filters|Supply of diesel engine filters for highways fleet", "filtres|Fourniture de filtres pour moteurs diesel de la flotte communale",
                "filters|Supply and delivery of engine filters for municipal trucks", "filtros|Suministro de filtros para maquinaria amarilla",
                "filtros|Adquisicion de filtros para vehiculos de la intendencia", "filters|Filters for diesel engines of municipal buses",
                "filters|Engine filters for fleet vehicles", "filters|Supply of diesel engine spare parts and filters",
                "filtros|Adquisicion de filtros para maquinaria vial", "filtros|Suministro de filtros para vehiculos del servicio de limpieza" };
            using (var w = Open("opp-national"))
            {
                w.Get<ComboBox>("oppRegion").SelectedIndex = 3;
                var failures = new System.Collections.Generic.List<string>();
                for (int i = 0; i < expected.Length; i++)
                {
                    w.Get<ComboBox>("oppNationalSource").SelectedIndex = i;
                    // SERCOP searches one calendar year.
                    DateTime from = DateTime.Today.AddDays(-30);
                    w.Get<DateTimePicker>("oppFrom").Value = i == 8 && from.Year < DateTime.Today.Year ? new DateTime(DateTime.Today.Year, 1, 1) : from;
                    w.Get<DateTimePicker>("oppTo").Value = DateTime.Today;
                    w.Get<TextBox>("oppNationalKeywords").Text = expected[i].Split('|')[0];
                    Run(w, "OpportunitySearch");
                    string shown = string.Join(" / ", Column(w, "oppResults", 1));
                    if (shown != expected[i].Split('|')[1]) failures.Add(w.Get<ComboBox>("oppNationalSource").Text + ": " + shown + " · " + Status(w));
                }
                Assert.Empty(failures);
            }
        }

        // SERCOP: a first page whose exact record cannot be read fails the search instead of
        // returning an empty partial report.
        [Fact]
        public void SercopFirstPageRecordFailureFailsTheSearch()
        {
            Lease.Grant();
            var source = new OpportunityEcuadorSource((url, cancel) => {
                if (url.Contains("search_ocds")) return "{\"page\":1,\"pages\":1,\"total\":1,\"data\":[{\"ocid\":\"ocds-5wno2w-1\"}]}";
                throw new System.Net.WebException("record unavailable");
            });
            var query = new OpportunityNationalQuery { Source = "ec-sercop", From = new DateTime(2025, 3, 1), To = new DateTime(2025, 3, 31), Keywords = "filtros" };
            Assert.Throws<System.Net.WebException>(() => source.Search(query, null, null));
        }
    }
}
