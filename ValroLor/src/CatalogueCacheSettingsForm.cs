/*
 * Shows the folder where catalogue cache files are kept, and lets the user pick a new folder or go
 * back to the default. The outcome is reported in a message line. The private notice field is the
 * shared state: RefreshLocation, ChooseFolder, SaveFolder and RefreshAccess set it, and
 * RenderNotice turns it into text and colour. RefreshAccess is the usual path to the screen, and
 * it also enables or disables the two action buttons from Allowed and the busy flag. Access events
 * from EmployeeAccess and PlanAccess re-run RefreshAccess on the UI thread until disposal removes
 * the handlers. Reflow caps the width of the labels so their text wraps inside the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValroLor {
    /// <summary>
    /// Chooses where catalogue cache files stay on this computer.
    /// </summary>
    internal sealed class CatalogueCacheSettingsForm : Form {
        // When set, replaces the folder dialog.
        internal static Func<IWin32Window, string, string> FolderPickerOverride;

        internal static bool Allowed {
            get {
                // All three checks must pass; any one failing makes the folder read-only in this
                // form.
                return PlanAccess.Has("parts")
                    && EmployeeAccess.Has("data.read")
                    && !TrialCatalogue.IsActive;
            }
        }

        private readonly TableLayoutPanel layout;
        private readonly Label caption;
        private readonly Label note;
        private readonly Label message;
        private readonly TextBox path;
        private readonly Button choose;
        private readonly Button useDefault;
        private readonly Button close;
        /// <summary>
        /// True only while ChooseFolder runs, so a second click cannot start another dialog and
        /// both buttons stay disabled.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Stops Reflow from running again when the MaximumSize changes it makes start another
        /// layout pass that comes back through OnLayout.
        /// </summary>
        private bool layingOut;
        private Notice notice;

        internal CatalogueCacheSettingsForm() {
            Name = "catalogueCacheSettingsForm";
            ClientSize = new Size(640, 290);
            MinimumSize = new Size(480, 260);
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Font = SystemFonts.MessageBoxFont;

            layout = new TableLayoutPanel {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 6,
                Padding = new Padding(12)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int row = 0; row < 6; row++) {
                // Row 4 holds an empty panel that takes all spare height, which keeps the buttons
                // at the bottom as the form grows.
                layout.RowStyles.Add(row == 4
                    ? new RowStyle(SizeType.Percent, 100f)
                    : new RowStyle());
            }

            caption = new Label {
                Name = "cacheLocationCaption",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 7)
            };

            // Read-only, multiline, with no word wrap and a horizontal scrollbar, so a long path
            // scrolls instead of breaking; TabStop lets keyboard users reach and select it.
            path = new TextBox {
                Name = "cacheLocationPath",
                ReadOnly = true,
                Multiline = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Horizontal,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(0, 48),
                Height = 48,
                TabStop = true,
                Margin = new Padding(0, 0, 0, 10)
            };

            note = new Label {
                Name = "cacheLocationNote",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 8)
            };

            message = new Label {
                Name = "cacheLocationMessage",
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 0, 6)
            };
            // The field is reassigned to what Content returns, and that label is the one added to
            // row 3 and used by RenderNotice and Reflow.
            message = TextAccessController.Content(message);

            FlowLayoutPanel actions = new FlowLayoutPanel {
                Name = "cacheLocationActions",
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = Padding.Empty
            };
            // The panel flows right to left, so the first control added sits at the far right:
            // Close, then Use default, then Choose folder on the left.
            close = ActionButton("cacheLocationClose");
            // With CancelButton set below, Escape and Close both end the form with a Cancel
            // result.
            close.DialogResult = DialogResult.Cancel;
            useDefault = ActionButton("cacheLocationDefault");
            choose = ActionButton("cacheLocationChoose");
            actions.Controls.Add(close);
            actions.Controls.Add(useDefault);
            actions.Controls.Add(choose);

            layout.Controls.Add(caption, 0, 0);
            layout.Controls.Add(path, 0, 1);
            layout.Controls.Add(note, 0, 2);
            layout.Controls.Add(message, 0, 3);
            layout.Controls.Add(new Panel {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty
            }, 0, 4);
            layout.Controls.Add(actions, 0, 5);
            Controls.Add(layout);
            CancelButton = close;

            choose.Click += (sender, args) => ChooseFolder();
            // The Use default button sends null to SaveFolder instead of a path.
            useDefault.Click += (sender, args) => SaveFolder(null);
            EmployeeAccess.Changed += AccessChanged;
            PlanAccess.Changed += AccessChanged;
            // The order matters: RefreshLocation may set the notice without showing it, and
            // RefreshAccess then renders it along with the button state.
            RefreshLanguage();
            RefreshLocation();
            RefreshAccess();
        }

        private static Button ActionButton(string name) {
            return new Button {
                Name = name,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                MinimumSize = new Size(88, 30),
                Padding = new Padding(12, 4, 12, 4),
                Margin = new Padding(5, 3, 0, 0),
                TabStop = true
            };
        }

        internal void RefreshLanguage() {
            // The method is internal and can be called from outside, so it does nothing once the
            // form is disposed.
            if (IsDisposed || Disposing) return;
            Text = ReadabilityText.P("Catalogue cache folder",
                "Dossier du cache catalogue",
                "Carpeta de caché del catálogo",
                "Ordner für Katalogcache", "目录缓存文件夹");
            caption.Text = ReadabilityText.P(
                "Folder for faster catalogue searches",
                "Dossier pour accélérer les recherches dans les catalogues",
                "Carpeta para búsquedas de catálogo más rápidas",
                "Ordner für schnellere Katalogsuchen", "用于加快目录搜索的文件夹");
            note.Text = ReadabilityText.P(
                "Changes apply after restarting the software. Existing catalogue files and saved documents are not moved.",
                "Les changements s’appliquent après le redémarrage du logiciel. Les catalogues et documents existants ne sont pas déplacés.",
                "Los cambios se aplican al reiniciar el software. Los archivos de catálogo y los documentos guardados no se mueven.",
                "Änderungen gelten nach dem Neustart der Software. Vorhandene Katalogdateien und gespeicherte Dokumente werden nicht verschoben.",
                "更改将在重启软件后生效。现有目录文件和已保存的文档不会移动。");
            choose.Text = ReadabilityText.P("Choose folder…", "Choisir un dossier…",
                "Elegir carpeta…", "Ordner wählen…", "选择文件夹…");
            useDefault.Text = ReadabilityText.P("Use default", "Valeur par défaut",
                "Usar predeterminada", "Standard verwenden", "使用默认位置");
            close.Text = L.T("btnClose");
            // Screen readers announce the path box with the same words as the caption, in the
            // current language.
            path.AccessibleName = caption.Text;
            // Re-renders any notice in the new language, then reflows because text lengths change.
            RenderNotice();
            Reflow();
        }

        private void RenderNotice() {
            if (message == null || IsDisposed || Disposing) return;
            switch (notice) {
            case Notice.Saved:
                message.Text = ReadabilityText.P(
                    "Folder saved. Restart the software to use it.",
                    "Dossier enregistré. Redémarrez le logiciel pour l’utiliser.",
                    "Carpeta guardada. Reinicie el software para usarla.",
                    "Ordner gespeichert. Starten Sie die Software neu, um ihn zu verwenden.",
                    "文件夹已保存。请重启软件以使用此位置。");
                break;
            case Notice.Unchanged:
                message.Text = ReadabilityText.P("Folder unchanged.",
                    "Dossier inchangé.", "Carpeta sin cambios.", "Ordner unverändert.",
                    "文件夹未更改。");
                break;
            case Notice.Problem:
                message.Text = ReadabilityText.P(
                    "The folder could not be saved. Choose a writable local folder and try again.",
                    "Impossible d’enregistrer le dossier. Choisissez un dossier local accessible en écriture et réessayez.",
                    "No se pudo guardar la carpeta. Elija una carpeta local con permiso de escritura e inténtelo de nuevo.",
                    "Der Ordner konnte nicht gespeichert werden. Wählen Sie einen beschreibbaren lokalen Ordner und versuchen Sie es erneut.",
                    "无法保存文件夹。请选择可写入的本地文件夹后重试。");
                break;
            case Notice.Locked:
                message.Text = ReadabilityText.P(
                    "Your current access does not allow changing this folder.",
                    "Votre accès actuel ne permet pas de modifier ce dossier.",
                    "Su acceso actual no permite cambiar esta carpeta.",
                    "Ihre aktuellen Zugriffsrechte erlauben keine Änderung dieses Ordners.",
                    "您当前的权限不允许更改此文件夹。");
                break;
            default:
                message.Text = "";
                break;
            }
            // Problem and Locked are shown in dark red; every other notice uses the normal control
            // text colour.
            message.ForeColor = notice == Notice.Problem || notice == Notice.Locked
                ? Color.DarkRed : SystemColors.ControlText;
        }

        /// <summary>
        /// On failure the box keeps its previous text, and the notice is set but not drawn; the
        /// caller renders it through RefreshAccess.
        /// </summary>
        private void RefreshLocation() {
            if (IsDisposed || Disposing) return;
            try {
                CatalogueCacheSources.Guard();
                path.Text = CatalogueCacheLocation.CurrentDirectory();
            } catch (UnauthorizedAccessException) {
                // A denied access maps to Locked when access is currently off, and to Problem
                // otherwise.
                notice = Allowed ? Notice.Problem : Notice.Locked;
            } catch (System.IO.IOException) {
                notice = Notice.Problem;
            } catch (System.Security.SecurityException) {
                notice = Notice.Problem;
            }
        }

        internal void RefreshAccess() {
            if (IsDisposed || Disposing) return;
            bool on = Allowed;
            // Both buttons go off while access is missing or while a choice is in progress.
            choose.Enabled = useDefault.Enabled = on && !busy;
            // Losing access always replaces the notice with Locked; regaining it clears only
            // Locked, so Saved, Unchanged or Problem messages stay visible.
            if (!on) notice = Notice.Locked;
            else if (notice == Notice.Locked) notice = Notice.None;
            RenderNotice();
        }

        // Access changes may be raised on another thread.
        private void AccessChanged(object sender, EventArgs args) {
            if (IsDisposed || Disposing) return;
            // On the UI thread the refresh runs at once; from another thread it is queued with
            // BeginInvoke, which needs a window handle.
            if (!InvokeRequired) RefreshAccess();
            else if (IsHandleCreated) {
                // If the handle is destroyed between the check and the call, BeginInvoke throws
                // InvalidOperationException, and the event is dropped.
                try {
                    BeginInvoke(new MethodInvoker(RefreshAccess));
                } catch (InvalidOperationException) {
                }
            }
        }

        private void ChooseFolder() {
            if (busy || IsDisposed || Disposing) return;
            // The busy flag is set before RefreshAccess, so the buttons are disabled before the
            // modal dialog opens.
            busy = true;
            RefreshAccess();
            try {
                // Checked again once the dialog returns.
                CatalogueCacheSources.Guard();
                string current = CatalogueCacheLocation.CurrentDirectory();
                string selected;
                // The static override is read once into a local, and that single value decides
                // which picker runs.
                Func<IWin32Window, string, string> picker =
                    FolderPickerOverride;
                if (picker != null) {
                    selected = picker(this, current);
                } else {
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog {
                        Description = Text,
                        SelectedPath = current,
                        ShowNewFolderButton = true
                    }) {
                        // Cancelling the dialog yields null, which becomes Unchanged below.
                        selected = dialog.ShowDialog(this) == DialogResult.OK
                            ? dialog.SelectedPath : null;
                    }
                }
                // The form may be disposed while the dialog is open; the finally block still
                // clears busy, and RefreshAccess then returns at once.
                if (IsDisposed || Disposing) return;
                CatalogueCacheSources.Guard();
                // A null or empty result from the dialog or the override saves nothing.
                if (string.IsNullOrEmpty(selected)) notice = Notice.Unchanged;
                else SaveFolder(selected);
            } catch (UnauthorizedAccessException) {
                notice = Allowed ? Notice.Problem : Notice.Locked;
            } catch (ArgumentException) {
                notice = Notice.Problem;
            } catch (System.IO.IOException) {
                notice = Notice.Problem;
            } catch (System.Security.SecurityException) {
                notice = Notice.Problem;
            } finally {
                // Runs on every exit, including the early return, so a failed or cancelled choice
                // never leaves the buttons locked.
                busy = false;
                RefreshAccess();
            }
        }

        private void SaveFolder(string directory) {
            if (IsDisposed || Disposing) return;
            try {
                CatalogueCacheSources.Guard();
                CatalogueCacheLocation.Save(directory);
                if (IsDisposed || Disposing) return;
                // Reads the path back so the box shows what is now stored; Saved is set after this
                // read.
                RefreshLocation();
                notice = Notice.Saved;
            } catch (UnauthorizedAccessException) {
                notice = Allowed ? Notice.Problem : Notice.Locked;
            } catch (ArgumentException) {
                notice = Notice.Problem;
            } catch (System.IO.IOException) {
                notice = Notice.Problem;
            } catch (System.Security.SecurityException) {
                notice = Notice.Problem;
            } finally {
                // Renders whichever notice the try or catch left, and restores the button state.
                RefreshAccess();
            }
        }

        protected override void OnLayout(LayoutEventArgs args) {
            base.OnLayout(args);
            // Each layout pass recomputes the label width cap, so resizing the form re-wraps the
            // text.
            Reflow();
        }

        private void Reflow() {
            if (layingOut || layout == null || caption == null || note == null
                || message == null) return;
            layingOut = true;
            try {
                // Usable width is the panel's client width minus its horizontal padding of 12 on
                // each side; a 640-pixel-wide panel gives 616. The value is never below 1.
                int width = Math.Max(1, layout.ClientSize.Width
                    - layout.Padding.Horizontal);
                Label[] labels = { caption, note, message };
                for (int i = 0; i < labels.Length; i++) {
                    Label label = labels[i];
                    // Assigning only when the width differs avoids starting more layout passes
                    // when nothing changed.
                    if (label.MaximumSize.Width != width)
                        label.MaximumSize = new Size(width, 0);
                }
            } finally {
                layingOut = false;
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                // Detaches the handlers added in the constructor, so access events no longer reach
                // this form after disposal.
                EmployeeAccess.Changed -= AccessChanged;
                PlanAccess.Changed -= AccessChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// None renders as an empty message; the other values each map to one localised sentence in
        /// RenderNotice.
        /// </summary>
        private enum Notice {
            None,
            Saved,
            Unchanged,
            Problem,
            Locked
        }
    }
}
