/*
 * Support code for the tracking UI tests. CheckWindow is driven by a timer: it waits for the
 * documents window, then works through its layout, checklist, Track, Remove and file-drop
 * behaviour. Each failure goes into docBad and each measurement into docInfo, and the window is
 * closed at the end. SlipVariants and SpacingVariants are hand-written iterators that yield a code
 * as typed, then slipped or re-spaced forms of it. The small sealed classes carry shared state and
 * predicates for delegates in the tests. A holder such as SizeSlot or TabsSlot can be changed
 * after a delegate is built, and the delegate sees the new value.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace ValroLor
{
    public static partial class TrackTests
    {
        private sealed partial class DocumentsWindowCheck
        {
            /// <summary>
            /// Polls on each timer tick for the documents window. The window is found by its
            /// localized title, and the main form (main.m) is excluded in case it carries the same
            /// title.
            /// </summary>
            public void CheckWindow(object sender, EventArgs args)
            {
                // Every tick counts, found or not. After more than 150 empty polls the timer stops
                // and seen stays false, so the caller can tell the window never appeared.
                ticks++;
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != main.m && x.Text == L.T("docTitle"));
                if (f == null)
                {
                    if (ticks > 150)
                    {
                        timer.Stop();
                    }
                    return;
                }
                // The timer stops before any checks run, so a slow check cannot overlap the next
                // tick.
                timer.Stop();
                seen = true;
                try
                {
                    // The delegate is declared as null first so the lambda can call itself. It
                    // yields each child followed by all of that child's descendants, depth first.
                    Func<Control, IEnumerable<Control>> all = null;
                    all = delegate(Control c)
                    {
                        return c.Controls.Cast<Control>().SelectMany(x => new Control[1] { x }.Concat(all(x)));
                    };
                    List<Control> a = all(f).ToList();
                    // First throws if the window lacks a ListView, a ListBox or a named button.
                    // The catch below then records the exception as one error entry.
                    ListView d = a.OfType<ListView>().First();
                    ListBox e = a.OfType<ListBox>().First();
                    List<Button> btns = a.OfType<Button>().ToList();
                    Func<string, Button> get = t => btns.First(b => b.Text == L.T(t));
                    // With UseMnemonic on, an '&' in the button text becomes an Alt shortcut and
                    // is not shown, so the check fails.
                    if (get("palBtn2").UseMnemonic)
                    {
                        docBad.Add("'" + L.T("palBtn2") + "' takes an '&' as an Alt mnemonic");
                    }
                    // The two bottom-docked labels differ only by AutoEllipsis. The ellipsis label
                    // shows the Track result, and the other shows the document checklist.
                    Label label = a.OfType<Label>().First(l => l.Dock == DockStyle.Bottom && l.AutoEllipsis);
                    Label label2 = a.OfType<Label>().First(l => l.Dock == DockStyle.Bottom && !l.AutoEllipsis);
                    Pump();
                    Screen[] screens = Screen.AllScreens;
                    // A problem is recorded when the window overlaps any screen, so this check
                    // expects the window to sit off every screen.
                    if (screens.Any(s => s.Bounds.IntersectsWith(f.Bounds)))
                    {
                        docBad.Add("the window is on a screen at " + f.Bounds.ToString());
                    }
                    int width = d.Columns.Cast<ColumnHeader>().Sum(c => c.Width);
                    // Reads the list view's window style word and tests the one bit that the
                    // message below calls the sideways bar.
                    bool sideways = (GetWindowLong(d.Handle, -16) & 1048576) != 0;
                    docInfo.Add("columns " + width.ToString() + " in " + d.ClientSize.Width.ToString());
                    if (width > d.ClientSize.Width || sideways)
                    {
                        docBad.Add("file columns " + width.ToString() + " > " + d.ClientSize.Width.ToString() + (sideways ? " (sideways bar)" : ""));
                    }
                    // longName is measured in the list's own font. The list passes only if it has
                    // a horizontal scrollbar whose extent reaches that width.
                    int extent = TextRenderer.MeasureText(longName, e.Font).Width;
                    if (!e.HorizontalScrollbar || e.HorizontalExtent < extent)
                    {
                        docBad.Add("supplier list: no sideways scroll for a long name (" + e.HorizontalExtent.ToString() + " < " + extent.ToString() + ")");
                    }
                    if ((string)e.SelectedItem != "Test Supplier")
                    {
                        docBad.Add("supplier selected '" + (string)e.SelectedItem + "'");
                    }
                    List<ListViewItem> items = d.Items.Cast<ListViewItem>().ToList();
                    // Each row's Tag is cast to DossierFile. A row with another Tag throws
                    // InvalidCastException, which the catch records.
                    ListViewItem inv = items.FirstOrDefault(r => ((DossierFile)r.Tag).Name == "PI 2026-018.txt");
                    ListViewItem bl = items.FirstOrDefault(r => ((DossierFile)r.Tag).Name.StartsWith("BILL OF LADING"));
                    if (inv == null || bl == null)
                    {
                        docBad.Add(items.Count.ToString() + " files listed");
                    }
                    else
                    {
                        if (inv.Text != L.T("docT_proforma") || bl.Text != L.T("docT_bl"))
                        {
                            docBad.Add("types '" + inv.Text + "' / '" + bl.Text + "'");
                        }
                        // The checklist must tick the bill of lading, leave packing list open with
                        // non-breaking spaces inside the brackets, and use no check or cross
                        // glyphs.
                        if (!label2.Text.Contains("[x]\u00A0" + L.T("docT_bl")) || !label2.Text.Contains("[\u00A0\u00A0]\u00A0" + L.T("docT_packing")) || label2.Text.IndexOf('✔') >= 0 || label2.Text.IndexOf('✖') >= 0)
                        {
                            docBad.Add("checklist '" + label2.Text + "'");
                        }
                        foreach (string line in label2.Text.Split(new string[1] {
                            "\r\n"
                        }, StringSplitOptions.None))
                        {
                            // Each checklist line is measured against the label's width minus its
                            // padding. A line that would be clipped or wrapped is reported.
                            int wide = TextRenderer.MeasureText(line, label2.Font).Width;
                            if (wide > label2.ClientSize.Width - label2.Padding.Horizontal)
                            {
                                docBad.Add("checklist line wider than its label: '" + line + "'");
                            }
                        }
                        // For every required type, some single line must hold its whole localized
                        // name. If a name is split across lines, no line contains it.
                        if (Dossiers.Required.Any(t => !label2.Text.Split(new string[1] {
                            "\r\n"
                        }, StringSplitOptions.None).Any(ln => ln.Contains(L.T("docT_" + t)))))
                        {
                            docBad.Add("a checklist name broken over two lines: '" + label2.Text + "'");
                        }
                        // The invoice is selected, yet Track is expected to use the bill of
                        // lading. The expected text names the B/L source, then the container
                        // number and carrier literals.
                        inv.Selected = true;
                        Pump();
                        get("docTrack").PerformClick();
                        Pump();
                        string want = L.T("docTrackFromBl") + "  " + L.F("docTracked", new object[2] { "MEDUHT123456", "MSC" });
                        docInfo.Add("track: " + label.Text);
                        if (label.Text != want)
                        {
                            docBad.Add("track with the invoice selected: '" + label.Text + "' (want '" + want + "')");
                        }
                        ListViewItem order = items.FirstOrDefault(r => ((DossierFile)r.Tag).Name == "Sunon order 2.xlsx");
                        if (order == null)
                        {
                            docBad.Add("the order is not listed");
                        }
                        else
                        {
                            // Every row is deselected first, so the order is the only selection
                            // when Track runs again.
                            foreach (ListViewItem r in d.Items)
                            {
                                r.Selected = false;
                            }
                            order.Selected = true;
                            Pump();
                            // Clearing the label means a leftover result from the first click
                            // cannot pass this second check.
                            label.Text = "";
                            get("docTrack").PerformClick();
                            Pump();
                            docInfo.Add("track (order): " + label.Text);
                            if (label.Text != want)
                            {
                                docBad.Add("track with the order selected: '" + label.Text + "' (want '" + want + "')");
                            }
                            foreach (ListViewItem r in d.Items)
                            {
                                r.Selected = false;
                            }
                        }
                        // Remove in a test run must add exactly one box to Quiet.Boxes, with the
                        // removal question for this file. The file must stay in sup, and no
                        // _removed folder may appear.
                        int shown = Quiet.Boxes.Count;
                        inv.Selected = true;
                        Pump();
                        get("docRemove").PerformClick();
                        Pump();
                        bool fileKept = File.Exists(Path.Combine(sup, "PI 2026-018.txt")) && !Directory.Exists(Path.Combine(sup, "_removed"));
                        if (Quiet.Boxes.Count != shown + 1 || (Quiet.Boxes.Last() != L.F("docRemoveAsk", new object[1] { "PI 2026-018.txt" })) || !fileKept)
                        {
                            docBad.Add("remove in a test run: boxes " + (Quiet.Boxes.Count - shown).ToString() + ", file kept " + fileKept.ToString());
                        }
                        string third = Path.Combine(pl, "PACKING LIST 7.txt");
                        // A new packing list is written into pl and dropped as a file-drop list.
                        // The drop should copy it into the supplier folder sup.
                        File.WriteAllText(third, "PACKING LIST\r\nCARTONS 12\r\n");
                        DataObject dd = new DataObject();
                        System.Collections.Specialized.StringCollection paths = new System.Collections.Specialized.StringCollection();
                        paths.Add(third);
                        dd.SetFileDropList(paths);
                        int before = d.Items.Count;
                        // OnDragDrop is protected, so it is found by reflection and invoked on the
                        // list view. This raises the list's DragDrop handlers as a real drop
                        // would.
                        typeof(Control).GetMethod("OnDragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(d, new object[1] { new DragEventArgs(dd, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) });
                        int during = d.Items.Count;
                        Pump();
                        int after = d.Items.Count;
                        docInfo.Add("drop: rows " + before.ToString() + " -> " + during.ToString() + " -> " + after.ToString());
                        // The row count must not change during the call and must rise by exactly
                        // one after Pump. So the list must refresh only after the drop call
                        // returns. Example: 5 rows before, 5 during, 6 after.
                        if (during != before || after != before + 1 || !File.Exists(Path.Combine(sup, "PACKING LIST 7.txt")))
                        {
                            docBad.Add("drop on the documents list: rows " + before.ToString() + " during the drop " + during.ToString() + ", just after " + after.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    docBad.Add("error " + ex.GetType().Name + ": " + ex.Message);
                }
                finally
                {
                    // The window is closed even when a check throws, so later tests do not find it
                    // still open.
                    f.Close();
                }
            }
        }
        /// <summary>
        /// Lazy sequence of slip variants of givenBox. It yields the code itself, then five forms
        /// for each position i: the look-alike swap, the swap with the next character, the removal,
        /// "7" inserted and "X" inserted. It ends with "7" and "X" appended. Steps that cannot
        /// apply are skipped.
        /// </summary>
        private sealed class SlipVariants : IEnumerable<string>, IEnumerable, IEnumerator<string>, IEnumerator, IDisposable
        {
            private string current;
            /// <summary>
            /// -2 means not yet enumerated; 0 means ready to yield the unchanged code; -1 means
            /// running or finished. Values 1 to 8 say where MoveNext resumes.
            /// </summary>
            private int state;
            private int threadId;
            public string box;
            public string givenBox;
            public int index;
            public int pairAt;
            [System.Diagnostics.DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                SlipVariants a;
                // The object is handed out as its own enumerator only once, on the thread that
                // built it, and only while still at -2. Any other call gets a fresh instance
                // starting at state 0.
                if (Environment.CurrentManagedThreadId == threadId && state == -2)
                {
                    state = 0;
                    a = this;
                }
                else
                {
                    a = new SlipVariants(0);
                }
                // The code is copied from givenBox into box so each enumeration starts from the
                // same input.
                a.box = givenBox;
                return a;
            }
            [System.Diagnostics.DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
            bool IEnumerator.MoveNext()
            {
                // Trace for "AB": AB, BA, B, 7AB, XAB at index 0, since A has no look-alike. Then
                // A8, A, A7B, AXB at index 1, where the last character cannot be swapped. Then AB7
                // and ABX, twelve values in all.
                switch (state)
                {
                    case 0:
                        state = -1;
                        current = box;
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        index = 0;
                        return NextLetter();
                    case 2:
                        state = -1;
                        return Transposed();
                    case 3:
                        state = -1;
                        return Removed();
                    case 4:
                        state = -1;
                        // index is the position being worked on, so "7" goes in just before the
                        // character at index.
                        current = box.Insert(index, "7");
                        state = 5;
                        return true;
                    case 5:
                        state = -1;
                        current = box.Insert(index, "X");
                        state = 6;
                        return true;
                    case 6:
                        state = -1;
                        index++;
                        return NextLetter();
                    case 7:
                        state = -1;
                        current = box + "X";
                        state = 8;
                        return true;
                    case 8:
                        state = -1;
                        return false;
                    default:
                        return false;
                }
            }
            /// <summary>
            /// The pair table is read two characters at a time. XOR with 1 turns an even index into
            /// the odd one after it and back, so B at 6 becomes 8 at 7, and 0 at 1 becomes O at 0.
            /// </summary>
            private bool NextLetter()
            {
                if (index < box.Length)
                {
                    pairAt = "O0I1S5B8Z2G6".IndexOf(box[index]);
                    if (pairAt < 0)
                    {
                        return Transposed();
                    }
                    current = box.Substring(0, index) + "O0I1S5B8Z2G6"[pairAt ^ 1] + box.Substring(index + 1);
                    state = 2;
                    return true;
                }
                // When the loop ends, or at once for an empty code, the appended forms come last.
                // "" yields "", "7", "X".
                current = box + "7";
                state = 7;
                return true;
            }
            private bool Transposed()
            {
                // The last character has no right neighbour, so the swap step is skipped and
                // removal follows.
                if (index >= box.Length - 1)
                {
                    return Removed();
                }
                current = box.Substring(0, index) + box[index + 1] + box[index] + box.Substring(index + 2);
                state = 3;
                return true;
            }
            private bool Removed()
            {
                current = box.Remove(index, 1);
                state = 4;
                return true;
            }
            string IEnumerator<string>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                // Reset is not supported; a new enumeration comes from GetEnumerator.
                throw new NotSupportedException();
            }
            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            public SlipVariants(int a)
            {
                state = a;
                threadId = Environment.CurrentManagedThreadId;
            }
        }
        /// <summary>
        /// Lazy sequence of spacing variants of givenNumber. It yields the number as given, then
        /// split forms that fit its length, then the number in lower case. Example "ABCD1234567"
        /// (11): itself, "ABCD 123456 7", "ABCD 1234567", "ABCD-123456-7", "ABCD 123 4567",
        /// "abcd1234567".
        /// </summary>
        private sealed class SpacingVariants : IEnumerable<string>, IEnumerable, IEnumerator<string>, IEnumerator, IDisposable
        {
            private string current;
            private int state;
            private int threadId;
            public string n;
            public string givenNumber;
            public int length;
            [System.Diagnostics.DebuggerHidden]
            IEnumerator<string> IEnumerable<string>.GetEnumerator()
            {
                SpacingVariants a;
                // The object is reused on the first enumeration from its own thread, the same rule
                // as in SlipVariants.
                if (Environment.CurrentManagedThreadId == threadId && state == -2)
                {
                    state = 0;
                    a = this;
                }
                else
                {
                    a = new SpacingVariants(0);
                }
                a.n = givenNumber;
                return a;
            }
            [System.Diagnostics.DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator()
            {
                return ((IEnumerable<string>)this).GetEnumerator();
            }
            bool IEnumerator.MoveNext()
            {
                switch (state)
                {
                    case 0:
                        state = -1;
                        // length is taken once and decides which forms apply. Below 5 only the
                        // lower-case form follows. At 5, "ABCD5" also gives "ABCD 5". The split
                        // forms with a lone last character need 6, and the 4+3+rest form needs 8.
                        length = n.Length;
                        current = n;
                        state = 1;
                        return true;
                    case 1:
                        state = -1;
                        if (length >= 6)
                        {
                            // Splits into the first four characters, the middle, and the single
                            // last character, with spaces between.
                            current = n.Substring(0, 4) + " " + n.Substring(4, length - 5) + " " + n.Substring(length - 1);
                            state = 2;
                            return true;
                        }
                        return Spaced();
                    case 2:
                        state = -1;
                        return Spaced();
                    case 3:
                        state = -1;
                        return Dashed();
                    case 4:
                        state = -1;
                        return Grouped();
                    case 5:
                        state = -1;
                        return Lower();
                    case 6:
                        state = -1;
                        return false;
                    default:
                        return false;
                }
            }
            private bool Spaced()
            {
                if (length < 5)
                {
                    return Dashed();
                }
                current = n.Substring(0, 4) + " " + n.Substring(4);
                state = 3;
                return true;
            }
            private bool Dashed()
            {
                if (length < 6)
                {
                    return Grouped();
                }
                // The same three-way split as the spaced form, joined by dashes.
                current = n.Substring(0, 4) + "-" + n.Substring(4, length - 5) + "-" + n.Substring(length - 1);
                state = 4;
                return true;
            }
            private bool Grouped()
            {
                if (length < 8)
                {
                    return Lower();
                }
                current = n.Substring(0, 4) + " " + n.Substring(4, 3) + " " + n.Substring(7);
                state = 5;
                return true;
            }
            private bool Lower()
            {
                // The last form always runs, even for an empty number; lower-casing an already
                // lower-case number yields a repeat.
                current = n.ToLowerInvariant();
                state = 6;
                return true;
            }
            string IEnumerator<string>.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }
            void IDisposable.Dispose()
            {
            }

            object IEnumerator.Current
            {
                [System.Diagnostics.DebuggerHidden]
                get
                {
                    return current;
                }
            }
            [System.Diagnostics.DebuggerHidden]
            public SpacingVariants(int a)
            {
                state = a;
                threadId = Environment.CurrentManagedThreadId;
            }
        }
        private sealed class SpanText
        {
            public string text;
            public SpanText()
            {
            }
            /// <summary>
            /// sp is a half-open [start, end) pair within text. The cut text goes through
            /// Iso6346.Normalize.
            /// </summary>
            public string NormalizedAt(int[] sp)
            {
                return Iso6346.Normalize(text.Substring(sp[0], sp[1] - sp[0]));
            }
            public string TrimmedAt(int[] sp)
            {
                return text.Substring(sp[0], sp[1] - sp[0]).Trim();
            }
        }
        private sealed class PieceMapper
        {
            public SpanText spans;
            public List<int> map;
            public PieceMapper()
            {
            }
            /// <summary>
            /// End is exclusive, so End - 1 is the piece's last character. Both ends are translated
            /// through map, giving a range that includes From and To.
            /// </summary>
            public PieceRange<BoxText.Piece, int, int> RangeOf(BoxText.Piece p)
            {
                return new PieceRange<BoxText.Piece, int, int>(p, map[p.Start], map[p.End - 1]);
            }
        }
        private sealed class PieceAtIndex
        {
            public PieceMapper mapper;
            public SpanText spans;
            public int k;
            public PieceAtIndex()
            {
            }
            public bool Covers(PieceRange<BoxText.Piece, int, int> x)
            {
                // Both ends are inclusive, so a piece covering only position k matches.
                return x.From <= k && k <= x.To;
            }
        }
        private sealed class SpanCover
        {
            public PieceMapper mapper;
            public SpanText spans;
            public int[] sp;
            public SpanCover()
            {
            }
            public bool CoversSpan(PieceRange<BoxText.Piece, int, int> x)
            {
                // Only pieces of kind 'R' count. The range must reach from the span's first
                // character to its last, which is sp[1] - 1.
                return x.P.Kind == 'R' && x.From <= sp[0] && sp[1] - 1 <= x.To;
            }
        }
        private sealed class FieldPieceMatch
        {
            public SpanCover cover;
            public PieceMapper mapper;
            public SpanText spans;
            public string n;
            public FieldPieceMatch()
            {
            }
            public bool Matches(BoxText.Piece p)
            {
                // Needs a kind 'F' piece whose text equals n exactly, with case counted.
                return p.Kind == 'F' && p.Text == n;
            }
        }
        private sealed class ChangeCounter
        {
            public int changed;
            public ChangeCounter()
            {
            }
            public void Count(object s, EventArgs e)
            {
                // Each raise of the attached event adds one, so a test can compare counts before
                // and after an action.
                changed++;
            }
        }
        private sealed class FormAccess
        {
            /// <summary>
            /// Both delegates reach form members by name: get reads a member, and call invokes a
            /// method with its arguments.
            /// </summary>
            public Func<string, object> get;
            public Func<string, object[], object> call;
            public FormAccess()
            {
            }
            public Control ControlNamed(string nm)
            {
                return (Control)get(nm);
            }
            public void SetLanguage(int li)
            {
                // L.Cur must be set before ApplyLanguage runs, or the form would re-apply the old
                // language. Pump then lets the resulting layout finish before anything is
                // measured.
                L.Cur = li;
                call("ApplyLanguage", new object[0]);
                Pump();
            }
        }
        private sealed class LayoutProbe
        {
            public FormAccess access;
            public StringBuilder seen1;
            public StringBuilder seen2;
            public TabPage pg;
            public Panel body;
            public ImsItem it;
            public ListView inv;
            public TabControl mainT;
            public ListView trl;
            public FlowLayoutPanel prow;
            public List<Control> lists;
            public Action<Control> walk;
            public PropertyInfo dbProp;
            public LayoutProbe()
            {
            }
            public void RecordFirstKey(object s, KeyPressEventArgs e)
            {
                // Records each key's character code followed by a space, so the sequence can be
                // compared as text later.
                seen1.Append((int)e.KeyChar + " ");
            }
            public void RecordSecondKey(object s, KeyPressEventArgs e)
            {
                seen2.Append((int)e.KeyChar + " ");
            }
            public string ScrollReport()
            {
                return "body " + body.Height.ToString() + ", range " + pg.DisplayRectangle.Height.ToString() + ", visible " + pg.ClientSize.Height.ToString() + (pg.VerticalScroll.Visible ? " V" : "") + (pg.HorizontalScroll.Visible ? " H" : "");
            }
            public bool ScrollFits()
            {
                // The page fits when its scroll range covers the whole body and no horizontal bar
                // shows. The vertical bar must show exactly when the body is taller than the
                // visible area: a 900-high body in a 600-high page needs the bar, and a 500-high
                // body must not have one.
                return pg.DisplayRectangle.Height >= body.Height && !pg.HorizontalScroll.Visible && pg.VerticalScroll.Visible == (body.Height > pg.ClientSize.Height);
            }
            public void SelectItemRow()
            {
                foreach (ListViewItem r in inv.Items)
                {
                    // Every row is set, so rows whose text is not it.Number are deselected in the
                    // same pass.
                    r.Selected = (r.Text == it.Number);
                }
            }
            public int TextWidth(string s)
            {
                // The measured width in the list's font has a fixed 12 added on.
                return TextRenderer.MeasureText(s, trl.Font).Width + 12;
            }
            public bool PastRowEnd(Control c)
            {
                return c.Right > prow.ClientSize.Width;
            }
            public void CollectAll(Control c)
            {
                // Each direct child is added, then handed to walk. If walk points back here, every
                // descendant ends up in lists, parents before children.
                foreach (Control x in c.Controls)
                {
                    lists.Add(x);
                    walk(x);
                }
            }
            public bool LacksDoubleBuffer(Control c)
            {
                // A ListView counts only once its handle exists: message 4151 is sent and bit
                // 65536 of the reply is tested. A DataGridView is judged by the flag read through
                // dbProp. Other controls always pass.
                return (c is ListView && c.IsHandleCreated && (((IntPtr)SendMessage(c.Handle, 4151, IntPtr.Zero, IntPtr.Zero)).ToInt64() & 65536L) == 0L) || (c is DataGridView && !(bool)dbProp.GetValue(c, null));
            }
        }
        private sealed class SizeSlot
        {
            public Size sz;
            public SizeSlot()
            {
            }
        }
        private sealed class SizeKeyMatch
        {
            public SizeSlot size;
            public LayoutProbe layout;
            public FormAccess access;
            public int li;
            public SizeKeyMatch()
            {
            }
            public bool Matches(string x)
            {
                // Matches keys that begin with language code, "@", width, "x", height, so "xx" at
                // 1024x768 gives the prefix "xx@1024x768". Reading size.sz at call time picks up
                // later changes.
                return x.StartsWith(L.Codes[li] + "@" + size.sz.Width + "x" + size.sz.Height);
            }
        }
        private sealed class MainTabHold
        {
            public LayoutProbe layout;
            public FormAccess access;
            public bool[] heldAt;
            public MainTabHold()
            {
            }
            public void RecordHold(object s, TabControlEventArgs e)
            {
                // Each raise overwrites heldAt[0], so after several tab changes it holds only the
                // last result. It is true only if TabHold reports the tab control held and its
                // window is hidden.
                heldAt[0] = TabHold.Holding(layout.mainT) && !IsWindowVisible(layout.mainT.Handle);
            }
        }
        private sealed class LineWrapProbe
        {
            public LayoutProbe layout;
            public FormAccess access;
            public int lineTop;
            public LineWrapProbe()
            {
            }
            public bool Wrapped(Control c)
            {
                // A control counts as wrapped when its top is more than 8 pixels below lineTop.
                // This allows small vertical offsets within one line.
                return c.Top > lineTop + 8;
            }
        }
        private sealed class TabsSlot
        {
            public TabControl tabsK;
            public TabsSlot()
            {
            }
        }
        private sealed class TabHoldProbe
        {
            public TabsSlot tabs;
            public LayoutProbe layout;
            public FormAccess access;
            public bool[] heldAt;
            public TabHoldProbe()
            {
            }
            public void RecordHold(object s, TabControlEventArgs e)
            {
                // Same rule as MainTabHold, applied to whichever TabControl tabs.tabsK holds when
                // the event fires.
                heldAt[0] = TabHold.Holding(tabs.tabsK) && !IsWindowVisible(tabs.tabsK.Handle);
            }
        }
    }
}
