using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // The brand catalogues and reference lists the build ships beside the exe (data/<brand>/, the embedded lists),
    // read through the jobs' own starts in a main window built as Main builds it.
    public class BrandTests : IDisposable
    {
        readonly string dir = Lease.TempDir("brands");
        readonly string oldOverride = ImsStore.Override;

        public BrandTests() { ImsStore.Override = dir; Lease.Grant(); }

        public void Dispose()
        {
            PlanAccess.Revoke();
            ImsStore.Override = oldOverride;
            try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        static object Member(MainForm form, string name)
        {
            return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void Pump(Func<bool> done, int milliseconds)
        {
            for (int waited = 0; waited < milliseconds && !done(); waited += 20) { Application.DoEvents(); System.Threading.Thread.Sleep(20); }
        }

        // J7: the brand box's choice opens the shipped catalogue; a typed number finds its part and the
        // detail pane shows it with its source. Returns the detail text. (Parts with a cross reference are not
        // shown here: Mono's DataGridView cannot add the reference row whose number cell was swapped for a link cell.)
        string FindInBrand(string brand, string number, string display)
        {
            using (var main = Lease.Track(new MainForm(Path.Combine(dir, "kk-cummins.pack"))))
            {
                main.Show();
                Pump(() => false, 300);
                ((ComboBox)Member(main, "brandBox")).SelectedItem = brand;
                var list = (ListView)Member(main, "partList");
                var details = (TextBox)Member(main, "details");
                // Mono keeps no selection in a list whose window is not made yet (the finder page is not in front).
                Assert.NotEqual(IntPtr.Zero, list.Handle);
                ((TextBox)Member(main, "partBox")).Text = number;
                Pump(() => list.Items.Count == 1 && details.Text.Contains(display), 10000);
                Assert.True(list.Items.Count == 1, ((Label)Member(main, "hint1")).Text);
                Assert.Equal(display, list.Items[0].SubItems[1].Text);
                string text = details.Text;
                main.Close();
                return text;
            }
        }

        [Fact]
        public void CaterpillarNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Caterpillar", "326-1644", "326-1644");
            Assert.Contains("Fuel filter", detail);
            Assert.Contains("Caterpillar part numbers (sample)", detail);
        }

        [Fact]
        public void BoschNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Bosch", "0986452041", "0 986 452 041");
            Assert.Contains("Oil filter", detail);
            Assert.Contains("Bosch part numbers (sample)", detail);
        }

        [Fact]
        public void PerkinsNumberIsFoundWithItsDetail()
        {
            string detail = FindInBrand("Perkins", "2654403", "2654403");
            Assert.Contains("Oil filter", detail);
            Assert.Contains("Perkins part numbers (sample)", detail);
        }
    }
}
