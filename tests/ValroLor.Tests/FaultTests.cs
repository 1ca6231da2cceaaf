using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The faults found by running the jobs from the main window, each through the job's own start.
    public class FaultTests
    {
        static void Pump(Func<bool> done, int ms)
        {
            for (int waited = 0; waited < ms && !done(); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        // The main window with FinderTests' Cummins pack loaded behind the lease.
        static Window Finder(string name)
        {
            var w = new Window(name, false, () => File.WriteAllBytes(Path.Combine(ImsStore.Override, "kk-cummins.pack"),
                FinderTests.Gzip(Encoding.UTF8.GetBytes(FinderTests.PackText))));
            Pump(() => w.Get<Data>("data") != null || w.Get<bool>("catalogueLoadFailed"), 10000);
            if (w.Get<Data>("data") == null)
            {
                // Data.Load stamps the pack with kernel32 (not on Mono): hand the loader's completion the same pack.
                typeof(MainForm).GetField("pendingFinderData", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Main, FinderTests.Pack());
                w.Call("PublishFinderCatalogue");
            }
            return w;
        }

        static ListView Search(Window w, string text)
        {
            var list = w.Get<ListView>("partList");
            w.Get<TextBox>("partBox").Text = text;
            Pump(() => list.Items.Count > 0 && list.Items[0].SubItems[1].Text == text, 3000);
            return list;
        }

        // Issue 16 items 4 and 5: a hit without a Cummins twin shows itself, and a part with a resolved
        // cross reference shows its reference grid and leaves the search running.
        [Fact]
        public void FinderShowsTheHitItselfAndItsResolvedReferences()
        {
            using (var w = Finder("fault-finder"))
            {
                Search(w, "FF5052");
                Assert.StartsWith("Fleetguard  FF5052", w.Get<TextBox>("details").Text);
                var link = Assert.IsType<DataGridViewLinkCell>(w.Get<DataGridView>("finderReferenceGrid").Rows[0].Cells[1]);
                Assert.Equal("3908120", link.Value);
                Assert.Equal("3908121", Search(w, "3908121").Items[0].SubItems[1].Text);
            }
        }

        // Issue 20 item 5: Machine tab > Find applications keeps only the parts whose recorded serial range
        // holds the typed serial (the DEUTZ bundle records 10000000-19999999 for 04123457).
        [Fact]
        public void FindApplicationsHonoursTheTypedSerial()
        {
            using (var w = new Window("fault-serial", false, () => DeutzCatalog.Load(DeutzCatalog.DefaultDirectory)
                .ImportBundle(FinderTests.DeutzBundle(ImsStore.Override, "deutz-bundle"), false)))
            {
                w.Get<ComboBox>("brandBox").SelectedItem = "DEUTZ";
                Pump(() => w.Get<BrandFinderSession>("finderCatalogSession") != null, 10000);
                var results = w.Get<ListView>("catalogueApplicationResults");
                var serial = w.Get<TextBox>("catalogueEngineSerial");
                serial.Text = "15000000";
                Window.Press(w.Get<Button>("catalogueFindApplications"));
                Console.WriteLine("APPS: " + string.Join(",", results.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text)));
                Assert.Equal(1, results.Items.Count);
                serial.Text = "25000000";
                Window.Press(w.Get<Button>("catalogueFindApplications"));
                Assert.Equal(0, results.Items.Count);
            }
        }
    }
}
