using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor {
 // A dark borderless window that shows a hotel's photos large, with the hotel name, the current photo's number and buttons to page through the photos or close the window. A message over the picture tells when a photo is loading, could not be loaded or is missing.
 internal sealed class FairHotelPhotoViewer :Form {
  readonly List<string> photos;
  readonly PictureBox picture;
  readonly Label title;
  readonly Label number;
  readonly Label message;
  readonly Panel bar;
  internal readonly Button PreviousButton;
  internal readonly Button NextButton;
  internal readonly Button CloseButton;
  // Which picture the window is on.
  int index;
  // Each request for a picture carries its own number: a picture that is still loading when the user has moved on must not be shown, and is disposed when it arrives.
  volatile int generation;
  volatile bool finished;
  bool loading;
  bool failed;
  bool arranging;
  // Whether a click that reached a control began there; the form closes only when the whole click did.
  bool pressed;
  // When the window was shown. A press within the system's double-click time after that does not count, so the click that opened the window cannot close it.
  int shownAt = Environment.TickCount;

  // A read-only view of the window, for the tests.
  internal int Index { get { return index; } }
  internal int Count { get { return photos.Count; } }
  internal string Url { get { return index < photos.Count ? photos[index] : null; } }
  internal Image Photo { get { return picture.Image; } }
  internal bool Loading { get { return loading; } }
  internal string NumberText { get { return number.Text; } }
  internal string MessageText { get { return message.Visible ? message.Text : ""; } }
  internal PictureBox Picture { get { return picture; } }
  // Given the url and the picture on screen when the window closes; returns true when it keeps the picture instead of having it disposed.
  internal Func<string, Image, bool> HandBack;

  internal FairHotelPhotoViewer(string hotelName, IList<string> urls, int start, Image first, Font font, Control near) {
   photos = new List<string>(urls ?? new string[0]);
   // The start index is clamped into the list; with no photos it is 0, and Url then returns null.
   index = photos.Count == 0 ? 0 : Math.Max(0, Math.Min(photos.Count - 1, start));
   bool contrast = SystemInformation.HighContrast;
   Color background = contrast ? SystemColors.Window : Color.FromArgb(24, 28, 26);
   Color text = contrast ? SystemColors.WindowText : Color.White;
   Name = "hotelPhotoViewer";
   Text = hotelName ?? "";
   AccessibleName = Text;
   FormBorderStyle = FormBorderStyle.None;
   ShowInTaskbar = false;
   ShowIcon = false;
   ControlBox = false;
   // Escape reaches the form even while a button has the focus.
   KeyPreview = true;
   StartPosition = FormStartPosition.Manual;
   AutoScaleMode = AutoScaleMode.None;
   BackColor = background;
   ForeColor = text;
   if (font != null)
    Font = font;
   title = new Label { Name = "hotelPhotoViewerTitle", Dock = DockStyle.Top, AutoSize = false, AutoEllipsis = true, UseMnemonic = false, Text = Text, ForeColor = text, BackColor = background, Padding = new Padding(12, 8, 12, 0), TextAlign = ContentAlignment.MiddleLeft };
   picture = new PictureBox { Name = "hotelPhotoLarge", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = background, Margin = Padding.Empty };
   message = new Label { Name = "hotelPhotoViewerMessage", AutoSize = true, UseMnemonic = false, ForeColor = text, BackColor = background, TextAlign = ContentAlignment.MiddleCenter, Visible = false };
   picture.Controls.Add(message);
   bar = new Panel { Name = "hotelPhotoViewerBar", Dock = DockStyle.Bottom, BackColor = background };
   PreviousButton = BarButton("hotelPreviousPhoto");
   NextButton = BarButton("hotelNextPhoto");
   CloseButton = BarButton("hotelPhotoClose");
   number = new Label { Name = "hotelPhotoNumber", AutoSize = false, UseMnemonic = false, ForeColor = text, BackColor = background, TextAlign = ContentAlignment.MiddleCenter };
   TextAccessController.Content(number);
   bar.Controls.Add(PreviousButton);
   bar.Controls.Add(number);
   bar.Controls.Add(NextButton);
   bar.Controls.Add(CloseButton);
   Controls.Add(picture);
   Controls.Add(bar);
   Controls.Add(title);
   CancelButton = CloseButton;
   TextAccessController.SetHelp(PreviousButton, L.T("hotelPhotoArrowsHint"));
   TextAccessController.SetHelp(NextButton, L.T("hotelPhotoArrowsHint"));
   TextAccessController.SetHelp(CloseButton, L.T("hotelPhotoCloseHint"));
   PreviousButton.Click += (sender, e) => Step(-1);
   NextButton.Click += (sender, e) => Step(1);
   CloseButton.Click += (sender, e) => Close();
   // A click on the title, the message, or the picture away from the photo closes it.
   foreach (Control surface in new Control[] { picture, title, message })
    surface.MouseDown += (sender, e) => Press(e);
   // A click on the photo itself keeps the window open; only a click on the bare area around it
   // closes it.
   picture.MouseUp += (sender, e) => { if (Released(e) && !PhotoBounds().Contains(e.Location)) Close(); };
   title.MouseUp += (sender, e) => { if (Released(e)) Close(); };
   message.MouseUp += (sender, e) => { if (Released(e)) Close(); };
   bar.Layout += (sender, e) => ArrangeBar();
   picture.Resize += (sender, e) => PlaceMessage();
   Place(near);
   ShowPhoto(first);
  }

  // The key names the button's text and is kept in its tag.
  Button BarButton(string key) {
   return new Button { Name = "hotelPhotoViewer_" + key, Tag = key, Text = L.T(key), AutoSize = false, Padding = new Padding(10, 3, 10, 3), UseMnemonic = false, ForeColor = SystemColors.ControlText, BackColor = SystemColors.Control, UseVisualStyleBackColor = true, TabStop = true };
  }

  // Centred on the screen of the control it was opened from; when that control is on no screen, just below and right of it.
  void Place(Control near) {
   Rectangle anchor = near == null || near.IsDisposed ? Rectangle.Empty : near.RectangleToScreen(near.ClientRectangle);
   // A control that lies on no screen gets a window placed next to it instead of centred on its
   // screen.
   bool onScreen = near != null && Screen.AllScreens.Any(s => s.Bounds.IntersectsWith(anchor));
   Rectangle screen = (near == null ? Screen.PrimaryScreen : Screen.FromRectangle(anchor)).WorkingArea;
   // The window takes nine tenths of the working area, and no less than 320 by 240.
   Size size = new Size(Math.Max(320, screen.Width * 9 / 10), Math.Max(240, screen.Height * 9 / 10));
   Bounds = onScreen ? new Rectangle(screen.Left + (screen.Width - size.Width) / 2, screen.Top + (screen.Height - size.Height) / 2, size.Width, size.Height) : new Rectangle(anchor.Left + 20, anchor.Top + 20, size.Width, size.Height);
  }

  // The top strip holds the title, on its own line, for any font; the picture and the bar move with it.
  protected override void OnLayout(LayoutEventArgs levent) {
   if (title != null) {
    // The height of "Ag" covers both the tallest and the lowest letters of the font.
    int glyphs = TextRenderer.MeasureText("Ag", Font).Height;
    int lines = glyphs + title.Padding.Vertical + 8;
    if (title.Height != lines)
     title.Height = lines;
   }
   // The title height is set before the base layout so docking places the picture and bar below
   // it.
   base.OnLayout(levent);
  }

  // The form keeps its size when its own font changes, so the arrangements that read the font are redone to fit it.
  protected override void OnFontChanged(EventArgs e) {
   base.OnFontChanged(e);
   if (bar != null) {
    ArrangeBar();
    PlaceMessage();
   }
   PerformLayout();
  }

  // Page back, number, page forward, centred, and the close button at the right. Each button takes the width its words need; when there is no room the block moves left, and the close button is never put over the others.
  void ArrangeBar() {
   // Setting the bounds and height below raises the bar's layout again, which calls back into this
   // method; the flag stops that loop.
   if (arranging || bar == null || bar.IsDisposed)
    return;
   arranging = true;
   try {
    int gap = Math.Max(8, Font.Height / 2);
    int wide = bar.ClientSize.Width;
    Size previous = Want(PreviousButton), next = Want(NextButton), close = Want(CloseButton);
    int height = Math.Max(Math.Max(previous.Height, next.Height), Math.Max(close.Height, Font.Height + 12));
    // The count in both places, so the text does not move when the number grows.
    int places = Math.Max(1, photos.Count);
    int wanted = Math.Max(TextRenderer.MeasureText(L.F("hotelPhotoNumber", places, places), Font).Width, TextRenderer.MeasureText(number.Text, Font).Width) + gap;
    int block = previous.Width + gap + wanted + gap + next.Width;
    // With 600 pixels of width and a 300-pixel block, the block starts at 150; it never starts
    // nearer the left edge than one gap.
    int at = Math.Max(gap, (wide - block) / 2);
    int end = wide - gap - close.Width - gap;
    // When the centred block would run into the close button, it is moved left to end just before
    // it.
    if (at + block > end)
     at = Math.Max(gap, end - block);
    PreviousButton.SetBounds(at, gap, previous.Width, height);
    number.SetBounds(PreviousButton.Right + gap, gap, wanted, height);
    NextButton.SetBounds(number.Right + gap, gap, next.Width, height);
    // When even that is not enough room, the close button goes past the next button rather than
    // over it.
    CloseButton.SetBounds(Math.Max(NextButton.Right + gap, wide - gap - close.Width), gap, close.Width, height);
    int want = height + 2 * gap;
    if (bar.Height != want)
     bar.Height = want;
   } finally {
    arranging = false;
   }
  }

  // The larger of the button's preferred size and its text measured with the padding.
  static Size Want(Button button) {
   Size measured = TextRenderer.MeasureText(button.Text ?? "", button.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
   return new Size(Math.Max(button.GetPreferredSize(Size.Empty).Width, measured.Width + button.Padding.Horizontal + 12), Math.Max(button.GetPreferredSize(Size.Empty).Height, measured.Height + button.Padding.Vertical + 8));
  }

  // Centred, and never wider than the picture, so it flows instead of running off.
  void PlaceMessage() {
   if (message == null || message.IsDisposed)
    return;
   // The message width is capped at 40 pixels less than the picture, but never below 100.
   message.MaximumSize = new Size(Math.Max(100, picture.ClientSize.Width - 40), 0);
   Size size = message.GetPreferredSize(new Size(message.MaximumSize.Width, 0));
   message.SetBounds(Math.Max(0, (picture.ClientSize.Width - size.Width) / 2), Math.Max(0, (picture.ClientSize.Height - size.Height) / 2), size.Width, size.Height);
  }

  // Shows the message over the picture, or hides it when there is none.
  void Say(string text) {
   message.Text = text;
   message.Visible = text.Length > 0;
   PlaceMessage();
  }

  // Where the zoomed photo is drawn, in the picture box's own client area.
  internal Rectangle PhotoBounds() {
   Image shown = picture.Image;
   Rectangle area = picture.ClientRectangle;
   if (shown == null || area.Width <= 0 || area.Height <= 0)
    return Rectangle.Empty;
   int photoWidth, photoHeight;
   try {
    photoWidth = shown.Width;
    photoHeight = shown.Height;
   } catch (ArgumentException) {
    // A picture that has been disposed has no size, so there is no picture to cover.
    return Rectangle.Empty;
   }
   if (photoWidth <= 0 || photoHeight <= 0)
    return Rectangle.Empty;
   // The photo is scaled to fit both ways, the way the Zoom mode draws it: a 2000×1000 photo in an
   // 800×800 area scales by 0.4 to 800×400 and sits 200 pixels down.
   double scale = Math.Min((double)area.Width / photoWidth, (double)area.Height / photoHeight);
   int width = (int)Math.Round(photoWidth * scale), height = (int)Math.Round(photoHeight * scale);
   return new Rectangle(area.Left + (area.Width - width) / 2, area.Top + (area.Height - height) / 2, width, height);
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
   if (keyData == Keys.Escape) {
    Close();
    return true;
   }
   if (keyData == Keys.Left || keyData == Keys.Prior) {
    Step(-1);
    return true;
   }
   if (keyData == Keys.Right || keyData == Keys.Next) {
    Step(1);
    return true;
   }
   return base.ProcessCmdKey(ref msg, keyData);
  }

  protected override void OnShown(EventArgs e) {
   shownAt = Environment.TickCount;
   base.OnShown(e);
  }

  void Press(MouseEventArgs e) {
   // A press during the double-click time after showing does not count, so the click that opened
   // the window cannot close it.
   pressed = e.Button == MouseButtons.Left && Environment.TickCount - shownAt >= SystemInformation.DoubleClickTime;
  }

  bool Released(MouseEventArgs e) {
   // Clearing the flag on every release means each close needs its own press and release.
   bool ok = pressed && e.Button == MouseButtons.Left && !finished;
   pressed = false;
   return ok;
  }

  // Clicking another window, even the one that opened this, takes the panel with it, as a dialog does.
  protected override void OnDeactivate(EventArgs e) {
   base.OnDeactivate(e);
   // Without a handle, BeginInvoke below would throw.
   if (finished || IsDisposed || !IsHandleCreated)
    return;
   // The newly active form is known only once the deactivation is over.
   BeginInvoke(new Action(() => {
    if (finished || IsDisposed)
     return;
    Form active = Form.ActiveForm;
    // With no active form the focus has left the application entirely, and the window stays open.
    if (active != null && !ReferenceEquals(active, this))
     Close();
   }));
  }

  internal void Step(int offset) {
   if (finished || photos.Count < 2)
    return;
   // Double modulo keeps the index in range when stepping back from the first photo: with 5
   // photos, index 0 and offset -1 give ((-1 % 5) + 5) % 5 = 4.
   index = ((index + offset) % photos.Count + photos.Count) % photos.Count;
   ShowPhoto(null);
  }

  // Replaces the list of photos. When the photo on screen is still in it, it stays and only the number changes; otherwise the photo at the same place is loaded.
  internal void ShowGallery(IList<string> urls) {
   // Passing the same list again leaves everything alone, so a loading photo is not started over.
   if (finished || IsDisposed || urls == null || photos.SequenceEqual(urls))
    return;
   string shown = Url;
   // Copied before the old list is cleared, in case the list given is the one the window holds.
   List<string> widened = new List<string>(urls);
   int at = shown == null ? -1 : widened.IndexOf(shown);
   photos.Clear();
   photos.AddRange(widened);
   if (at >= 0) {
    index = at;
    Describe();
   } else {
    // When the shown photo is gone, the same place is kept, clamped to the new end of the list.
    index = photos.Count == 0 ? 0 : Math.Min(index, photos.Count - 1);
    ShowPhoto(null);
   }
  }

  void Describe() {
   int count = photos.Count;
   number.Text = count == 0 ? "" : L.F("hotelPhotoNumber", index + 1, count);
   // With a single photo, paging goes nowhere, so both buttons are disabled; Step ignores it as
   // well.
   PreviousButton.Enabled = NextButton.Enabled = count > 1;
   ArrangeBar();
   if (count == 0)
    Say(L.T("hotelNoPhoto"));
   else if (loading)
    Say(L.F("hotelPhotoLoading", index + 1, count));
   else if (failed)
    Say(count == 1 ? L.T("hotelPhotoFailedOne") : L.F("hotelPhotoFailed", index + 1, count));
   else
    Say("");
  }

  // A picture given is shown at once; otherwise the current photo is loaded in the background, and a result that arrives after the window has moved on or closed is disposed.
  void ShowPhoto(Image ready) {
   // Raising the number first makes any load still running for the earlier photo see itself as
   // stale, both in its cancel check and when it completes.
   int current = ++generation;
   // Removed from the box before it is disposed, so the box never paints a disposed image.
   Image was = picture.Image;
   picture.Image = null;
   // The picture handed in is not disposed even if it is already on screen, since it is shown
   // again straight away.
   if (was != null && !ReferenceEquals(was, ready))
    was.Dispose();
   failed = false;
   loading = ready == null && photos.Count > 0;
   if (ready != null)
    picture.Image = ready;
   Describe();
   if (!loading)
    return;
   string url = photos[index];
   BackgroundWorker worker = new BackgroundWorker();
   // The load is told to give up once the window closes, the user moves on, or loading is no
   // longer allowed.
   worker.DoWork += delegate(object sender, DoWorkEventArgs args) { args.Result = FairHotels.LoadPhoto(url, () => finished || current != generation || !FairHotels.Allowed); };
   worker.RunWorkerCompleted += (sender, args) => {
    worker.Dispose();
    // A load that threw counts as failed, the same as one that returned no picture.
    Image got = args.Error == null ? args.Result as Image : null;
    // A result that is late, or that arrives after closing, is never shown; it is disposed here
    // because nothing else holds it.
    if (finished || IsDisposed || current != generation) {
     if (got != null)
      got.Dispose();
     return;
    }
    loading = false;
    failed = got == null;
    if (got != null)
     picture.Image = got;
    Describe();
   };
   worker.RunWorkerAsync();
  }

  protected override void OnFormClosed(FormClosedEventArgs e) {
   Finish();
   base.OnFormClosed(e);
  }

  // The picture on screen goes to whoever opened the window when it takes it; otherwise it is disposed. Any pending request is discarded.
  void Finish() {
   // Runs from both closing and disposing; the flag makes the second call do nothing.
   if (finished)
    return;
   finished = true;
   // Raising the number discards whatever load is still pending, so its picture is disposed on
   // arrival.
   generation++;
   loading = false;
   Image shown = picture.Image;
   picture.Image = null;
   bool kept = false;
   // The callback is cleared before it is called, so a second close or a dispose cannot hand the
   // picture over twice.
   Func<string, Image, bool> take = HandBack;
   HandBack = null;
   if (take != null) {
    try {
     kept = take(Url, shown);
    } catch (InvalidOperationException) {
     kept = false;
    } catch (ArgumentException) {
     kept = false;
    }
   }
   // A picture kept by the callback belongs to the caller from then on; otherwise the window
   // disposes it, including when the callback threw.
   if (!kept && shown != null)
    shown.Dispose();
  }

  protected override void Dispose(bool disposing) {
   if (disposing)
    Finish();
   base.Dispose(disposing);
  }
 }
}
