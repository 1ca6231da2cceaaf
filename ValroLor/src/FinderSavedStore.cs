/*
 * Provides localized inventory-panel captions and a per-user SQLite store for recent searches and
 * favourite parts. FinderInventoryText.T registers its caption set through L.A on its first call,
 * then looks each key up through L.T with an "fi." prefix. FinderSavedStore derives a hashed
 * database file name from the workspace, actor and trial flag. Each public operation opens a fresh
 * connection through Open, which creates the schema if needed, and disposes it when done. The read
 * and clear operations return early when the file is missing, so only Remember and SetFavourite
 * create a new database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class FinderInventoryText
    {
        /// <summary>
        /// Set before the L.A calls rather than after them, so the registration block runs at most
        /// once, even if a call inside it throws.
        /// </summary>
        private static bool initialized;
        internal static string T(string key)
        {
            if (!initialized)
            {
                initialized = true;
                L.A("fi.check", "Check inventory", "Vérifier le stock", "Consultar existencias", "Bestand prüfen", "查询库存");
                L.A("fi.partTab", "Open the Part tab to check its selected or typed reference.", "Ouvrez l'onglet Pièce pour vérifier la référence sélectionnée ou saisie.", "Abra la pestaña Pieza para consultar la referencia seleccionada o escrita.", "Die Registerkarte Teil öffnen, um die ausgewählte oder eingegebene Referenz zu prüfen.", "请打开零件选项卡，查询所选或输入的参考号。");
                L.A("fi.title", "Inventory for this reference and its cross-references", "Stock de cette référence et de ses correspondances", "Existencias de esta referencia y sus referencias cruzadas", "Bestand dieser Referenz und ihrer Querverweise", "此参考号及其交叉参考号的库存");
                L.A("fi.notice", "Direct source comparisons require application verification. Quantities are shown separately for each stock item and warehouse.", "Vérifiez l'application des correspondances directes sourcées. Les quantités sont séparées par article et entrepôt.", "Verifique la aplicación de las comparaciones directas documentadas. Las cantidades se separan por artículo y almacén.", "Die Anwendung direkter Quellenvergleiche prüfen. Mengen werden je Bestandsartikel und Lager getrennt angezeigt.", "直接来源对照关系需要核实具体应用。数量按库存物料和仓库分别显示。");
                L.A("fi.available", "In stock", "En stock", "Disponible", "Auf Lager", "有库存");
                L.A("fi.zero", "No stock", "Stock nul", "Sin existencias", "Kein Bestand", "无库存");
                L.A("fi.absent", "Not in inventory", "Absent du stock", "No registrado", "Kein Bestandsartikel", "库存中未记录");
                L.A("fi.unvalidated", "Notation requires review", "Notation à vérifier", "Notación por verificar", "Schreibweise prüfen", "编号格式待核实");
                L.A("fi.requested", "Selected reference", "Référence sélectionnée", "Referencia seleccionada", "Ausgewählte Referenz", "所选参考号");
                L.A("fi.candidate", "Candidate — verify", "À vérifier", "Candidato por verificar", "Kandidat — prüfen", "待核实");
                L.A("fi.duplicate", "Multiple inventory items share this identity; quantities are separate.", "Plusieurs articles de stock partagent cette identité ; les quantités sont séparées.", "Varios artículos comparten esta identidad; las cantidades están separadas.", "Mehrere Bestandsartikel haben diese Identität; Mengen sind getrennt.", "多个库存物料具有此标识；数量分别显示。");
                L.A("fi.status", "Availability", "Disponibilité", "Disponibilidad", "Verfügbarkeit", "库存状态");
                L.A("fi.match", "Reference / relation", "Référence / relation", "Referencia / relación", "Referenz / Beziehung", "参考号／关系");
                L.A("up.relation.source_cross_reference", "Source cross-reference", "Correspondance sourcée", "Referencia cruzada documentada", "Quellen-Querverweis", "来源交叉参考");
                L.A("fi.brand", "Brand", "Marque", "Marca", "Marke", "品牌");
                L.A("fi.number", "Reference", "Référence", "Referencia", "Referenz", "参考号");
                L.A("fi.name", "Description", "Désignation", "Descripción", "Beschreibung", "描述");
                L.A("fi.quantity", "Quantity", "Quantité", "Cantidad", "Menge", "数量");
                L.A("fi.warehouse", "Warehouse", "Entrepôt", "Almacén", "Lager", "仓库");
                L.A("fi.bin", "Shelf / bin", "Rayon / case", "Estante / ubicación", "Regal / Fach", "货架／库位");
                L.A("fi.item", "Stock item ID", "ID article stock", "ID de artículo", "Bestandsartikel-ID", "库存物料编号");
                L.A("fi.checked", "Checked at {0}", "Vérifié à {0}", "Consultado a las {0}", "Geprüft um {0}", "查询时间：{0}");
                L.A("fi.notes", "Notes: {0}", "Remarques : {0}", "Notas: {0}", "Notizen: {0}", "备注：{0}");
            }
            // The caller passes the key without its prefix; for example, T("check") looks up
            // "fi.check".
            return L.T("fi." + key);
        }
    }

    // Favourites and history: one local database per workspace, actor and trial state.
    internal sealed class SavedFinderPart
    {
        /// <summary>
        /// The four fields map one-to-one onto the columns of the favourite table, and together
        /// they form its primary key.
        /// </summary>
        public string Catalogue;
        public string Brand;
        public string Number;
        public string CatalogId;
    }

    internal sealed class FinderSavedStore
    {
        internal readonly string FilePath;

        /// <summary>
        /// Only stores the path. No directory or database is created until Open runs.
        /// </summary>
        internal FinderSavedStore(string filePath) { FilePath = filePath; }

        /// <summary>
        /// The key joins the upper-cased full workspace path, the actor and the trial flag, each
        /// separated by newlines. For example, "C:\Shop\" and "c:\shop" both normalize to
        /// "C:\SHOP", so they share one file. A different actor or trial flag gives a different
        /// file. Because a null actor concatenates as empty text, it shares the file of an empty
        /// actor.
        /// </summary>
        internal static string PathFor(string localRoot, string workspace, string actor, bool trial)
        {
            string key = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant() + "\ncustomer\n" +
                actor + (trial ? "\ntrial" : "\nregular");
            // BitConverter writes each hash byte as two uppercase hex digits separated by dashes.
            // With the dashes removed, the name is 64 hex characters plus ".sqlite3".
            using (SHA256 sha = SHA256.Create()) return Path.Combine(localRoot,
                BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(key))).Replace("-", "") + ".sqlite3");
        }

        private FairSqliteDb Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            FairSqliteDb db = new FairSqliteDb(FilePath, false);
            try
            {
                // Query uses NOCASE and catalogue uses the default binary comparison. So "abc" and
                // "ABC" count as the same entry only within an identically spelled catalogue.
                db.Execute("CREATE TABLE IF NOT EXISTS recent(catalogue TEXT NOT NULL,query TEXT COLLATE NOCASE NOT NULL,UNIQUE(catalogue,query))");
                // After every insert, all but the 20 highest rowids are deleted, so the history
                // never exceeds 20 entries.
                db.Execute("CREATE TRIGGER IF NOT EXISTS recent_limit AFTER INSERT ON recent BEGIN DELETE FROM recent WHERE rowid NOT IN (SELECT rowid FROM recent ORDER BY rowid DESC LIMIT 20); END");
                db.Execute("CREATE TABLE IF NOT EXISTS favourite(catalogue TEXT NOT NULL,brand TEXT NOT NULL,number TEXT NOT NULL,catalog_id TEXT NOT NULL,PRIMARY KEY(catalogue,brand,number,catalog_id))");
                return db;
            }
            catch
            {
                // Disposes the connection if schema setup throws, then rethrows, so a failed open
                // does not leave a connection behind.
                db.Dispose();
                throw;
            }
        }

        internal void Remember(string catalogue, string query)
        {
            // A null query becomes empty, and surrounding whitespace is removed before the length
            // checks. For example, " x " trims to "x", which has length 1 and is skipped.
            query = (query ?? "").Trim();
            if (string.IsNullOrEmpty(catalogue) || query.Length < 2 || query.Length > 512 || query.Any(char.IsControl)) return;
            // When a search repeats, REPLACE deletes the conflicting row and inserts a new one
            // with a new rowid. This moves the entry to the top of Recent and stores the newer
            // spelling.
            using (FairSqliteDb db = Open()) db.Execute("INSERT OR REPLACE INTO recent(catalogue,query) VALUES(?,?)", catalogue, query);
        }

        internal void ClearRecent()
        {
            // Skips opening when the file is absent, so clearing never creates an empty database.
            if (!File.Exists(FilePath)) return;
            using (FairSqliteDb db = Open()) db.Execute("DELETE FROM recent");
        }

        internal List<string[]> Recent()
        {
            if (!File.Exists(FilePath)) return new List<string[]>();
            // Highest rowid first means newest first. Each array holds the catalogue, then the
            // query.
            using (FairSqliteDb db = Open()) return db.Query("SELECT catalogue,query FROM recent ORDER BY rowid DESC");
        }

        internal List<SavedFinderPart> Favourites()
        {
            if (!File.Exists(FilePath)) return new List<SavedFinderPart>();
            // The NOCASE collation applies only to number. Catalogue and brand sort with binary
            // comparison.
            using (FairSqliteDb db = Open()) return db.Query("SELECT catalogue,brand,number,catalog_id FROM favourite ORDER BY catalogue,brand,number COLLATE NOCASE")
                .Select(r => new SavedFinderPart { Catalogue = r[0], Brand = r[1], Number = r[2], CatalogId = r[3] }).ToList();
        }

        /// <summary>
        /// If save is true, the part is inserted, and an exact duplicate is ignored by the primary
        /// key. If save is false, only a row matching all four fields exactly is deleted. Both
        /// paths open the database, so either can create the file.
        /// </summary>
        internal void SetFavourite(SavedFinderPart p, bool save)
        {
            using (FairSqliteDb db = Open()) db.Execute(save
                ? "INSERT OR IGNORE INTO favourite(catalogue,brand,number,catalog_id) VALUES(?,?,?,?)"
                : "DELETE FROM favourite WHERE catalogue=? AND brand=? AND number=? AND catalog_id=?",
                p.Catalogue, p.Brand, p.Number, p.CatalogId);
        }
    }
}
