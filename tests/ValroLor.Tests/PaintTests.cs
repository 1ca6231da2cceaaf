using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // Under Mono every control has an X window of its own and shows only inside its parent's: a window made
    // while its control was not yet inside the shown main window has no parent window and never shows.
    public class PaintTests
    {
        static bool InsideNatively(Control control, Control ancestor)
        {
            var hwnd = typeof(Control).Assembly.GetType("System.Windows.Forms.Hwnd");
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            for (object w = hwnd.GetMethod("ObjectFromHandle").Invoke(null, new object[] { control.Handle }); w != null; w = hwnd.GetField("parent", flags).GetValue(w))
                if ((IntPtr)hwnd.GetField("handle", flags).GetValue(w) == ancestor.Handle) return true;
            return false;
        }

        // Purchasing: clearing a control's hover tip while the window was being laid out asked the tooltip for
        // the control's screen position, so a resize of the window before the page was first shown made the page's workspace windows with no parent.
        [Fact]
        public void PurchasingPageShowsItsWorkspace()
        {
            using (var w = new Window("paint-purchasing"))
            {
                w.Main.Size = new System.Drawing.Size(1300, 850);
                w.Pump();
                var tabs = w.Get<TabControl>("mainTabs");
                tabs.SelectedTab = w.Get<TabPage>("pgPurchasing");
                w.Pump();
                Assert.True(InsideNatively(w.Get<Button>("poNew"), tabs));
            }
        }
    }
}
