/*
 * Keeps one small preference file for each workspace, shipment and actor, holding the path of a
 * local JSON event file, along with the localized texts for that feature. Preference derives the
 * preference file's name. Save validates a path with LocalFile and writes it through
 * SupplierDeskStore.Atomic. Read loads the path back and runs LocalFile again, so a stored path
 * that no longer qualifies fails on read.
 */
using System;
using System.IO;
using System.Text;

namespace ValroLor {
// One local preference per shipment and reporting operator. The selected file
// remains the only Carrier Events source.
static class CarrierFileLink {
    private static string P(string en, string fr, string es, string de, string zh) { return ReadabilityText.P(en, fr, es, de, zh); }
    internal static string Menu { get { return P("Linked event file", "Fichier de suivi lié", "Archivo de eventos vinculado", "Verknüpfte Ereignisdatei", "关联的事件文件"); } }
    internal static string Choose { get { return P("Choose a local event file…", "Choisir un fichier de suivi local…", "Elegir un archivo de eventos local…", "Lokale Ereignisdatei auswählen…", "选择本地事件文件…"); } }
    internal static string Link { get { return P("Check this file when I open this shipment", "Vérifier ce fichier à l’ouverture de cette expédition", "Comprobar este archivo al abrir este envío", "Diese Datei beim Öffnen dieser Sendung prüfen", "打开此货运单时检查此文件"); } }
    internal static string Forget { get { return P("Unlink event file", "Dissocier le fichier de suivi", "Desvincular archivo de eventos", "Verknüpfung aufheben", "解除事件文件关联"); } }
    internal static string LocalOnly { get { return P("Choose a JSON event file on a local drive.", "Choisissez un fichier JSON de suivi sur un disque local.", "Elija un archivo JSON de eventos en una unidad local.", "Wählen Sie eine JSON-Ereignisdatei auf einem lokalen Laufwerk.", "请选择本地磁盘上的 JSON 事件文件。"); } }
    internal static string Linked { get { return P("The event file will be checked when this shipment opens.", "Le fichier de suivi sera vérifié à l’ouverture de cette expédition.", "El archivo de eventos se comprobará al abrir este envío.", "Die Ereignisdatei wird beim Öffnen dieser Sendung geprüft.", "打开此货运单时将检查事件文件。"); } }
    internal static string Unlinked { get { return P("Event file unlinked.", "Fichier de suivi dissocié.", "Archivo de eventos desvinculado.", "Verknüpfung zur Ereignisdatei aufgehoben.", "已解除事件文件关联。"); } }
    internal static string Unavailable { get { return P("The linked event file could not be checked. Use Linked event file to choose it again.", "Impossible de vérifier le fichier de suivi. Choisissez-le à nouveau dans Fichier de suivi lié.", "No se pudo comprobar el archivo. Vuelva a elegirlo en Archivo de eventos vinculado.", "Die Ereignisdatei konnte nicht geprüft werden. Wählen Sie sie unter Verknüpfte Ereignisdatei erneut aus.", "无法检查已关联的事件文件。请在“关联的事件文件”中重新选择。"); } }
    internal static string Result { get { return P("Linked file: {0} new, {1} already present, {2} skipped.", "Fichier lié : {0} nouveaux, {1} déjà présents, {2} ignorés.", "Archivo vinculado: {0} nuevos, {1} ya presentes y {2} omitidos.", "Verknüpfte Datei: {0} neu, {1} bereits vorhanden, {2} übersprungen.", "关联文件：新增 {0}，已有 {1}，跳过 {2}。"); } }

    /// <summary>
    /// The workspace is made absolute, stripped of trailing separators and upper-cased, while
    /// shipment and actor keep their case; 'C:\Work\' becomes 'C:\WORK'. The SHA-256 of the joined
    /// UTF-8 text, written as 64 upper-case hex digits, names the file, so the file name does not
    /// spell out the identity.
    /// </summary>
    internal static string Preference(string workspace, string shipment, string actor) {
        if (string.IsNullOrWhiteSpace(shipment) || string.IsNullOrWhiteSpace(actor)) throw new InvalidOperationException();
        string identity = Path.GetFullPath(workspace).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant() + "\n" + shipment + "\n" + actor;
        string digest;
        using (var hash = System.Security.Cryptography.SHA256.Create()) digest = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(identity))).Replace("-", "");
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaDor", "CarrierFileLinks", digest + ".txt");
    }

    internal static string LocalFile(string value) {
        // Rejects blank or over-long text, relative paths, paths starting with two backslashes,
        // and any extension other than .json compared ignoring case.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 32767 || !Path.IsPathRooted(value) || value.StartsWith(@"\\", StringComparison.Ordinal) || !string.Equals(Path.GetExtension(value), ".json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(LocalOnly);
        string full = Path.GetFullPath(value);
        // The value must already be its own full path, so forms with "..", an alternate data
        // stream colon or a non-drive root (other than "/" where that is the platform's root) fail
        // instead of being silently rewritten.
        if (full.Length < 3 || (full[1] != ':' && !(full[0] == '/' && Path.DirectorySeparatorChar == '/')) || full.IndexOf(':', 2) >= 0 || !string.Equals(full, value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(LocalOnly);
        // Only fixed and removable drive types pass; network, optical and RAM drives are rejected.
        var drive = new DriveInfo(Path.GetPathRoot(full));
        if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable) throw new InvalidDataException(LocalOnly);
        // The ancestor directories are checked before the file's own attributes;
        // File.GetAttributes throws if the file does not exist.
        CheckLocalDirectory(new DirectoryInfo(Path.GetDirectoryName(full)));
        if ((File.GetAttributes(full) & (FileAttributes.Directory | FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) throw new InvalidDataException(LocalOnly);
        return full;
    }

    /// <summary>
    /// Pushing from the directory up to the root and then enumerating the stack visits the root
    /// first, so every level down to the file's folder is tested. A reparse point or offline flag
    /// at any level rejects the path.
    /// </summary>
    private static void CheckLocalDirectory(DirectoryInfo directory) {
        var chain = new System.Collections.Generic.Stack<DirectoryInfo>();
        for (var current = directory; current != null; current = current.Parent) chain.Push(current);
        foreach (var current in chain)
            if ((File.GetAttributes(current.FullName) & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0) throw new InvalidDataException(LocalOnly);
    }

    internal static string Read(string preference) {
        byte[] bytes;
        // A missing preference file or folder means no link, so Read returns null; any other read
        // failure propagates.
        try { bytes = SupplierDeskStore.ReadBounded(preference, 131072); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // The strict decoder throws on invalid UTF-8 instead of substituting characters, and the
        // decoded path must pass LocalFile again.
        return LocalFile(new UTF8Encoding(false, true).GetString(bytes));
    }

    internal static void Save(string preference, string file, Action guard) {
        // The event file path is validated and normalized before anything is written, and guard is
        // passed on to SupplierDeskStore.Atomic unchanged.
        SupplierDeskStore.Atomic(preference, Encoding.UTF8.GetBytes(LocalFile(file)), guard, false);
    }
}
}
