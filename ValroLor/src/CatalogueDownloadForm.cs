/*
 * Runs a catalogue check-and-download dialog, stores transfer preferences and per-scope check
 * marks in the registry, and lets UI work wait on background jobs while the window stays
 * responsive. CatalogueDownloadForm hands CatalogueDownloader calls to a BackgroundWorker. A stage
 * string drives which buttons, text and progress bar are shown, and the form's fields carry state
 * between the click handlers and the completion handler. CatalogueTransfers decides whether a
 * download may start unattended, using a stored preference and a COM query of the network cost.
 * CatalogueWait runs a job on the thread pool while it pumps some messages on the UI thread. It
 * holds back close and keyboard messages and posts them again once the job ends.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ValroLor {
  /// <summary>
  /// The stage is one of "checking", "ready", "downloading", "failed" or "current". The form opens
  /// in "checking", and Shown starts a check that fetches the offer without installing anything.
  /// </summary>
  internal sealed class CatalogueDownloadForm : Form {
    private readonly CatalogueDownloader core;
    private readonly Label intro = new Label(), status = TextAccessController.Content(new Label());
    private readonly ProgressBar bar = new ProgressBar();
    private readonly Button download = new Button(), later = new Button(), stop = new Button();
    /// <summary>
    /// This timer copies the worker's byte counters into the bar and status every 150 ms, and only
    /// while it is running.
    /// </summary>
    private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 150 };
    /// <summary>
    /// The worker's install callback writes these counters through Interlocked and the UI thread
    /// reads them the same way, so 64-bit values are never torn between threads.
    /// </summary>
    private long doneBytes, totalBytes;
    private List<CataloguePack> offer = new List<CataloguePack>();
    private string stage = "", failure = "";
    /// <summary>
    /// busy stops a second Run from starting. closeWhenIdle records a close that was put off during
    /// work. retryInstalls remembers whether the last run installed, so Retry repeats the same kind
    /// of run.
    /// </summary>
    private bool busy, closeWhenIdle, retryInstalls;
    private readonly CheckBox automatic = new CheckBox { Name = "catalogueAutomatic" };
    /// <summary>
    /// A manual check never closes silently after an error, and it shows a "current" stage when
    /// nothing is offered.
    /// </summary>
    private readonly bool manualCheck;
    internal string Stage { get { return stage; } }
    internal string Failure { get { return failure; } }
    internal string StatusText { get { return status.Text; } }
    internal string IntroText { get { return intro.Text; } }
    internal bool Busy { get { return busy; } }
    /// <summary>
    /// The bar runs from 0 to 1000, so this is progress in thousandths.
    /// </summary>
    internal int ProgressPermille { get { return bar.Value; } }
    internal Button DownloadButton { get { return download; } }
    internal Button LaterButton { get { return later; } }
    internal Button StopButton { get { return stop; } }
    internal CatalogueDownloadForm(CatalogueDownloader core, bool manual = false) {
      manualCheck = manual;
      this.core = core;
      CatalogueDownload.Texts();
      Text = L.T("catdl.title"); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      ClientSize = new Size(560, 262); StartPosition = FormStartPosition.CenterScreen;
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { }
      if (Quiet.On) { StartPosition = FormStartPosition.Manual; Location = new Point(-4000, -4000); ShowInTaskbar = false; }
      // Without sync entitlement, the intro depends on whether the first entry of
      // CatalogueDownload.Packs is among the missing packs.
      intro.SetBounds(20, 16, 520, 60); intro.Text = core.SyncEntitled ? CatalogueTransfers.Intro : L.T(core.Missing().Contains(CatalogueDownload.Packs[0]) ? "catdl.intro" : "catdl.introHs");
      status.SetBounds(20, 82, 520, 100);
      bar.SetBounds(20, 186, 520, 18); bar.Minimum = 0; bar.Maximum = 1000; bar.Visible = false;
      download.SetBounds(20, 216, 230, 32); later.SetBounds(260, 216, 280, 32);
      // Stop shares its bounds with Download. Display makes sure only one of the two is visible.
      stop.SetBounds(20, 216, 230, 32); stop.Text = L.T("catdl.cancel"); stop.Visible = false;
      download.Click += delegate {
        if (busy) return;
        // A click counts as an explicit user choice: it clears the automatic-transfer flag and
        // saves the checkbox as the unmetered preference.
        if (core.SyncEntitled) { core.AutomaticTransfer = false; CatalogueTransfers.Automatic = automatic.Checked; }
        // From "ready", the offer already fetched is installed without fetching the manifest
        // again. From "failed", the manifest is fetched again, and an install follows only if the
        // failed run was an install.
        if (stage == "ready") Run(false, true);
        else if (stage == "failed") Run(true, retryInstalls);
      };
      later.Click += delegate {
        // Declining a ready download removes this scope's check mark, so CheckedRecently is false
        // at the next start.
        if (core.SyncEntitled && stage == "ready") CatalogueTransfers.RetryNextStart(core.DataDir);
        Close();
      };
      stop.Click += delegate {
        if (!busy) return;
        // This only asks the core to cancel. busy stays set until the worker completes, and the
        // ticker stops overwriting the cancelling text because Stop is disabled.
        stop.Enabled = false; status.Text = L.T("catdl.cancelling"); core.Cancel();
      };
      FormClosing += delegate(object sender, FormClosingEventArgs e) {
        if (!busy) return;
        // A close during work is cancelled and remembered. The completion handler closes the form
        // once the worker has stopped.
        e.Cancel = true; closeWhenIdle = true; core.Cancel();
      };
      Shown += delegate { Run(true, false); };
      ticker.Tick += delegate { ShowProgress(); };
      Controls.AddRange(new Control[] { intro, status, bar, download, later, stop });
      AcceptButton = download; CancelButton = later;
      if (core.SyncEntitled) {
        ClientSize = new Size(590, 316);
        automatic.SetBounds(20, 244, 550, 52); automatic.Text = CatalogueTransfers.AutoLabel;
        // A missing value reads as -1, so the box starts checked unless the stored preference is
        // exactly 0.
        automatic.Checked = CatalogueTransfers.Preference != 0;
        Controls.Add(automatic);
      }
      Display("checking");
      DesktopAppearanceController.FollowPreference(this, download);
    }
    protected override void Dispose(bool disposing) {
      if (disposing) ticker.Dispose();
      base.Dispose(disposing);
    }
    private void ShowProgress() {
      if (stage != "downloading" || !stop.Enabled) return;
      long done = Interlocked.Read(ref doneBytes), total = Interlocked.Read(ref totalBytes);
      // For example, 25 MB done of 100 MB gives 25·1000/100 = 250. Max(1, total) avoids dividing
      // by zero before a total is known, and the result is clamped to 0–1000.
      bar.Value = (int)Math.Max(0, Math.Min(1000, done * 1000 / Math.Max(1L, total)));
      string text = L.F("catdl.progress", CatalogueDownload.Megabytes(done), CatalogueDownload.Megabytes(total));
      if (status.Text != text) status.Text = text;
    }
    /// <summary>
    /// Each stage change goes through here, so button text, visibility, enabled state, status and
    /// timer always match the stage.
    /// </summary>
    private void Display(string next) {
      stage = next;
      bool running = next == "downloading", error = next == "failed";
      download.Text = L.T(error ? "catdl.retry" : "catdl.download");
      download.Enabled = next == "ready" || error; download.Visible = !running;
      later.Text = L.T(error ? "catdl.continue" : "catdl.later"); later.Visible = !running;
      stop.Visible = running; stop.Enabled = running; bar.Visible = running;
      // The counters are reset and the total is seeded from the offer, so the bar has a
      // denominator before the first callback arrives.
      if (running) { Interlocked.Exchange(ref doneBytes, 0L); Interlocked.Exchange(ref totalBytes, Total(offer)); bar.Value = 0; ticker.Start(); }
      else ticker.Stop();
      if (next == "checking") status.Text = L.T("catdl.checking");
      else if (next == "ready") status.Text = (core.SyncEntitled ? string.Join(", ", offer.ConvertAll(delegate(CataloguePack p) { return CatalogueTransfers.Label(p.Name); }).ToArray()) + "\r\n" : "") + L.F("catdl.size", CatalogueDownload.Megabytes(Total(offer)));
      else if (running) status.Text = L.F("catdl.progress", CatalogueDownload.Megabytes(0L), CatalogueDownload.Megabytes(Total(offer)));
      else if (error) status.Text = CatalogueDownload.FailureText(failure, core.DataDir);
      // The checkbox is editable only while the user has a decision to make.
      if (core.SyncEntitled) automatic.Enabled = next == "ready" || error;
      (stop.Visible ? (Control)stop : download.Enabled ? download : later).Focus();
    }
    private static long Total(List<CataloguePack> packs) { long n = 0; foreach (CataloguePack p in packs) n += p.Bytes; return n; }
    private void Run(bool manifest, bool install) {
      // This is read before Display changes the stage. It stops an automatic transfer from
      // starting straight after the user retried a failure.
      bool retryAfterFailure = stage == "failed";
      busy = true; failure = ""; retryInstalls = install; core.Reset(); Display(manifest ? "checking" : "downloading");
      // known captures the current offer, and the worker installs it when it does not fetch a
      // manifest.
      BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true }; List<CataloguePack> known = offer;
      worker.DoWork += delegate(object sender, DoWorkEventArgs args) {
        List<CataloguePack> found = known; string error = "";
        try {
          if (manifest) found = core.Offer();
          if (install && found.Count > 0) {
            // A freshly fetched list goes to the UI thread before install starts. ProgressChanged
            // then stores it as the offer and calls Display("downloading"), which resets the
            // counters to the new total.
            if (manifest) worker.ReportProgress(0, found);
            // This callback runs on the worker thread and only publishes the counters. The ticker
            // shows them.
            core.Install(found, delegate(long done, long total) { Interlocked.Exchange(ref totalBytes, total); Interlocked.Exchange(ref doneBytes, done); });
          }
        } catch (CatalogueFailure failed) { error = failed.Code; }
        catch (InvalidDataException) { error = "DAMAGED"; }
        catch (UnauthorizedAccessException) { error = "DENIED"; }
        catch (Exception) { error = "ERROR"; }
        // The result holds the pack list and an error code. An empty code means success. Otherwise
        // it is the CatalogueFailure code, DAMAGED, DENIED or ERROR.
        args.Result = new object[] { found, error };
      };
      worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs args) {
        // The form may have been disposed while the worker ran. Touching its controls then is
        // skipped.
        if (IsDisposed) return; List<CataloguePack> next = args.UserState as List<CataloguePack>; if (next != null) { offer = next; Display("downloading"); }
      };
      worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs args) {
        // busy is cleared and the worker disposed before the disposed check, so neither step is
        // skipped if the form is already gone.
        busy = false; worker.Dispose();
        if (IsDisposed) return;
        // An exception that escaped DoWork appears as args.Error. It is treated as ERROR, and the
        // offer is left unchanged.
        object[] values = args.Error == null ? args.Result as object[] : null;
        string error = values == null ? "ERROR" : (string)values[1];
        if (values != null && values[0] is List<CataloguePack>) offer = (List<CataloguePack>)values[0];
        // A close the user asked for during the work takes priority over any result.
        if (closeWhenIdle) { Close(); return; }
        if (error.Length > 0) {
          // Errors from a check-only run, NETWORK and RETRY count as retryable. For an entitled,
          // non-manual run with no missing packs, the form closes silently and the existing files
          // stay in use.
          bool retryAutomatic = (manifest && !install) || error == "NETWORK" || error == "RETRY";
          if (core.SyncEntitled && !manualCheck && retryAutomatic && core.Missing().Count == 0) { Close(); return; }
          failure = error; Display("failed"); return;
        }
        // Success after installing, or an empty offer, marks this scope as checked and closes with
        // OK. A manual check with nothing to offer instead stays open in "current".
        if (install || offer.Count == 0) {
          if (core.SyncEntitled) CatalogueTransfers.Checked(core.DataDir);
          // Display has no status text for "current", so the status, the disabled Download and the
          // Cancel label are set here after it.
          if (manualCheck && !install && offer.Count == 0) { Display("current"); status.Text = CatalogueTransfers.UpToDate; download.Enabled = false; later.Text = L.T("cancel"); return; }
          DialogResult = DialogResult.OK; Close(); return;
        }
        // An unattended download starts only when sync is entitled, the check was not manual or a
        // retry, the preference is on and the connection reports as unmetered. It then installs
        // the known offer without showing "ready".
        if (core.SyncEntitled && !manualCheck && !retryAfterFailure && CatalogueTransfers.Automatic && core.Unmetered()) {
          core.AutomaticTransfer = true; Run(false, true); return;
        }
        // Otherwise the dialog waits for the user to confirm the download.
        Display("ready");
      }; worker.RunWorkerAsync();
    }
  }

  /// <summary>
  /// Uses the localised "preparing" text as its cancellation message.
  /// </summary>
  internal sealed class CataloguePreparingException : OperationCanceledException {
    internal CataloguePreparingException() : base(L.T("unified.preparing")) { }
  }

  /// <summary>
  /// Settings live under one HKCU key. "Unmetered" holds the preference, and each scope hash holds
  /// the UTC ticks of its last completed check.
  /// </summary>
  internal static class CatalogueTransfers {
    private const string Settings = @"Software\BrivaDor\CatalogueTransfers";
    internal static bool Unmetered() {
      object manager = null;
      // Only a call that returns 0 together with a cost of exactly 1 counts as unmetered. No
      // network, missing COM support or denied access all give false, so automatic download stays
      // off. Off Windows there is no COM (Mono on x86-64 ends the process when the manager is created), so false.
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
      // The finally block releases the COM object whether GetCost returned, failed or threw.
      try { if (!NetworkInterface.GetIsNetworkAvailable()) return false; manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"), true)); uint cost; return ((INetworkCostManager)manager).GetCost(out cost, IntPtr.Zero) == 0 && cost == 1; }
      catch (COMException) { return false; } catch (InvalidCastException) { return false; } catch (UnauthorizedAccessException) { return false; }
      catch (NetworkInformationException) { return false; } catch (System.Security.SecurityException) { return false; } catch (PlatformNotSupportedException) { return false; }
      finally { if (manager != null && Marshal.IsComObject(manager)) Marshal.ReleaseComObject(manager); }
    }
    /// <summary>
    /// With PreserveSig, GetCost returns its HRESULT instead of throwing, which lets Unmetered
    /// compare the result with 0.
    /// </summary>
    [ComImport, Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface INetworkCostManager { [PreserveSig] int GetCost(out uint cost, IntPtr destination); }
    internal static int Preference {
      // Returns -1 when the key or value is missing or cannot be parsed, and 0 when access is
      // denied. Otherwise it returns the stored number.
      get { try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings)) { int value; return key != null && int.TryParse(Convert.ToString(key.GetValue("Unmetered", "")), out value) ? value : -1; } } catch (System.Security.SecurityException) { return 0; } catch (UnauthorizedAccessException) { return 0; } }
    }
    internal static bool Automatic {
      get { return Preference == 1; }
      // The preference is written as DWord 1 or 0. A denied write is ignored, so the old
      // preference stays.
      set { try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Settings)) key.SetValue("Unmetered", value ? 1 : 0, RegistryValueKind.DWord); } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } }
    }
    private static string Scope(string path) {
      PlanLease lease = PlanAccess.Current;
      // The full upper-cased path, the lease's organisation and plan, and the "parts" and "hs"
      // entitlements go into the hash. Changing any of them gives a new value name, so an old
      // check mark does not apply.
      string value = Path.GetFullPath(path).ToUpperInvariant() + "|" + (lease == null ? "" : lease.OrganizationId + "|" + lease.Plan) + "|" + PlanAccess.Has("parts") + "|" + PlanAccess.Has("hs");
      // The SHA-256 hex string is cut to 24 characters to serve as the registry value name.
      using (SHA256 sha = SHA256.Create()) return CatalogueDownload.Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value))).Substring(0, 24);
    }
    internal static bool CheckedRecently(string path) {
      // True only when the stored ticks are no later than now and less than a day old. A mark in
      // the future, for example after the clock was set back, counts as not checked.
      try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings)) { long value; return key != null && long.TryParse(Convert.ToString(key.GetValue(Scope(path), "")), out value) && value <= DateTime.UtcNow.Ticks && value > DateTime.UtcNow.AddDays(-1).Ticks; } }
      catch (System.Security.SecurityException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    internal static void RetryNextStart(string path) {
      // Passing false makes deleting a missing value a no-op. A missing key is skipped.
      try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings, true)) if (key != null) key.DeleteValue(Scope(path), false); }
      catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
    }
    internal static void Checked(string path) {
      // Stores the current UTC ticks as a QWord, which CheckedRecently reads back.
      try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Settings)) key.SetValue(Scope(path), DateTime.UtcNow.Ticks, RegistryValueKind.QWord); }
      catch (UnauthorizedAccessException) { } catch (System.Security.SecurityException) { }
    }
    /// <summary>
    /// Each text passes five translations to ReadabilityText.P, in English, French, Spanish, German
    /// and Chinese.
    /// </summary>
    internal static string Menu { get { return ReadabilityText.P("Check included catalogue downloads…", "Vérifier les catalogues inclus…", "Comprobar las descargas de catálogos incluidos…", "Enthaltene Katalogdownloads prüfen…", "检查已包含的目录下载…"); } }
    internal static string AutoLabel { get { return ReadabilityText.P("Automatically update included catalogues on unmetered connections", "Mettre à jour automatiquement les catalogues inclus sur les connexions sans limite", "Actualizar automáticamente los catálogos incluidos en conexiones sin límite", "Enthaltene Kataloge über ungetaktete Verbindungen automatisch aktualisieren", "使用非计量连接时自动更新所包含的目录"); } }
    internal static string Intro { get { return ReadabilityText.P("Check the catalogues included with this licence. Downloading keeps the current files available until each replacement has been verified.", "Vérifiez les catalogues inclus dans cette licence. Les fichiers actuels restent disponibles jusqu’à la vérification de chaque mise à jour.", "Compruebe los catálogos incluidos en esta licencia. Los archivos actuales siguen disponibles hasta verificar cada actualización.", "Die in dieser Lizenz enthaltenen Kataloge prüfen. Vorhandene Dateien bleiben verfügbar, bis die jeweilige Aktualisierung geprüft ist.", "检查本许可证包含的目录。每个更新文件通过验证后才会替换当前文件。"); } }
    internal static string CostNotice { get { return ReadabilityText.P("Automatic download paused. Confirm the download to continue on this connection.", "Téléchargement automatique suspendu. Confirmez pour continuer avec cette connexion.", "Descarga automática en pausa. Confirme para continuar con esta conexión.", "Automatischer Download pausiert. Zum Fortfahren über diese Verbindung bestätigen.", "自动下载已暂停。请确认是否通过此连接继续下载。"); } }
    internal static string Reopen { get { return ReadabilityText.P("Catalogue updates are installed. Reopen the software to use the updated data.", "Les mises à jour des catalogues sont installées. Rouvrez le logiciel pour utiliser les nouvelles données.", "Las actualizaciones están instaladas. Vuelva a abrir el programa para usar los datos actualizados.", "Die Katalogupdates sind installiert. Öffnen Sie die Software erneut, um die neuen Daten zu verwenden.", "目录更新已安装。请重新打开软件以使用新数据。"); } }
    internal static string UpToDate { get { return ReadabilityText.P("Your included catalogues are up to date.", "Vos catalogues inclus sont à jour.", "Los catálogos incluidos están actualizados.", "Ihre enthaltenen Kataloge sind aktuell.", "所包含的目录均已是最新版本。"); } }
    internal static string Label(string name) {
      // Brand labels from TrialVault are matched first, then three fixed pack names. Any other
      // name falls back to the generic "Verified replacements" text.
      foreach (string brand in TrialVault.BrandLabels) if (TrialVault.Brand(brand) == name) return brand;
      if (name == "kk-cummins.pack") return "Cummins";
      if (name == "kk-hs.pack") return "HS";
      if (name == "kk-hyundai.pack") return "Hyundai";
      return ReadabilityText.P("Verified replacements", "Remplacements vérifiés", "Repuestos verificados", "Geprüfte Ersatzteile", "已核实替换件");
    }
  }

  /// <summary>
  /// Runs a job off the UI thread but blocks the caller until it finishes, keeping paint, timer,
  /// posted and sent messages flowing in the meantime.
  /// </summary>
  internal static class CatalogueWait {
    /// <summary>
    /// These are Win32 QS_ queue-status flags. PeekRemove puts them in the high word with
    /// PM_REMOVE, so PeekMessage removes only those kinds of message.
    /// </summary>
    const uint QueuePost = 0x0008, QueueTimer = 0x0010, QueuePaint = 0x0020, QueueSend = 0x0040, QueueHotkey = 0x0080, WakeMask = QueuePost | QueueSend | QueuePaint | QueueTimer | QueueHotkey;
    const uint PeekRemove = 0x0001 | WakeMask << 16, PeekRemovePosted = 0x0001 | QueuePost << 16;
    const uint WmClose = 0x0010, WmQuit = 0x0012, WmSysCommand = 0x0112;
    /// <summary>
    /// Counts nested waits on this thread, so Waiting tells other code that a pump is already
    /// running below it.
    /// </summary>
    [ThreadStatic] private static int depth;
    [StructLayout(LayoutKind.Sequential)] private struct NativeMessage { public IntPtr Window; public uint Message; public IntPtr WParam; public IntPtr LParam; public uint Time; public int X; public int Y; }
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PeekMessage(out NativeMessage message, IntPtr window, uint first, uint last, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref NativeMessage message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DispatchMessage(ref NativeMessage message);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PostMessage(IntPtr window, uint message, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern uint MsgWaitForMultipleObjects(uint count, IntPtr[] handles, bool waitAll, uint milliseconds, uint wakeMask);
    static CatalogueWait() { L.A("catalogue.searching", "Searching…", "Recherche…", "Buscando…", "Suche läuft…", "正在搜索…"); }
    internal static string SearchingText { get { return L.T("catalogue.searching"); } }
    internal static bool Waiting { get { return depth > 0; } }
    internal static T Run<T>(Control owner, Func<T> work) { return Run(owner, work, null); }
    internal static T Run<T>(Control owner, Func<T> work, Action<bool> busy) {
      // With no usable owner, no message loop, or a call from another thread than the owner's, the
      // job simply runs inline on the caller.
      if (work == null) throw new ArgumentNullException("work"); if (owner == null || owner.IsDisposed || !Application.MessageLoop || (owner.IsHandleCreated && owner.InvokeRequired)) return work();
      T result = default(T); Exception failure = null;
      using (ManualResetEvent done = new ManualResetEvent(false)) {
        ThreadPool.QueueUserWorkItem(delegate(object ignored) { try { result = work(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
        // Jobs that finish within 15 ms return without entering the pump or changing the cursor.
        if (!done.WaitOne(15)) {
          Form owningForm = owner.FindForm(); bool closeRequested = false;
          bool quitRequested = false; int quitCode = 0;
          List<NativeMessage> deferred = new List<NativeMessage>();
          Stopwatch elapsed = Stopwatch.StartNew(); bool busyShown = false; Cursor cursor = Cursor.Current;
          // Closes from the user are cancelled and remembered during the wait. Shutdown, Task
          // Manager and a nonzero value for that system metric are let through.
          FormClosingEventHandler blockSystemClose = delegate(object sender, FormClosingEventArgs e) {
            if (e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.TaskManagerClosing || GetSystemMetrics(0x2000) != 0) return;
            e.Cancel = true; closeRequested = true;
          }; if (owningForm != null) owningForm.FormClosing += blockSystemClose;
          depth++;
          try {
            IntPtr[] finished = { done.SafeWaitHandle.DangerousGetHandle() };
            while (!done.WaitOne(0)) {
              // Sleep until the worker finishes or the message queue changes.
              MsgWaitForMultipleObjects(1, finished, false, 50, WakeMask);
              while (!done.WaitOne(0) && PeekMessage(out NativeMessage message, IntPtr.Zero, 0, 0, PeekRemove)) {
                // WM_QUIT stops the pump. The job is then awaited with a blocking wait, and the
                // quit is posted again afterwards so the outer loop still ends.
                if (message.Message == WmQuit) {
                  quitRequested = true; quitCode = message.WParam.ToInt32(); break;
                }
                if (message.Message == WmClose || message.Message == WmSysCommand || (message.Message >= 0x0100u && message.Message <= 0x0109u) || message.Message == 0x0286u) {
                  // Close, system command and keyboard messages are reposted once the work has finished.
                  deferred.Add(message); continue;
                }
                TranslateMessage(ref message); DispatchMessage(ref message);
              }
              if (quitRequested) break;
              // The wait cursor appears after 105 ms, and the busy callback fires once after 385
              // ms. Exceptions thrown by the callback are swallowed.
              if (elapsed.ElapsedMilliseconds > 105) Cursor.Current = Cursors.WaitCursor;
              if (!busyShown && busy != null && elapsed.ElapsedMilliseconds > 385 && !owner.IsDisposed) { busyShown = true; try { busy(true); } catch (Exception) { } }
            }
            if (quitRequested) done.WaitOne();
          } finally {
            // Cleanup runs even if dispatching a message threw. It undoes the depth, the handler,
            // the busy state and the cursor before messages are replayed.
            depth--;
            if (owningForm != null) owningForm.FormClosing -= blockSystemClose;
            if (busyShown && !owner.IsDisposed) try { busy(false); } catch (Exception) { }
            Cursor.Current = cursor;
            while (PeekMessage(out NativeMessage stale, IntPtr.Zero, 0x0100, 0x0109, PeekRemovePosted)) deferred.Add(stale);
            while (PeekMessage(out NativeMessage stale, IntPtr.Zero, 0x0286, 0x0286, PeekRemovePosted)) deferred.Add(stale);
            while (PeekMessage(out NativeMessage stale, IntPtr.Zero, WmClose, WmClose, PeekRemovePosted)) deferred.Add(stale);
            while (PeekMessage(out NativeMessage stale, IntPtr.Zero, WmSysCommand, WmSysCommand, PeekRemovePosted)) deferred.Add(stale);
            foreach (NativeMessage message in deferred) PostMessage(message.Window, message.Message, message.WParam, message.LParam);
            // A close that was blocked is replayed as WM_CLOSE once the form can still take it.
            if (closeRequested && owningForm != null && !owningForm.IsDisposed && owningForm.IsHandleCreated) PostMessage(owningForm.Handle, WmClose, IntPtr.Zero, IntPtr.Zero);
            if (quitRequested) PostQuitMessage(quitCode);
          }
        }
      }
      // An exception from the job is thrown again on the calling thread, as if the job had run
      // inline.
      if (failure != null) throw failure; return result;
    }
  }

}
