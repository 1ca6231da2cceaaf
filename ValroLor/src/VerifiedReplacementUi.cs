using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ValroLor
{
    /// <summary>
    /// Texts and the browse window for the verified replacement claims overlay.
    /// </summary>
    internal static class VerifiedReplacementUi
    {
        internal static string Heading
        {
            get { return ReadabilityText.P("Verified replacement claims", "Remplacements vérifiés", "Sustituciones verificadas", "Geprüfte Ersatzangaben", "已核实的替换声明"); }
        }

        /// <summary>
        /// The line shown when a part has no replacement chain. A part that has claims gets a
        /// pointer to them, because restricted or manufacturer-only claims never form a chain.
        /// </summary>
        internal static string ChainNotice(UnifiedPartCatalog catalog, string id, string fallback)
        {
            VerifiedReplacementClaims claims = VerifiedReplacementClaims.For(catalog);
            if (claims == null || !claims.HasClaims(id)) return fallback;
            return fallback + " " + string.Format(ReadabilityText.P(
                "Replacement claims with conditions are listed under \"{0}\"; check them before use.",
                "Des remplacements sous conditions figurent sous « {0} » ; vérifiez-les avant usage.",
                "Las sustituciones con condiciones figuran en «{0}»; compruébelas antes de usarlas.",
                "Ersatzangaben mit Bedingungen stehen unter „{0}“; vor der Verwendung prüfen.",
                "附带条件的替换声明列在“{0}”下；使用前请核对。"), Heading);
        }

        /// <summary>
        /// Lists every part named in an approved claim; choosing one shows its claims with their
        /// restrictions and sources.
        /// </summary>
        internal static void Show(MainForm owner, VerifiedReplacementClaims claims)
        {
            if (claims == null) throw new ObjectDisposedException("VerifiedReplacementClaims");
            var parts = new List<CatalogPart>();
            claims.Catalog.VisitRawSnapshot(parts.Add, delegate { }, delegate { });
            using (var dialog = new Form { Text = Heading, Icon = owner.Icon, Font = owner.Font, Size = new Size(900, 600), MinimumSize = new Size(600, 400), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false })
            {
                var list = new ListView { Dock = DockStyle.Left, Width = 300, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
                list.Columns.Add(L.T("colBrand"), 110); list.Columns.Add(L.T("colNumber"), 170);
                var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = true };
                list.BeginUpdate();
                foreach (CatalogPart part in parts.OrderBy(p => p.Brand, StringComparer.Ordinal).ThenBy(p => p.NumberKey, StringComparer.Ordinal))
                    list.Items.Add(new ListViewItem(new[] { part.Brand, part.DisplayNumber }) { Tag = part.Id });
                list.EndUpdate();
                // An unavailable pack has no parts; its reason is shown instead of an empty window.
                text.Text = claims.UnavailableReason != "" ? claims.UnavailableReason : parts.Count == 0 ? ReadabilityText.P("No approved claims are installed.", "Aucun remplacement approuvé n'est installé.", "No hay sustituciones aprobadas instaladas.", "Keine geprüften Ersatzangaben installiert.", "未安装已批准的替换声明。") : "";
                list.SelectedIndexChanged += delegate
                {
                    if (list.SelectedItems.Count == 0) { text.Clear(); return; }
                    try { text.Text = claims.Describe((string)list.SelectedItems[0].Tag).Replace("\r", "").Replace("\n", Environment.NewLine); }
                    catch (UnauthorizedAccessException) { dialog.Close(); }
                    catch (ObjectDisposedException) { dialog.Close(); }
                };
                dialog.Controls.Add(text); dialog.Controls.Add(new Splitter { Dock = DockStyle.Left }); dialog.Controls.Add(list);
                dialog.ShowDialog(owner);
            }
        }
    }
}
