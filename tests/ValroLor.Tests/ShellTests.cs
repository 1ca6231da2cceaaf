/*
 * Drives the main window through its menus, buttons and dialogs, and checks text size, language,
 * support links, the guided tour, business backup, purchase approvals, error logging, appearance,
 * local records, employee profiles and crash-report consent. Each test builds a Window helper and
 * reaches controls by name through it. Modal and FileAnswer answer dialogs that block inside the
 * call that opens them. They do this by polling Application.OpenForms from a WinForms timer, so
 * the answering code runs on the window thread inside the dialog's own message loop. Tests that
 * change process-wide language, employee store or log folder put the old value back in finally
 * blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ValroLor.Tests
{
    // A shown main window resizes text, switches language and changes tabs through user32
    // (IsWindowVisible, WM_SETREDRAW in ReadabilityController and TabHold); under Mono the
    // stand-in in stubs/winapi answers those calls.
    public class ShellTests
    {
        // Runs act on the named modal window once open() shows it, then closes it; a failure inside
        // act is thrown after the window is gone.
        internal static void Modal(string name, Action<Form> act, Action open, Func<Form, bool> which = null)
        {
            // failure keeps any exception thrown by act, so it can be rethrown after open() has
            // returned, with its stack kept by ExceptionDispatchInfo.
            Exception failure = null;
            // done makes the handler act only once: a tick already queued when the timer stops
            // finds done set and returns.
            bool done = false;
            // WinForms timer ticks are dispatched by whichever message loop is running, including
            // the modal loop that open() enters. The handler can therefore see the dialog while
            // open() is still blocked.
            var timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                // A form matches by Name, by runtime type name or by caption, and it must be
                // visible and modal. which narrows the match further, as FileAnswer does to tell a
                // folder browser from a file dialog. When nothing matches, the tick simply waits
                // for the next one.
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => (f.Name == name || f.GetType().Name == name || f.Text == name) && f.Visible && f.Modal && (which == null || which(f)));
                if (form == null || done) return;
                // done is set and the timer stopped before act runs, because act may open nested
                // dialogs and pump messages, which would otherwise deliver more ticks to this
                // handler.
                done = true;
                timer.Stop();
                // The Close in finally ends the modal loop even when act fails, so open() returns
                // instead of waiting on the dialog.
                try { act(form); }
                catch (Exception e) { failure = e; }
                finally { form.Close(); }
            };
            // The timer must be started before open(), because open() does not return until the
            // dialog is closed.
            timer.Start();
            // Disposing the timer in finally stops the polling even when open() throws or no
            // dialog ever matched.
            try { open(); }
            finally { timer.Dispose(); }
            // If open() returns without having shown a matching modal form, done is still false
            // and the test fails with the name.
            Assert.True(done, name + " was not shown");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Answers the next file dialog the program opens with the path (under Mono a common dialog is a
        // modal DialogForm that holds its dialog in "owner").
        internal static void FileAnswer(string path, Action open)
        {
            // owner reads the DialogForm's private owner field, which holds the FileDialog or
            // FolderBrowserDialog being shown.
            Func<Form, object> owner = form => form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // The filter matches a folder browser only when path is an existing directory, and a
            // file dialog otherwise. For example, the restore test nests FileAnswer(outside, …)
            // around FileAnswer(zip, …), so the outer timer answers only the folder browser and
            // the inner one only the file dialog.
            Modal("DialogForm", form =>
            {
                // The private controls are looked up through typeof(FileDialog) and
                // typeof(FolderBrowserDialog) rather than the runtime type, because reflection
                // with NonPublic does not return private fields declared on a base class.
                var dialog = owner(form);
                var folder = dialog as FolderBrowserDialog;
                if (folder != null)
                {
                    // A folder browser gets the path as SelectedPath and then its OK button is
                    // clicked. Any other owner is treated as a FileDialog, whose file name box and
                    // open/save button are used instead.
                    folder.SelectedPath = path;
                    ((Button)typeof(FolderBrowserDialog).GetField("okButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(folder)).PerformClick();
                    return;
                }
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick();
            }, open, form => owner(form) is FolderBrowserDialog == Directory.Exists(path));
        }

        /// <summary>
        /// Reads a non-public instance field declared on the runtime type of target. When no such
        /// field is found there, GetField returns null and the GetValue call throws, which includes
        /// a private field that belongs to a base class.
        /// </summary>
        internal static object Private(object target, string name)
        {
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        /// <summary>
        /// Calls a non-public instance method by name and unwraps TargetInvocationException, so the
        /// test sees the method's own exception with its original stack.
        /// </summary>
        static void Invoke(object target, string name, params object[] args)
        {
            try { target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }

        // Raises the menu's DropDownOpening the way opening it does (Mono names the raiser OnDropDownShow).
        internal static void Opening(ToolStripDropDownItem menu)
        {
            // The first lookup that finds a method wins. If neither name exists, raise is null and
            // the Invoke below throws.
            var raise = typeof(ToolStripDropDownItem).GetMethod("OnDropDownOpening", BindingFlags.NonPublic | BindingFlags.Instance)
                ?? typeof(ToolStripDropDownItem).GetMethod("OnDropDownShow", BindingFlags.NonPublic | BindingFlags.Instance);
            raise.Invoke(menu, new object[] { EventArgs.Empty });
        }

        // The language file of test runs lies beside the workspace folders (L.BesideTestFolder);
        // the choice and the file are put back afterwards.
        static void KeepLanguage(Action body)
        {
            // current and saved are taken before body runs, so the finally block can restore both
            // the in-memory choice and the file contents.
            int current = L.Cur;
            string file = Path.Combine(Path.GetTempPath(), "ValroLor-language.txt");
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try { body(); }
            finally
            {
                L.Cur = current;
                // When no file existed before the test, any file that body wrote is deleted.
                // File.Delete does not throw when the file is absent.
                if (saved == null) File.Delete(file); else File.WriteAllText(file, saved);
            }
        }

        /// <summary>
        /// Each pass calls Window.Pump and adds 100 to waited, so the limit counts passes rather
        /// than measured time: the default 3000 allows 30 passes and 1000 allows 10. It returns
        /// quietly on timeout and leaves the failure to the caller's assertion.
        /// </summary>
        static void PumpUntil(Window w, Func<bool> done, int ms = 3000)
        {
            for (int waited = 0; !done() && waited < ms; waited += 100) w.Pump();
        }

        [Fact]
        public void TextSizeStepsAreClampedAppliedAndRemembered()
        {
            using (var w = new Window("shell-size"))
            {
                // The percent starts at ReadabilityPreference.Default, and the buttons move it in
                // steps of 10 up to a top of 150, as the asserts below trace.
                var readability = w.Get<ReadabilityController>("readability");
                Assert.Equal(ReadabilityPreference.Default, readability.Percent);
                float before = w.Main.Font.Size;
                // One press lands on 120, and that value is written straight to the stored
                // preference, which Read returns.
                Window.Press(w.Get<ToolStripButton>("readabilityPlus"));
                Assert.Equal(120, readability.Percent);
                Assert.True(w.Main.Font.Size > before, "the window font did not grow");
                Assert.Equal(120, ReadabilityPreference.Read());
                // From 120, five more steps of 10 would reach 170, but the percent stops at 150.
                for (int i = 0; i < 5; i++) Window.Press(w.Get<ToolStripButton>("readabilityPlus"));
                Assert.Equal(150, readability.Percent);
                // One step down from the top: 150 becomes 140.
                Window.Press(w.Get<ToolStripButton>("readabilityMinus"));
                Assert.Equal(140, readability.Percent);
                // Reset returns to 110, which is also the value the wheel steps below start from.
                Window.Press(w.Get<ToolStripButton>("readabilityResetButton"));
                Assert.Equal(110, readability.Percent);
                // Ctrl + two wheel notches over a window the main window owns, applied once after
                // the short delay; a window of its own keeps its wheel.
                var input = w.Get<ReadabilityInput>("readabilityInput");
                using (var owned = new Form { Owner = w.Main, ShowInTaskbar = false })
                using (var other = new Form { ShowInTaskbar = false })
                {
                    // The wheel message packs the delta in the high word of wParam and the key
                    // flags in the low word: 240 is two notches of 120, and 0x0008 is the Ctrl
                    // flag.
                    var wheel = Message.Create(owned.Handle, 0x020A, (IntPtr)((240 << 16) | 0x0008), IntPtr.Zero);
                    // A true result means the filter consumed the message, so it goes no further.
                    // The size change itself lands later, which is why PumpUntil follows.
                    Assert.True(input.PreFilterMessage(ref wheel));
                    // Two notches from 110 give 130, which is one step of 10 per notch.
                    PumpUntil(w, () => readability.Percent == 130, 1000);
                    Assert.Equal(130, readability.Percent);
                    // A wheel change is stored in the preference file, the same way a button press
                    // is.
                    Assert.Equal(130, ReadabilityPreference.Read());
                    var elsewhere = Message.Create(other.Handle, 0x020A, (IntPtr)((240 << 16) | 0x0008), IntPtr.Zero);
                    // other has no owner, so its wheel message is passed on even with Ctrl held.
                    Assert.False(input.PreFilterMessage(ref elsewhere));
                    // The wheel without Ctrl is left to the control under it.
                    var plain = Message.Create(owned.Handle, 0x020A, (IntPtr)(240 << 16), IntPtr.Zero);
                    Assert.False(input.PreFilterMessage(ref plain));
                }
            }
        }

        [Fact]
        public void WindowOpensInTheSavedLanguageAndTextSize()
        {
            // KeepLanguage restores the language choice and the language file that this test
            // overwrites.
            KeepLanguage(delegate
            {
                // saved is handed to Window as before:. It writes the language code and the stored
                // size, then reloads the language setting from the file.
                Action saved = delegate
                {
                    File.WriteAllText(L.SettingsFile(), "fr");
                    Directory.CreateDirectory(Path.GetDirectoryName(ReadabilityPreference.FileName));
                    File.WriteAllText(ReadabilityPreference.FileName, "130");
                    L.LoadSetting();
                };
                using (var w = new Window("shell-saved", before: saved))
                {
                    // Index 1 is the language that the "fr" code selects, as the French menu text
                    // confirms.
                    Assert.Equal(1, L.Cur);
                    Assert.Equal("Sauvegarde de gestion", w.Get<ToolStripMenuItem>("businessBackupMenu").Text);
                    // The Supplier Desk tab takes its caption from SupplierDeskText, so the test
                    // compares against that source rather than a fixed string.
                    Assert.Equal(SupplierDeskText.T("desk"), w.Get<TabPage>("pgSupplierDesk").Text);
                    Assert.Equal(130, w.Get<ReadabilityController>("readability").Percent);
                    var opened = new List<string>();
                    // Open is swapped for a list, so pressing the menu records the address instead
                    // of starting a browser.
                    w.Get<SupportHelpActions>("supportActions").Open = opened.Add;
                    Window.Press(w.Get<ToolStripMenuItem>("supportContact"));
                    // The contact address follows the language and includes its language segment.
                    Assert.Equal("https://www.product.example/fr/contact", opened.Single());
                }
                // A stored size out of range is brought back to 150 and junk to the default; an
                // unknown language code leaves the language as it was.
                Action odd = delegate
                {
                    File.WriteAllText(L.SettingsFile(), "xx");
                    Directory.CreateDirectory(Path.GetDirectoryName(ReadabilityPreference.FileName));
                    File.WriteAllText(ReadabilityPreference.FileName, "999");
                    L.LoadSetting();
                };
                using (var w = new Window("shell-saved2", before: odd))
                {
                    // Cur is still 1 from the first window, since "xx" matches no language.
                    Assert.Equal(1, L.Cur);
                    // The stored 999 is brought down to the top of the range, 150.
                    Assert.Equal(150, w.Get<ReadabilityController>("readability").Percent);
                    // Read is called right after the file is rewritten, so junk text is shown to
                    // map to Default without building another window.
                    File.WriteAllText(ReadabilityPreference.FileName, "big");
                    Assert.Equal(ReadabilityPreference.Default, ReadabilityPreference.Read());
                }
            });
        }

        [Fact]
        public void SupportMenuOpensThePagesOrWarns()
        {
            using (var w = new Window("shell-support"))
            {
                var opened = new List<string>();
                var actions = w.Get<SupportHelpActions>("supportActions");
                actions.Open = opened.Add;
                // The contact item sits in the drop-down of the readabilityHelp menu.
                Assert.Contains(w.Get<ToolStripMenuItem>("supportContact"), w.Get<ToolStripMenuItem>("readabilityHelp").DropDownItems.Cast<ToolStripItem>());
                Window.Press(w.Get<ToolStripMenuItem>("supportContact"));
                Window.Press(w.Get<ToolStripMenuItem>("supportTour"));
                Window.Press(w.Get<ToolStripMenuItem>("supportIllustrated"));
                // Each press adds one address, in the order of the presses.
                Assert.Equal(new[] { "https://www.product.example/contact", "https://www.product.example/tour", "https://www.product.example/guide/windows" }, opened.ToArray());
                // No browser: the user is told instead of the window failing.
                actions.Open = url => { throw new System.ComponentModel.Win32Exception(2); };
                int boxes = w.Boxes;
                Window.Press(w.Get<ToolStripMenuItem>("supportContact"));
                Assert.Equal(L.T("support.openFailed"), w.BoxesSince(boxes));
            }
        }

        [Fact]
        public void LanguageSwitchRetranslatesTheWindowAndIsRemembered()
        {
            KeepLanguage(delegate
            {
                using (var w = new Window("shell-lang"))
                {
                    var opened = new List<string>();
                    w.Get<SupportHelpActions>("supportActions").Open = opened.Add;
                    var langBox = w.Get<ComboBox>("langBox");
                    // Index 0 sets the English baseline that the five captions are read from.
                    langBox.SelectedIndex = 0;
                    // texts collects five captions, from menus, a tab and a button, so each one
                    // can be compared before and after a switch.
                    Func<string[]> texts = () => new[] { w.Get<ToolStripMenuItem>("readabilityHelp").Text, w.Get<ToolStripMenuItem>("businessBackupMenu").Text,
                        w.Get<TabPage>("pgSupplierDesk").Text, w.Get<ToolStripMenuItem>("supportContact").Text, w.Get<Button>("businessButton").Text };
                    string[] english = texts();
                    // Setting SelectedIndex alone is enough to retranslate the window.
                    langBox.SelectedIndex = 1;
                    string[] french = texts();
                    Assert.Equal(1, L.Cur);
                    Assert.Equal("Sauvegarde de gestion", french[1]);
                    Assert.Equal(SupplierDeskText.T("desk"), french[2]);
                    // Every one of the five captions must change, which catches any control left
                    // untranslated.
                    for (int i = 0; i < english.Length; i++) Assert.NotEqual(english[i], french[i]);
                    // The support pages follow the language.
                    Window.Press(w.Get<ToolStripMenuItem>("supportContact"));
                    Assert.Equal("https://www.product.example/fr/contact", opened.Last());
                    // The choice is saved and read back at the next start.
                    L.Cur = 0;
                    L.LoadSetting();
                    Assert.Equal(1, L.Cur);
                    // The bundled extra languages switch without a fault, and English comes back whole.
                    int errors = Quiet.Errors.Count;
                    langBox.SelectedIndex = 5;
                    Assert.Equal(5, L.Cur);
                    Window.Press(w.Get<ToolStripMenuItem>("supportContact"));
                    // For index 5 the contact address has no language segment, so that language
                    // uses the default pages.
                    Assert.Equal("https://www.product.example/contact", opened.Last());
                    langBox.SelectedIndex = 0;
                    // Back at index 0, every caption must equal the first English read, so no text
                    // from another language is left behind.
                    Assert.Equal(english, texts());
                    Assert.Equal(errors, Quiet.Errors.Count);
                }
            });
        }

        [Fact]
        public void GuidedTourWalksTheSupplierDeskAndClosesWhenTheLeaseEnds()
        {
            using (var w = new Window("shell-tour"))
            {
                // boxes counts the message boxes shown so far. Any box shown by the tour is quoted
                // in the failure text, and at the end none may have appeared.
                int boxes = w.Boxes;
                Window.Press(w.Get<ToolStripMenuItem>("guidedTips"));
                var tour = w.Get<SpotlightTour>("finderTour");
                Assert.True(tour != null && tour.Visible, "tour not shown: " + w.BoxesSince(boxes));
                // The chooser offers every module tab; the Supplier Desk one walks step by step
                // and ends back at the chooser.
                var tabs = ((IList)Private(tour, "tabs")).Cast<SpotlightTab>().ToList();
                Assert.Equal(w.Get<TabControl>("mainTabs").TabPages.Count, tabs.Count);
                // The desk entry is found by matching its title to the caption of the tab page.
                var desk = tabs.Single(t => t.Title == w.Get<TabPage>("pgSupplierDesk").Text);
                // Choose is private, so it is called through reflection with the chosen tab, and
                // it fills steps.
                Invoke(tour, "Choose", desk);
                var steps = (IList)Private(tour, "steps");
                Assert.True(steps != null && steps.Count > 3, "no Supplier Desk steps");
                var titles = new List<string>();
                // Next is called once per step. DoEvents before each read lets the tour update its
                // title label after the previous move. After the last Next the tour has left the
                // tab, so tab is null.
                for (int i = 0; i < steps.Count; i++)
                {
                    Application.DoEvents();
                    titles.Add(((Label)Private(tour, "title")).Text);
                    Invoke(tour, "Next");
                }
                Assert.Null(Private(tour, "tab"));
                // No step may show an empty title.
                Assert.DoesNotContain("", titles);
                Assert.Equal("", w.BoxesSince(boxes));
                // Losing the licence closes the tour.
                PlanAccess.Revoke();
                PumpUntil(w, () => tour.IsDisposed);
                Assert.True(tour.IsDisposed);
                // Once the tour is disposed, the window no longer finds a tour under that name.
                Assert.Null(w.Get<SpotlightTour>("finderTour"));
            }
        }

        [Fact]
        public void BusinessBackupSavesRestoresAndExportsTheWorkspace()
        {
            // outside is a folder beyond the workspace. It holds the archive, the restore target
            // and the export, and it is deleted at the end.
            string outside = Lease.TempDir("shell-backup-out");
            try
            {
                using (var w = new Window("shell-backup"))
                {
                    var ims = w.Get<ImsStore>("ims");
                    var rfq = (RfqStore)w.Call("Rfq");
                    // An RFQ line with a known part number gives restore and export something to
                    // look for.
                    rfq.AddLine("Cummins", "KK1004", "Water pump", 2m);
                    w.Call("RfqSave");
                    // File > Business backup offers its three actions to a workspace owner.
                    var menu = w.Get<ToolStripMenuItem>("businessBackupMenu");
                    // The menu sets the enabled state of its items when it opens, so
                    // DropDownOpening is raised by hand before they are checked.
                    Opening(menu);
                    Assert.True(w.Get<ToolStripMenuItem>("businessSave").Enabled && w.Get<ToolStripMenuItem>("businessRestore").Enabled && w.Get<ToolStripMenuItem>("businessExport").Enabled);

                    string zip = Path.Combine(outside, "backup.zip");
                    string shown = null;
                    // Save asks for the archive through a file dialog and then shows a box, whose
                    // text is compared with the path. Modal waits for that box while FileAnswer
                    // answers the dialog that comes first.
                    Modal("MessageBoxForm", box => shown = (string)Private(box, "msgbox_text"),
                        () => FileAnswer(zip, () => Window.Press(w.Get<ToolStripMenuItem>("businessSave"))));
                    Assert.Equal(zip, shown);
                    // Saving an archive inside the workspace folder is refused with an exception.
                    Assert.ThrowsAny<Exception>(() => BusinessBackup.Save(ims, Path.Combine(ims.Folder, "inside.zip")));
                    // Restore: the archive, then the parent folder, then the question (answered OK) and
                    // the result with the offer to restart (answered No).
                    var said = new List<string>();
                    // handled.Add returns true only the first time a box is seen, so each message
                    // box is answered once even while it stays visible across several ticks.
                    var handled = new HashSet<Form>();
                    // A plain timer is used here because the restore shows two boxes in turn,
                    // while Modal answers only one window.
                    using (var answer = new Timer { Interval = 50 })
                    {
                        answer.Tick += delegate
                        {
                            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible && handled.Add(f));
                            if (box == null) return;
                            // said.Count picks the answer: it is 1 at the question, so OK, and 2
                            // at the result, so No. The "&" is stripped because button captions
                            // can carry a mnemonic marker.
                            said.Add((string)Private(box, "msgbox_text"));
                            ((Button[])Private(box, "buttons")).First(b => b != null && b.Text.Replace("&", "") == (said.Count == 1 ? "OK" : "No")).PerformClick();
                        };
                        answer.Start();
                        // The restore asks for the archive first and then for the parent folder.
                        // Under FileAnswer's filter, outside, an existing folder, can only answer
                        // the folder browser, and zip can only answer the file dialog.
                        FileAnswer(outside, () => FileAnswer(zip, () => Window.Press(w.Get<ToolStripMenuItem>("businessRestore"))));
                    }
                    Assert.Equal(2, said.Count);
                    string[] result = said[1].Split(new[] { "\r\n" }, StringSplitOptions.None);
                    Assert.Contains("KK1004", File.ReadAllText(Path.Combine(result[1], "Requests", "requests.json")));
                    Assert.True(File.Exists(result[4]), said[1]);
                    // Restoring into a folder inside the workspace throws an IOException.
                    Assert.Throws<IOException>(() => BusinessBackup.Restore(ims, zip, Path.Combine(ims.Folder, "Requests")));
                    // A damaged archive restores nothing.
                    File.WriteAllBytes(Path.Combine(outside, "bad.zip"), new byte[] { 80, 75, 3, 4, 1, 2, 3 });
                    // Counting the folders before and after shows that a failed restore leaves no
                    // partial folder behind.
                    int before = Directory.GetDirectories(outside).Length;
                    Assert.ThrowsAny<Exception>(() => BusinessBackup.Restore(ims, Path.Combine(outside, "bad.zip"), outside));
                    Assert.Equal(before, Directory.GetDirectories(outside).Length);

                    string csv = Path.Combine(outside, "tables.zip");
                    // Export answers its file dialog and then shows a box, which is simply closed.
                    Modal("MessageBoxForm", box => { }, () => FileAnswer(csv, () => Window.Press(w.Get<ToolStripMenuItem>("businessExport"))));
                    // ZipText reads the exported archive as text, which must name the requests
                    // file and contain the RFQ part number.
                    string text = SupplierDeskTests.ZipText(File.ReadAllBytes(csv), ".csv");
                    Assert.Contains("Requests/requests.json", text);
                    Assert.Contains("KK1004", text);

                    // Without the stock feature the menu is closed.
                    PlanAccess.Grant(new PlanLease(60, "business", "tiers-v2", "sub_test1", new[] { "parts", "purchasing" }, 15, 10, false, 7, Lease.Device, 3));
                    Opening(menu);
                    Assert.False(w.Get<ToolStripMenuItem>("businessSave").Enabled);
                }
            }
            finally { try { Directory.Delete(outside, true); } catch (IOException) { } }
        }

        [Fact]
        public void PurchaseApprovalNeedsASecondEmployee()
        {
            using (var w = new Window("shell-approvals"))
            {
                var ims = w.Get<ImsStore>("ims");
                // The employee store is shared across the process, so the previous one is kept
                // here and put back in finally.
                var store = EmployeeAccess.Store;
                try
                {
                    // Without local employee profiles the policy cannot be switched on.
                    Modal("businessApprovalsDialog", dialog =>
                    {
                        // While no employee profiles exist, checking the box is undone at once,
                        // and the status label says why.
                        Window.Find<CheckBox>(dialog, "approvalPolicy").Checked = true;
                        Assert.False(Window.Find<CheckBox>(dialog, "approvalPolicy").Checked);
                        Assert.Contains("employee profiles", Window.Find<Label>(dialog, "approvalStatus").Text);
                    }, () => w.Press("businessApprovals"));

                    // A store in the workspace folder replaces the shared one. Bootstrap creates
                    // the first login, whose session then adds the clerk.
                    EmployeeAccess.Configure(new EmployeeStore(ims.Folder, () => 15, true));
                    EmployeeAccess.Bootstrap("boss", "Boss", "Boss-pass-2030!");
                    EmployeeAccess.Store.Add(EmployeeAccess.ActiveSession, "clerk", "Clerk", "Manager", "Clerk-pass-2030!");
                    // The item gives the order line a real item id.
                    var item = ims.AddItem("Cummins", "KK1004", "Water pump", "", 0m, 0m, 0m, 0m, "");
                    Modal("businessApprovalsDialog", dialog =>
                    {
                        Window.Find<CheckBox>(dialog, "approvalPolicy").Checked = true;
                        Assert.True(Window.Find<CheckBox>(dialog, "approvalPolicy").Checked, Window.Find<Label>(dialog, "approvalStatus").Text);
                        // Switching the policy on writes an approval-policy entry to the audit
                        // list, read here from its third column.
                        Assert.Contains("approval-policy", string.Join(" ", Window.Find<ListView>(dialog, "approvalAudit").Items.Cast<ListViewItem>().Select(i => i.SubItems[2].Text)));
                    }, () => w.Press("businessApprovals"));

                    // The clerk saves a draft order and submits it; the clerk may not approve it.
                    EmployeeAccess.Authenticate("clerk", "Clerk-pass-2030!");
                    var purchases = new PurchaseStore(ims);
                    var order = purchases.NewOrder();
                    order.Supplier = "Alpha";
                    order.Lines.Add(new PurchaseLine { ItemId = item.Id, Quantity = 2m, UnitPrice = 10m });
                    order = purchases.SaveDraft(order);
                    // poCurrent is set through reflection, so the approvals dialog submits this
                    // draft.
                    typeof(MainForm).GetField("poCurrent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Main, order);
                    // An order that is not yet approved fails RequireApproved, and the clerk may
                    // not turn the policy off.
                    Assert.Throws<UnauthorizedAccessException>(() => new BusinessApprovalStore(ims).RequireApproved(purchases.Load(order.Id)));
                    Assert.Throws<UnauthorizedAccessException>(() => new BusinessApprovalStore(ims).Configure(false));
                    Modal("businessApprovalsDialog", dialog =>
                    {
                        // Submitting adds exactly one request. Approving it under the same login
                        // is refused, with a status message.
                        Window.Press(Window.Find<Button>(dialog, "approvalSubmit"));
                        var requests = Window.Find<ListView>(dialog, "approvalRequests");
                        Assert.Equal(1, requests.Items.Count);
                        requests.Items[0].Selected = true;
                        Window.Press(Window.Find<Button>(dialog, "approvalApprove"));
                        Assert.Contains("Self-approval is refused", Window.Find<Label>(dialog, "approvalStatus").Text);
                    }, () => w.Press("businessApprovals"));

                    EmployeeAccess.Authenticate("boss", "Boss-pass-2030!");
                    Modal("businessApprovalsDialog", dialog =>
                    {
                        var requests = Window.Find<ListView>(dialog, "approvalRequests");
                        requests.Items[0].Selected = true;
                        Window.Press(Window.Find<Button>(dialog, "approvalApprove"));
                        // A second login approves the same request, after which RequireApproved
                        // passes without throwing.
                        Assert.Equal("approved", requests.Items[0].SubItems[2].Text);
                    }, () => w.Press("businessApprovals"));
                    new BusinessApprovalStore(ims).RequireApproved(purchases.Load(order.Id));
                }
                finally
                {
                    // Any failure of Logout is ignored, so that restoring the earlier store still
                    // runs.
                    try { EmployeeAccess.Logout(); } catch (Exception) { }
                    EmployeeAccess.Configure(store);
                }
            }
        }

        [Fact]
        public void ClerkSubmitFromApprovalsWindowShowsNoRefusal()
        {
            using (var w = new Window("shell-approvals-clerk"))
            {
                var ims = w.Get<ImsStore>("ims");
                var store = EmployeeAccess.Store;
                try
                {
                    EmployeeAccess.Configure(new EmployeeStore(ims.Folder, () => 15, true));
                    EmployeeAccess.Bootstrap("boss", "Boss", "Boss-pass-2030!");
                    EmployeeAccess.Store.Add(EmployeeAccess.ActiveSession, "clerk", "Clerk", "Operator", "Clerk-pass-2030!");
                    // The policy is switched on through the store directly, under the first login,
                    // before the clerk signs in.
                    new BusinessApprovalStore(ims).Configure(true);
                    var item = ims.AddItem("Cummins", "KK1004", "Water pump", "", 0m, 0m, 0m, 0m, "");

                    // A clerk, who may not read the audit history, submits a draft from the window.
                    EmployeeAccess.Authenticate("clerk", "Clerk-pass-2030!");
                    var purchases = new PurchaseStore(ims);
                    var order = purchases.NewOrder();
                    order.Supplier = "Alpha";
                    order.Lines.Add(new PurchaseLine { ItemId = item.Id, Quantity = 2m, UnitPrice = 10m });
                    order = purchases.SaveDraft(order);
                    typeof(MainForm).GetField("poCurrent", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Main, order);
                    Modal("businessApprovalsDialog", dialog =>
                    {
                        Window.Press(Window.Find<Button>(dialog, "approvalSubmit"));
                        // The status label stays empty: the submit must not report a refusal even
                        // though this role cannot read the audit history.
                        Assert.Equal("", Window.Find<Label>(dialog, "approvalStatus").Text);
                        Assert.Equal(1, Window.Find<ListView>(dialog, "approvalRequests").Items.Count);
                    }, () => w.Press("businessApprovals"));
                }
                finally
                {
                    try { EmployeeAccess.Logout(); } catch (Exception) { }
                    EmployeeAccess.Configure(store);
                }
            }
        }

        [Fact]
        public void WindowErrorIsLoggedAndAPendingCrashIsReviewed()
        {
            using (var w = new Window("shell-errors"))
            {
                string old = ErrorLog.FolderOverride;
                // Logs go to the workspace folder so the test reads its own log file. The previous
                // folder comes back in finally.
                ErrorLog.FolderOverride = Path.Combine(w.Ws, "logs");
                try
                {
                    // A fault in a window handler reaches the message loop's error event, which Main
                    // hands to the error log.
                    ErrorLog.Install();
                    // OnThreadException raises Application.ThreadException, the event that the
                    // installed logger handles, without needing a real fault in a handler.
                    Application.OnThreadException(new InvalidOperationException("boom in a handler"));
                    string log = File.ReadAllText(ErrorLog.FilePath);
                    Assert.Contains("boom in a handler", log);
                    Assert.Contains("window error", log);
                    // A crash recorded at an earlier fault is offered for review at the next start.
                    try { ImsStore.ParseNumber("not a number"); }
                    catch (Exception e) { CrashReports.Record(CrashReports.PendingPath, e); }
                    // ParseNumber throws on this text, and that exception is stored as the pending
                    // crash file.
                    Assert.True(File.Exists(CrashReports.PendingPath));
                    string summary = null;
                    // ReviewPendingCrash shows the bug report dialog. Its preview must carry the
                    // assembly version of the program, and afterwards the pending file is gone.
                    Modal("bugReportDialog", dialog => summary = Window.Find<TextBox>(dialog, "crashReportPreview").Text, () => w.Main.ReviewPendingCrash());
                    Assert.Contains(typeof(MainForm).Assembly.GetName().Version.ToString(), summary);
                    Assert.False(File.Exists(CrashReports.PendingPath));
                }
                finally { ErrorLog.FolderOverride = old; }
            }
        }

        [Fact]
        public void AppearanceMenuSwitchesTheStyleAndRemembersIt()
        {
            using (var w = new Window("shell-appearance"))
            {
                // Pressing Classic turns the appearance controller off, checks that item and
                // stores false. Pressing Website turns it back on and stores true.
                var controller = w.Get<DesktopAppearanceController>("desktopAppearance");
                Window.Press(w.Get<ToolStripMenuItem>("appearanceClassic"));
                Assert.True(!controller.Enabled && w.Get<ToolStripMenuItem>("appearanceClassic").Checked);
                Assert.False(DesktopAppearancePreference.Read());
                Window.Press(w.Get<ToolStripMenuItem>("appearanceWebsite"));
                Assert.True(controller.Enabled && w.Get<ToolStripMenuItem>("appearanceWebsite").Checked && DesktopAppearancePreference.Read());
            }
        }

        [Fact]
        public void ListTextIsViewedInFullFromItsMenu()
        {
            using (var w = new Window("shell-text"))
            {
                // The long description is the text the full-text viewer must show.
                w.Get<ImsStore>("ims").AddItem("Cummins", "3978818", "BEARING,MAIN CRANKSHAFT STANDARD SIZE", "A-12", 5200, 5, 2, 3000, "", true, "main", "");
                // Selecting the inventory tab and refreshing fills invList with the new item.
                w.Get<TabControl>("mainTabs").SelectedTab = w.Get<TabPage>("pgInv");
                w.Call("RefreshInventory");
                var list = w.Get<ListView>("invList");
                list.Items[0].Selected = true;
                var menu = list.ContextMenuStrip;
                // OnOpening is invoked directly, so the context menu prepares its items for the
                // selected row without being shown. The third item then opens the viewer.
                typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { new System.ComponentModel.CancelEventArgs() });
                ((ToolStripMenuItem)menu.Items[2]).PerformClick();
                // The viewer is not modal, so it is found with Single instead of Modal, and using
                // closes it.
                var viewer = Application.OpenForms.Cast<Form>().Single(f => f.Name == "textAccessFullText");
                using (viewer) Assert.Contains("BEARING,MAIN CRANKSHAFT STANDARD SIZE", Window.Find<TextBox>(viewer, "textAccessFullTextBody").Text);
            }
        }

        [Fact]
        public void LocalRecordsOpenFromTheActivationWindowWithoutALease()
        {
            using (var w = new Window("shell-records"))
            {
                w.Get<ImsStore>("ims").AddItem("Cummins", "3978818", "BEARING", "", 5200, 5, 2, 3000, "", true, "main", "");
                // With the lease revoked, the data can only be read through the local-records link
                // on the activation window.
                PlanAccess.Revoke();
                // The CSV goes beside the workspace folder, named after it, and is deleted in
                // finally.
                string csv = Path.Combine(w.Ws, "..", Path.GetFileName(w.Ws) + "-items.csv");
                try
                {
                    // gate.ShowDialog shows the activation form modally. Inside it the records
                    // link is clicked through OnLinkClicked, which opens LocalRecordsForm,
                    // answered by a nested Modal.
                    using (var gate = new LicenseGate.ActivationForm(LicenseGate.Opening.NotChecked, ""))
                        Modal("ActivationForm", form => Modal("LocalRecordsForm", records =>
                        {
                            var sections = Window.Find<ComboBox>(records, "recordSection");
                            // The section is picked by its file name. A search for part of the
                            // part number must then yield exactly one row.
                            sections.SelectedItem = sections.Items.Cast<LocalRecordsReader.Section>().Single(x => x.FileName == "items.tsv");
                            Window.Find<TextBox>(records, "recordSearch").Text = "3978";
                            Window.Press(Window.Find<Button>(records, "recordFind"));
                            Assert.Equal(1, Window.Find<DataGridView>(records, "recordRows").Rows.Count);
                            // csv is not an existing folder, so FileAnswer answers the file dialog
                            // of the CSV export.
                            FileAnswer(csv, () => Window.Press(Window.Find<Button>(records, "recordCsv")));
                        }, () => typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                            .Invoke(Window.Find<LinkLabel>(form, "licenseLocalRecords"), new object[] { new LinkLabelLinkClickedEventArgs(null) })), () => gate.ShowDialog());
                    // After both windows have closed, the file must hold the matching row.
                    Assert.Contains("3978818", File.ReadAllText(csv));
                }
                finally { File.Delete(csv); }
            }
        }

        // Fills an employee dialog's fields in order and saves; the save runs off the window thread
        // and closes the dialog when done.
        static void EmployeeSave(Form dialog, params string[] values)
        {
            // Values fill the dialog's text boxes in Controls order, so callers give them in that
            // order. Passing more values than there are boxes throws.
            var boxes = dialog.Controls.OfType<TextBox>().ToList();
            for (int i = 0; i < values.Length; i++) boxes[i].Text = values[i];
            Window.Press(dialog.AcceptButton);
            // The loop waits up to 1200 times 50 ms, about a minute, and pumps messages so the
            // finishing save can hide the dialog.
            for (int i = 0; i < 1200 && dialog.Visible; i++) { Application.DoEvents(); System.Threading.Thread.Sleep(50); }
        }

        [Fact]
        public void EmployeeProfilesAreEnabledAndAddedFromPlanAndFeatures()
        {
            var store = EmployeeAccess.Store;
            try
            {
                using (var w = new Window("shell-employees"))
                {
                    string rows = null;
                    // Dialogs are found by caption. Pressing Employees in Plan & features first
                    // shows the enable dialog, where the first profile is saved. The local
                    // profiles window then opens, and its Add profile button shows the dialog for
                    // the second profile.
                    Modal("Plan & features", plan => Modal("Local employee profiles", manage =>
                    {
                        Modal("Add local employee", add => EmployeeSave(add, "clerk", "Clerk", "Clerk-pass-2030!", "Clerk-pass-2030!"),
                            () => Window.Press(BusinessTests.Labelled(manage, "Add profile")));
                        rows = BusinessTests.Rows(BusinessTests.All(manage).OfType<ListView>().Single());
                    }, () => Modal("Enable local employee profiles", enable => EmployeeSave(enable, "boss", "Boss", "Boss-pass-2030!", "Boss-pass-2030!"),
                        () => Window.Press(BusinessTests.Labelled(plan, "Employees")))), () => w.Press("planFeatures"));
                    // Rows joins the list rows with "|", so both logins are expected, in this
                    // order.
                    Assert.Equal("boss|clerk", rows);
                    // Saving the enable dialog turns profiles on and signs in as the first login.
                    Assert.True(EmployeeAccess.Enabled && EmployeeAccess.Current.Login == "boss");
                }
            }
            finally
            {
                try { EmployeeAccess.Logout(); } catch (Exception) { }
                EmployeeAccess.Configure(store);
            }
        }

        [Fact]
        public void CrashSummariesAreSentOnlyWithConsent()
        {
            using (var w = new Window("shell-diag"))
            {
                // sent records each packet in place of a real send, and the callback reports
                // success.
                var sent = new List<string>();
                var diagnostics = new DesktopDiagnostics(Path.Combine(w.Ws, "diagnostics"), () => false,
                    (packet, cancel, permitted) => { lock (sent) sent.Add(packet); return Task.FromResult(true); });
                // The diagnostics object is placed into the window through reflection, so the
                // menu's settings dialog acts on it.
                typeof(MainForm).GetField("desktopDiagnostics", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(w.Main, diagnostics);
                const string summary = "Version: 1.40.7\nException: System.NullReferenceException\nMethod: ValroLor.MainForm.PartFinderSearch";
                // Without consent, the crash send returns false and nothing reaches the callback.
                Assert.False(diagnostics.SendCrash(summary, false).Result);
                Assert.Empty(sent);
                Modal("diagnosticSettings", dialog =>
                {
                    // The trial consent box is hidden here, and ticking crash consent is enough
                    // for the next send to go out.
                    Assert.False(Window.Find<CheckBox>(dialog, "trialConsent").Visible);
                    Window.Find<CheckBox>(dialog, "crashConsent").Checked = true;
                }, () => Window.Press(w.Get<ToolStripMenuItem>("diagnosticMenu")));
                Assert.True(diagnostics.SendCrash(summary, false).Result);
                // The packet carries the version from the summary, split into its parts as
                // [1,40,7].
                Assert.Equal("[1,\"crash\",true,[1,40,7],2,1]", sent.Single());
                // Withdrawn again: only the one-off direct send of the bug-report window goes out.
                Modal("diagnosticSettings", dialog => Window.Find<CheckBox>(dialog, "crashConsent").Checked = false,
                    () => Window.Press(w.Get<ToolStripMenuItem>("diagnosticMenu")));
                // Once consent is withdrawn, a send is refused again, yet DirectCrash still sends,
                // which makes two packets.
                Assert.False(diagnostics.SendCrash(summary, false).Result);
                Assert.Single(sent);
                Assert.True(w.Get<SupportHelpActions>("supportActions").DirectCrash(summary).Result);
                Assert.Equal(2, sent.Count);
                Assert.False(diagnostics.SendCrash("Exception only", true).Result);
            }
        }
    }
}
