/*
 * Shows a one-line strip, docked at the bottom, with the running version and the state of an
 * update monitor that the footer receives and then owns. The monitor's Changed event calls
 * RefreshText, which rebuilds the line from the monitor's Phase, Latest and CheckedAt. The caller
 * calls Start to begin the checks. A click goes to the monitor's Open, and only the state part is
 * clickable while a newer release is Available.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// The status line at the bottom of the main window: the running version and what the update
    /// monitor found. When a newer release is available the line is a link to its download page.
    /// Disposing the footer stops the monitor.
    /// </summary>
    internal sealed class ApplicationUpdateFooter : LinkLabel
    {
        /// <summary>
        /// Disposed together with the footer in Dispose.
        /// </summary>
        readonly ApplicationUpdateMonitor monitor;

        internal ApplicationUpdateFooter(ApplicationUpdateMonitor monitor)
        {
            this.monitor = monitor;
            Name = "applicationUpdateFooter";
            Dock = DockStyle.Bottom;
            AutoSize = false;
            AutoEllipsis = true;
            UseMnemonic = false;
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(8, 0, 8, 0);
            BackColor = Color.FromArgb(245, 245, 242);
            ForeColor = Color.FromArgb(70, 70, 70);
            monitor.Changed += MonitorChanged;
            // Open does nothing unless the phase is Available and a download address is set, so a
            // click in any other state has no effect.
            LinkClicked += delegate { monitor.Open(); };
        }

        void MonitorChanged(object sender, EventArgs e)
        {
            if (!IsDisposed) RefreshText();
        }

        /// <summary>Starts the monitor's checks.</summary>
        internal void Start()
        {
            if (!IsDisposed) monitor.Start();
        }

        /// <summary>Writes the line again in the current language and font.</summary>
        internal void RefreshText()
        {
            if (IsDisposed) return;
            // The height is the current font's height plus 8 pixels, so a 15-pixel font gives 23.
            // After a font change, RefreshText must run again.
            Height = Font.Height + 8;
            string version = P("Version", "Version", "Versión", "Version", "版本") + " " + monitor.Current;
            string state;
            switch (monitor.Phase)
            {
                case ApplicationUpdatePhase.Checking:
                    state = P("Checking for updates…", "Recherche de mises à jour…", "Buscando actualizaciones…", "Suche nach Updates…", "正在检查更新…");
                    break;
                case ApplicationUpdatePhase.Available:
                    state = string.Format(P("Version {0} is available — download it", "La version {0} est disponible — la télécharger", "La versión {0} está disponible: descargarla", "Version {0} ist verfügbar – herunterladen", "新版本 {0} 已发布 — 点击下载"), monitor.Latest);
                    break;
                case ApplicationUpdatePhase.NoNewerRelease:
                    state = P("This is the latest version", "C’est la dernière version", "Es la versión más reciente", "Dies ist die neueste Version", "已是最新版本");
                    break;
                case ApplicationUpdatePhase.Unavailable:
                    state = P("Update check unavailable", "Vérification des mises à jour indisponible", "Comprobación de actualizaciones no disponible", "Updateprüfung nicht verfügbar", "暂时无法检查更新");
                    break;
                default:
                    state = "";
                    break;
            }
            // The check time is added only after a check has ended, and not while a new one runs.
            // It is shown in local time with the display culture's short date and time pattern.
            if (monitor.CheckedAt != DateTime.MinValue && monitor.Phase != ApplicationUpdatePhase.Checking)
                state += " (" + monitor.CheckedAt.ToLocalTime().ToString("g", L.DisplayCulture) + ")";
            string line = state.Length == 0 ? version : version + " · " + state;
            Text = line;
            // Only the release part is a link, and only while a newer release is offered.
            if (monitor.Phase == ApplicationUpdatePhase.Available)
                LinkArea = new LinkArea(version.Length + 3, line.Length - version.Length - 3);
            else
                LinkArea = new LinkArea(0, 0);
        }

        static string P(string en, string fr, string es, string de, string zh)
        {
            return ReadabilityText.P(en, fr, es, de, zh);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handler is detached before the monitor is disposed, so no later Changed
                // event reaches this control.
                monitor.Changed -= MonitorChanged;
                monitor.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
