/*
 * Builds, checks and runs a separate sample inventory company for users on an active trial lease,
 * stored under local application data apart from the business workspace. Open checks eligibility
 * and derives a hashed folder name from the organization, the actor and the business folder. It
 * holds an exclusive lock file, seeds the company in a staging folder and moves it into place,
 * then checks its marker file and loads it. The returned object keeps the lock open until Dispose,
 * and every write or removal re-checks the lease, the employee permissions and the marker before
 * touching files. TrialSampleText supplies the five-language labels shown with the sample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor {
internal sealed class TrialSampleCompany : IDisposable {
    /// <summary>
    /// File name of the marker written into the company folder; its whole content must equal the
    /// Scope hash for the folder to be accepted.
    /// </summary>
    private const string Marker = "trial-sample-v1.txt";
    private readonly ImsStore original;
    private readonly string actor;
    private readonly string organization;
    private readonly string directory;
    /// <summary>
    /// Expected marker content, recomputed at construction and compared on every guarded write and
    /// on Remove.
    /// </summary>
    private readonly string markerValue;
    /// <summary>
    /// Set only after the company folder has been moved to the trash name, so Current turns false
    /// even if the later delete fails.
    /// </summary>
    private bool removed;
    /// <summary>
    /// Exclusive handle on sample.lock, owned by this object; Dispose sets it to null, which also
    /// makes Current false.
    /// </summary>
    private FileStream gate;
    internal readonly ImsStore Inventory;

    /// <summary>
    /// True when the store is loaded, the lease is an active trial, the employee has data.read, and
    /// at least one of the four modules is both in the plan and readable by the employee.
    /// </summary>
    internal static bool Eligible(ImsStore original) {
        PlanLease lease = PlanAccess.Current;
        if (original == null || !original.Loaded
            || lease == null || !lease.IsActive || !TrialCatalogue.IsTrial(lease)
            || !EmployeeAccess.Has("data.read")) {
            return false;
        }
        string[] requested = { "parts", "stock", "customers", "sales" };
        return requested.Any(module =>
            PlanAccess.Has(module)
                && EmployeeAccess.Has(module == "parts" ? "data.read" : module + ".read"));
    }

    /// <summary>
    /// Case-insensitive containment on full paths with trailing backslashes removed; C:\A\B is
    /// within C:\A, but C:\AB is not, because the root is matched with a separator appended.
    /// </summary>
    private static bool Within(string path, string root) {
        path = Path.GetFullPath(path).TrimEnd('\\');
        root = Path.GetFullPath(root).TrimEnd('\\');
        return string.Equals(path, root, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(root + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the path up through every parent to the drive root and throws if any existing one
    /// is a reparse point; missing parts are skipped, so it can run before a folder is created.
    /// </summary>
    private static void Ordinary(string path) {
        for (DirectoryInfo scan = new DirectoryInfo(path); scan != null; scan = scan.Parent) {
            if ((Directory.Exists(scan.FullName) || File.Exists(scan.FullName))
                && (File.GetAttributes(scan.FullName) & FileAttributes.ReparsePoint) != 0) {
                throw new IOException(
                    "The sample workspace cannot use linked folders or files.");
            }
        }
    }

    /// <summary>
    /// The company folder must be flat: any subfolder, link, or file that SingleFileLink rejects
    /// aborts with an IOException.
    /// </summary>
    private static void OrdinaryFiles(string company) {
        Ordinary(company);
        foreach (string entry in Directory.EnumerateFileSystemEntries(company)) {
            Ordinary(entry);
            if (System.IO.Directory.Exists(entry)) {
                throw new IOException("Unexpected directory inside the sample workspace.");
            }
            // Opened with ReadWrite and Delete sharing so the check is not blocked by other open
            // handles on the file.
            using (FileStream handle = new FileStream(entry,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete)) {
                if (!CatalogueCacheSources.SingleFileLink(handle)) {
                    throw new IOException("The sample workspace cannot contain a shared file.");
                }
            }
        }
    }

    /// <summary>
    /// Hashes organization, user and the uppercased full folder path, separated by newlines, with
    /// SHA-256 and keeps the first 32 of the 64 hex characters, so folders that differ only in case
    /// share one sample.
    /// </summary>
    private static string Scope(string company, string user, string real) {
        string text = company + "\n" + user + "\n"
            + Path.GetFullPath(real).TrimEnd('\\').ToUpperInvariant();
        using (SHA256 hash = SHA256.Create()) {
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text)))
                .Replace("-", string.Empty).Substring(0, 32);
        }
    }

    internal static TrialSampleCompany Open(ImsStore original) {
        if (!Eligible(original)) throw new UnauthorizedAccessException();
        // Eligible does not look at the actor, so the lease is read again together with the
        // current user, and an empty user is refused.
        PlanLease lease = PlanAccess.Current;
        string user = EmployeeAccess.CurrentActor;
        if (lease == null || !lease.IsActive || !TrialCatalogue.IsTrial(lease)
            || string.IsNullOrEmpty(user)) {
            throw new UnauthorizedAccessException();
        }
        string org = lease.OrganizationId;
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrivaDor", "TrialSampleCompanies");
        // Checked both ways so neither tree can sit inside the other.
        if (Within(root, original.Folder) || Within(original.Folder, root)) {
            throw new IOException(
                "The sample and your business workspace must have separate locations.");
        }
        string scoped = Scope(org, user, original.Folder);
        string outer = Path.Combine(root, scoped);
        string company = Path.Combine(outer, "company");
        // Checked before and after creation, because CreateDirectory would follow a link that
        // appears in between.
        Ordinary(outer);
        Directory.CreateDirectory(outer);
        Ordinary(outer);
        string gateName = Path.Combine(outer, "sample.lock");
        Ordinary(gateName);
        // FileShare.None means a second Open for the same scope fails while this handle is held.
        FileStream handle = new FileStream(gateName,
            FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try {
            Ordinary(company);
            if (!Directory.Exists(company)) {
                // Seeding goes into a randomly named folder so a half-written company is never
                // found under the final name; the finally block removes it on failure, and after a
                // successful Move it no longer exists.
                string staging = Path.Combine(outer, ".creating-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(staging);
                try {
                    ImsStore.SeedTrialCompany(staging);
                    File.WriteAllText(Path.Combine(staging, Marker), scoped);
                    // Seeding may take a while, so eligibility, actor and organization are
                    // confirmed again before the result is published.
                    PlanLease present = PlanAccess.Current;
                    if (!Eligible(original) || EmployeeAccess.CurrentActor != user
                        || present == null || present.OrganizationId != org) {
                        throw new UnauthorizedAccessException();
                    }
                    Directory.Move(staging, company);
                } finally {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            string marker = Path.Combine(company, Marker);
            Ordinary(marker);
            // The length limit of 96 bytes is checked before reading, and the content must match
            // this scope's hash exactly.
            if (!File.Exists(marker) || new FileInfo(marker).Length > 96
                || File.ReadAllText(marker) != scoped) {
                throw new InvalidDataException("The sample workspace could not be verified.");
            }
            OrdinaryFiles(company);
            // Loaded read-only first so loading cannot write; any load warning rejects the sample,
            // and only afterwards does it take the business store's ReadOnly setting.
            ImsStore sample = new ImsStore(company) { ReadOnly = true };
            sample.Load();
            if (!sample.Loaded || sample.LoadWarnings.Count != 0) {
                throw new InvalidDataException("The saved sample records could not be loaded.");
            }
            sample.ReadOnly = original.ReadOnly;
            TrialSampleCompany workspace = new TrialSampleCompany(
                original, sample, handle, user, org);
            // Ownership of the lock passes to the new object; clearing the local stops the finally
            // block from closing it.
            handle = null;
            return workspace;
        } finally {
            if (handle != null) handle.Dispose();
        }
    }

    private TrialSampleCompany(ImsStore source, ImsStore sample, FileStream handle,
        string who, string org) {
        original = source;
        Inventory = sample;
        directory = sample.Folder;
        markerValue = Scope(org, who, source.Folder);
        gate = handle;
        actor = who;
        organization = org;
    }

    /// <summary>
    /// Becomes false after Dispose or Remove, or when the lease, its organization, the actor or
    /// data.read no longer match what was captured at Open.
    /// </summary>
    internal bool Current {
        get {
            PlanLease lease = PlanAccess.Current;
            return gate != null && !removed && original.Loaded
                && lease != null && lease.IsActive && TrialCatalogue.IsTrial(lease)
                && lease.OrganizationId == organization
                && EmployeeAccess.Has("data.read")
                && EmployeeAccess.CurrentActor == actor;
        }
    }

    internal bool CanRead(string module) {
        return Current && PlanAccess.Has(module)
            && EmployeeAccess.Has(module == "parts" ? "data.read" : module + ".read");
    }

    /// <summary>
    /// Writes also need the business store to be writable, plus data.write and the specific action
    /// permission.
    /// </summary>
    internal bool CanWrite(string module, string action) {
        return CanRead(module) && !original.ReadOnly && EmployeeAccess.Has("data.write")
            && EmployeeAccess.Has(action);
    }

    /// <summary>
    /// Every mutation runs through this: the permission checks, a check that the store still points
    /// at the captured folder, and a re-check of the files and marker.
    /// </summary>
    private void Guard(string module, string action) {
        if (!CanWrite(module, action) || Inventory.Folder != directory) {
            throw new UnauthorizedAccessException();
        }
        VerifyOwnFiles();
    }

    private void VerifyOwnFiles() {
        OrdinaryFiles(directory);
        string marker = Path.Combine(directory, Marker);
        if (!File.Exists(marker) || new FileInfo(marker).Length > 96
            || File.ReadAllText(marker) != markerValue) {
            throw new InvalidDataException("The sample workspace identity changed.");
        }
    }

    internal void Adjust(int id, decimal qty) {
        Guard("stock", "stock.adjust");
        // The reason and location strings are passed through to the store's own Adjust.
        Inventory.Adjust(id, qty, "Sample company", "main");
    }

    internal ImsCustomer AddCustomer(string name, string address) {
        Guard("customers", "customers.write");
        return Inventory.SaveCustomer(new ImsCustomer {
            Name = name, Address = address, Country = "US"
        });
    }

    internal ImsDoc SaveSale(string type, int buyerId, int itemId, decimal qty) {
        return SaveSale(type, buyerId, new[] { new KeyValuePair<int, decimal>(itemId, qty) });
    }

    internal ImsDoc SaveSale(string type, int buyerId,
        IEnumerable<KeyValuePair<int, decimal>> lines) {
        Guard("sales", "sales.write");
        // Sales pull in items and customers, so both must be readable, and only the FAC and QUO
        // types are accepted.
        if (!CanRead("stock") || !CanRead("customers")
            || (type != "FAC" && type != "QUO")) {
            throw new UnauthorizedAccessException();
        }
        ImsCustomer buyer = Inventory.Customers[buyerId];
        ImsDoc document = new ImsDoc {
            Type = type, Date = ImsStore.Today(), CustomerId = buyer.Id,
            CustName = buyer.Name, CustAddress = buyer.Address,
            CustCountry = buyer.Country, Payment = "VIREMENT",
            Note = TrialSampleText.Title
        };
        // Each line copies the item's number, name and current sale price at the time of saving;
        // the caller supplies only the quantity.
        foreach (KeyValuePair<int, decimal> selected in lines) {
            ImsItem item = Inventory.Items[selected.Key];
            document.Lines.Add(new ImsLine {
                ItemId = item.Id, Number = item.Number, Name = item.Name,
                Qty = selected.Value, Price = item.SalePrice
            });
        }
        // The document is returned as produced by the store's Validate, not the object built here.
        return Inventory.Validate(document);
    }

    internal bool CanRemove {
        get { return Current && !original.ReadOnly && EmployeeAccess.Has("data.write"); }
    }

    internal void Remove() {
        if (!CanRemove) throw new UnauthorizedAccessException();
        VerifyOwnFiles();
        // Removal only proceeds when every file is on this allow-list; a .bak or .tmp suffix is
        // stripped once, so items.tsv.bak passes but items.tsv.bak.tmp does not.
        HashSet<string> known = new HashSet<string>(new[] {
            Marker, "items.tsv", "moves.tsv", "docs.tsv", "lines.tsv", "customers.tsv",
            "audit.tsv", "settings.txt", "warehouse-transfers.tsv", "warehouses.tsv",
            "business-record-lifecycle.tsv"
        }, StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.GetFiles(directory)) {
            string name = Path.GetFileName(file);
            if (name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) {
                name = name.Substring(0, name.Length - 4);
            }
            if (!known.Contains(name)) {
                throw new IOException(
                    "An unrecognised file is present. The sample company was kept.");
            }
        }
        // Renamed to a sibling trash folder first, so the company path vanishes in one step before
        // the slower recursive delete.
        string trash = Path.Combine(Path.GetDirectoryName(directory),
            ".removed-" + Guid.NewGuid().ToString("N"));
        Directory.Move(directory, trash);
        removed = true;
        Directory.Delete(trash, true);
    }

    /// <summary>
    /// Safe to call twice because gate becomes null; after a removal it also deletes the lock file
    /// and the outer folder, which stays if it is not empty, since the IOException is ignored.
    /// </summary>
    public void Dispose() {
        if (gate == null) return;
        string outer = Path.GetDirectoryName(directory);
        gate.Dispose();
        gate = null;
        if (removed) {
            try {
                File.Delete(Path.Combine(outer, "sample.lock"));
                Directory.Delete(outer, false);
            } catch (IOException) {
            }
        }
    }
}

/// <summary>
/// Maps fixed keys to strings in five languages through ReadabilityText.P; an unknown key throws
/// ArgumentException.
/// </summary>
internal static class TrialSampleText {
    internal static string Title { get { return T("title"); } }

    internal static string T(string key) {
        switch (key) {
            case "title": return ReadabilityText.P("Sample company", "Entreprise de démonstration", "Empresa de ejemplo", "Beispielfirma", "示例公司");
            case "open": return ReadabilityText.P("Explore a sample company", "Explorer une entreprise de démonstration", "Explorar una empresa de ejemplo", "Beispielfirma erkunden", "探索示例公司");
            case "clear": return ReadabilityText.P("Remove sample data", "Supprimer les données de démonstration", "Eliminar datos de ejemplo", "Beispieldaten entfernen", "移除示例数据");
            case "clearConfirm": return ReadabilityText.P(
                "Remove this sample company and its saved changes? You can open a fresh sample later.",
                "Supprimer cette entreprise de démonstration et ses modifications ? Vous pourrez ensuite ouvrir un nouvel exemple.",
                "¿Eliminar esta empresa de ejemplo y sus cambios? Podrá abrir un ejemplo nuevo más adelante.",
                "Diese Beispielfirma und ihre Änderungen entfernen? Später können Sie ein neues Beispiel öffnen.",
                "移除此示例公司及其更改？之后可以重新打开全新的示例。");
            case "back": return ReadabilityText.P("Return to my company", "Revenir à mon entreprise", "Volver a mi empresa", "Zur eigenen Firma zurück", "返回我的公司");
            case "hint": return ReadabilityText.P(
                "Fictional records. Changes you save here stay in this sample company.",
                "Données fictives. Vos modifications restent dans cette entreprise de démonstration.",
                "Datos ficticios. Los cambios se guardan en esta empresa de ejemplo.",
                "Fiktive Daten. Änderungen bleiben in dieser Beispielfirma.",
                "此处为虚构记录，保存的更改仅保留在此示例公司。");
            case "parts": return ReadabilityText.P("Parts finder", "Recherche de pièces", "Buscador de piezas", "Teilesuche", "零件查找");
            case "stock": return ReadabilityText.P("Stock", "Stock", "Inventario", "Lager", "库存");
            case "customers": return ReadabilityText.P("Customers", "Clients", "Clientes", "Kunden", "客户");
            case "QUO": return ReadabilityText.P("Quotations", "Devis", "Presupuestos", "Angebote", "报价单");
            case "FAC": return ReadabilityText.P("Invoices", "Factures", "Facturas", "Rechnungen", "发票");
            case "reference": return ReadabilityText.P("Reference", "Référence", "Referencia", "Teilenummer", "零件编号");
            case "name": return ReadabilityText.P("Name", "Nom", "Nombre", "Name", "名称");
            case "address": return ReadabilityText.P("Address", "Adresse", "Dirección", "Adresse", "地址");
            case "quantity": return ReadabilityText.P("Quantity", "Quantité", "Cantidad", "Menge", "数量");
            case "price": return ReadabilityText.P("Unit price (USD)", "Prix unitaire (USD)", "Precio unitario (USD)", "Stückpreis (USD)", "单价 (USD)");
            case "customer": return ReadabilityText.P("Customer", "Client", "Cliente", "Kunde", "客户");
            case "date": return ReadabilityText.P("Date", "Date", "Fecha", "Datum", "日期");
            case "total": return ReadabilityText.P("Total (USD)", "Total (USD)", "Total (USD)", "Gesamt (USD)", "合计 (USD)");
            case "adjust": return ReadabilityText.P("Adjust quantity", "Ajuster la quantité", "Ajustar cantidad", "Menge anpassen", "调整数量");
            case "newCustomer": return ReadabilityText.P("New customer", "Nouveau client", "Nuevo cliente", "Neuer Kunde", "新建客户");
            case "newQuote": return ReadabilityText.P("New quotation", "Nouveau devis", "Nuevo presupuesto", "Neues Angebot", "新建报价单");
            case "newInvoice": return ReadabilityText.P("New invoice", "Nouvelle facture", "Nueva factura", "Neue Rechnung", "新建发票");
            case "details": return ReadabilityText.P("View document", "Voir le document", "Ver documento", "Beleg anzeigen", "查看单据");
            case "find": return ReadabilityText.P("Search", "Rechercher", "Buscar", "Suchen", "搜索");
            case "save": return ReadabilityText.P("Save", "Enregistrer", "Guardar", "Speichern", "保存");
            case "cancel": return ReadabilityText.P("Cancel", "Annuler", "Cancelar", "Abbrechen", "取消");
            case "lines": return ReadabilityText.P("Document lines", "Lignes du document", "Líneas del documento", "Belegpositionen", "单据明细");
            case "part": return ReadabilityText.P("Part", "Pièce", "Pieza", "Teil", "零件");
            case "add": return ReadabilityText.P("Add line", "Ajouter une ligne", "Añadir línea", "Zeile hinzufügen", "添加行");
            case "remove": return ReadabilityText.P("Remove line", "Retirer la ligne", "Eliminar línea", "Zeile entfernen", "移除行");
            default: throw new ArgumentException(key);
        }
    }
}
}
