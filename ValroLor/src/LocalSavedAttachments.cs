/*
 * Lists saved attachment files for two record sections and copies a chosen one out of the business
 * folder. Supplier documents come from a documents.tsv ledger in each supplier folder, and expense
 * attachments come from items returned by LocalRecordXmlSource.ExpenseAttachments. Sections
 * exposes both as section descriptors whose row callbacks run Rows, then Entries, then one of the
 * two enumerators. Each Attachment becomes a six-column row through Values. Copy looks up the
 * picked row again, requires that all its values still match, and writes the copy through a
 * temporary file placed next to the destination.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ValroLor
{
    internal static class LocalSavedAttachments
    {
        internal const string Dossier = "supplier-documents";
        internal const string Expenses = "expense-documents";
        /// <summary>
        /// The six columns match, in order, the array that Attachment.Values returns.
        /// </summary>
        private const string Header = "workspace_record\tfile_name\ttype\tbytes\tmodified_utc\tnotes";
        internal static IEnumerable<LocalRecordsReader.Section> Sections()
        {
            yield return new LocalRecordsReader.Section(Dossier, "data.read", Header,
                LocalRecordsReader.P("Supplier documents", "Documents fournisseurs", "Documentos de proveedores",
                    "Lieferantendokumente", "供应商文件"), (folder, key) => Rows(folder, Dossier, key), null, false);
            yield return new LocalRecordsReader.Section(Expenses, "landed.read", Header,
                LocalRecordsReader.P("Shipment expense attachments", "Justificatifs de frais d’expédition",
                    "Adjuntos de gastos de envío", "Belege der Versandkosten", "货运费用附件"),
                (folder, key) => Rows(folder, Expenses, key), null, false);
        }
        private sealed class Attachment
        {
            internal string Record;
            internal string FilePath;
            internal string Type;
            internal string Note;
            /// <summary>
            /// The size is written in invariant culture and the modified time in round-trip "o"
            /// format. Copy compares these strings against the selected row, so any change in
            /// length or write time makes the selection stale.
            /// </summary>
            internal string[] Values()
            {
                LocalRecordsReader.CheckPath(FilePath);
                var file = new FileInfo(FilePath);
                return new[] { Record, file.Name, Type,
                    file.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    file.LastWriteTimeUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture), Note };
            }
        }
        /// <summary>
        /// A name qualifies only when all three Dossiers checks pass.
        /// </summary>
        private static bool DocumentName(string name) { return Dossiers.PlainName(name) && Dossiers.Opens(name) && !Dossiers.IsProgram(name); }
        private static IEnumerable<Attachment> SupplierDocuments(string workspace, string key)
        {
            var root = Dossiers.Root(workspace);
            if (!LocalSavedRecords.Exists(root)) yield break;
            // Ordinal name order keeps the rows in a stable order across refreshes.
            foreach (var folder in new DirectoryInfo(root).EnumerateDirectories().OrderBy(d => d.Name, StringComparer.Ordinal))
            {
                // Because && binds tighter than ||, a non-null key limits the scan to the folder
                // with exactly that name. Folders starting with "_" and hidden, system or
                // reparse-point folders are skipped whether or not a key is given.
                if (key != null && folder.Name != key || folder.Name.StartsWith("_", StringComparison.Ordinal) || (folder.Attributes & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                var ledger = Path.Combine(folder.FullName, "documents.tsv");
                if (!LocalSavedRecords.Exists(ledger)) continue;
                var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var stream = new FileStream(ledger, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var text = new StreamReader(stream, new UTF8Encoding(false, true), true))
                {
                    // A ledger larger than 16 MiB (16,777,216 bytes) throws with the folder name
                    // as the message, which ends the whole enumeration.
                    if (stream.Length > 16L * 1024 * 1024) throw new InvalidDataException(folder.Name);
                    for (string line; (line = text.ReadLine()) != null; )
                    {
                        var p = line.Split('\t');
                        // A line needs at least a file name and a type field. A repeated name,
                        // compared without case, is ignored so that the first line wins. Names
                        // failing DocumentName never enter declared.
                        if (p.Length < 2 || !DocumentName(p[0]) || !declared.Add(p[0])) continue;
                        var path = Path.Combine(folder.FullName, p[0]);
                        if (!LocalSavedRecords.Exists(path) || Dossiers.Helper(path)) continue;
                        // An unknown type becomes "other". The note is the fourth field, and the
                        // third field is not read.
                        yield return new Attachment { Record = folder.Name, FilePath = path,
                            Type = Dossiers.Types.Contains(p[1]) ? p[1] : "other", Note = p.Length > 3 ? p[3] : "" };
                    }
                }
            }
        }
        private static IEnumerable<Attachment> ExpenseDocuments(string workspace, string key)
        {
            foreach (var item in LocalRecordXmlSource.ExpenseAttachments(workspace, key))
            {
                // For example, "docs/S1/invoice.pdf" splits into docs, S1 and invoice.pdf, and it
                // is accepted only when S1 equals the item's record item[0]. Any other depth is
                // skipped.
                var declared = item[3].Replace('/', '\\').Split('\\');
                if (declared.Length != 3 || declared[0] != "docs" || declared[1] != item[0] || !DocumentName(declared[2])) continue;
                // The path is resolved as workspace\shipments\docs\record\file.
                var path = Path.Combine(workspace, "shipments", declared[0], declared[1], declared[2]);
                if (!LocalSavedRecords.Exists(path) || Dossiers.Helper(path)) continue;
                yield return new Attachment { Record = item[0], FilePath = path, Type = item[2], Note = item[1] };
            }
        }
        private static IEnumerable<Attachment> Entries(string workspace, string section, string key)
        {
            if (section == Dossier) return SupplierDocuments(workspace, key);
            if (section == Expenses) return ExpenseDocuments(workspace, key);
            // Only the two known section names are valid.
            throw new InvalidOperationException(LocalRecordsReader.Title);
        }
        private static IEnumerable<string[]> Rows(string workspace, string section, string key)
        {
            foreach (var entry in Entries(workspace, section, key)) yield return entry.Values();
        }
        internal static bool IsAttachment(LocalRecordsReader.Section section) { return section != null && (section.FileName == Dossier || section.FileName == Expenses); }
        internal static void Copy(LocalRecordsReader source, LocalRecordsReader.Section section, string[] selected, string destination)
        {
            if (!IsAttachment(section) || !source.Can(section, true)) throw new UnauthorizedAccessException(LocalRecordsReader.Title);
            if (selected == null || selected.Length != 6) throw new InvalidDataException(LocalRecordsReader.Title);
            // The selected row's record key narrows the scan, and the file name plus all six
            // current values must match. A changed or removed file therefore yields null.
            var held = Entries(source.Folder, section.FileName, selected[0]).FirstOrDefault(f => Path.GetFileName(f.FilePath) == selected[1] && f.Values().SequenceEqual(selected));
            if (held == null) throw new FileNotFoundException(LocalRecordsReader.P(
                "Refresh the file list and select the document again.",
                "Actualisez la liste et sélectionnez à nouveau le document.",
                "Actualice la lista y seleccione de nuevo el documento.",
                "Aktualisieren Sie die Liste und wählen Sie das Dokument erneut.",
                "请刷新列表并重新选择文件。"));
            var target = Path.GetFullPath(destination); var folder = Path.GetDirectoryName(target); LocalRecordsReader.CheckPath(folder);
            // The trailing separator means a sibling folder that only shares the name prefix still
            // counts as outside the source folder.
            if (!DocumentName(Path.GetFileName(target)) || !string.Equals(Path.GetExtension(target), Path.GetExtension(held.FilePath), StringComparison.OrdinalIgnoreCase) ||
                target.StartsWith(source.Folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || File.Exists(target))
                throw new IOException(LocalRecordsReader.P(
                    "Choose a new file outside the business folder with the original extension.",
                    "Choisissez un nouveau fichier hors du dossier de l’entreprise avec l’extension d’origine.",
                    "Elija un archivo nuevo fuera de la carpeta de la empresa con la extensión original.",
                    "Wählen Sie eine neue Datei außerhalb des Geschäftsordners mit der ursprünglichen Endung.",
                    "请在业务文件夹外选择新文件，并保留原扩展名。"));
            // Creating the temporary file in the destination folder keeps the final File.Move
            // within one directory.
            var temp = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".tmp");
            // The finally block deletes a leftover temporary file after any failure, clearing
            // read-only first so the delete succeeds.
            try
            {
                // The source is held open with FileShare.Read, so no other writer can open it
                // while the values are rechecked and the copy runs.
                using (var input = new FileStream(held.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (!held.Values().SequenceEqual(selected)) throw new IOException(LocalRecordsReader.Title);
                    File.Copy(held.FilePath, temp, false);
                    // Permission is checked again just before the copy becomes visible at the
                    // target.
                    if (!source.Can(section, true)) throw new UnauthorizedAccessException(LocalRecordsReader.Title);
                    // File.Move throws if a file appeared at the target after the earlier
                    // existence check.
                    File.Move(temp, target);
                }
            }
            finally { if (File.Exists(temp)) { File.SetAttributes(temp, File.GetAttributes(temp) & ~FileAttributes.ReadOnly); File.Delete(temp); } }
        }
    }
}
