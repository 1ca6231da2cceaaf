/*
 * Installs, checks and uninstalls the program files of one per-user folder, and moves or removes
 * its shortcuts, as chosen by the operation named on the command line. Main first validates the
 * target folder and sets Root, then takes a session-wide named mutex before it dispatches. After
 * that, every managed path is built by UnderRoot, which needs Root to be set. The Files table of
 * relative paths and SHA-256 hashes decides what install copies, what the marker manifest lists
 * and what uninstall may delete. Failures are raised as exceptions, which Main turns into exit
 * code 20 with the message on stderr.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class SafeDeployment {
    /// <summary>
    /// Case-insensitive ordinal comparer used for every path and hash comparison, so hashes in
    /// upper or lower case and paths in any letter case compare equal.
    /// </summary>
    static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
    const string MarkerName = ".kk-customer-install-v1.tsv";
    const string MarkerMagic = "TellelioNordaraCustomerInstaller-v1";
    const string SmokeMarker = "TellelioNordara isolated installer smoke test v1";
    /// <summary>
    /// Set only by ValidateRoot and read by UnderRoot, so ValidateRoot must run before any other
    /// member that builds a managed path.
    /// </summary>
    static string Root;
    /// <summary>
    /// Managed relative paths, with forward slashes, mapped to their expected uppercase SHA-256
    /// hex. Install writes only these files, and uninstall deletes only these files, and only when
    /// they still match.
    /// </summary>
    static readonly Dictionary<string, string> Files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        {"Business-help/USER-GUIDE.txt","E04BF483CC984CB327F44867FE388948FDABCC1BBB8A78BDD28499B24B23322B"},{"Company-help/USER-GUIDE.txt","2936B709A77DFBE360DB02F53F4C5EC9ADAD0841F191AE3196907EFD4DDBFB8C"},
        {"DEUTZ-help/IMPORT-GUIDE.md","E9F6524FF8FBE0014DAC2E86222E9102AD49CB3017E3BA45B1D4039E917025CD"},{"DEUTZ-help/prepare.py","07F3D31D1552007DCE2DEE1C830C2833BDDE405BF3828E409E398595E944C9E5"},{"DEUTZ-help/USER-GUIDE.txt","4BECE265DA08E2F60820FFABFFCDAF0DB28F513C603F133897D85C7094982D9E"},
        {"Hotels-help/USER-GUIDE.txt","660E46F6C8FD9BDA7B8263286042DD88B5A49790ED2AD6B6350A48C63A9FBAF4"},{"INSTALLER-README.txt","B9DCF2324E00599972200BF06B2677972A6CB8594DF95610388E5B4A1295671B"},{"kk.ico","D042D46D5E5EB1203352CE63919476DC66552B527886DCE65AC26966A0E2AFAE"},
        {"ValroLor.exe","B6FB59CE3A4696F810593C8861A87C7B87575ABDF0D42D56E909000C5E7FF237"},{"Landed-help/USER-GUIDE.txt","A2CEF539FD2CBBBB6EF39245F715E268CB6D0F952CC15FA7111BB63189B447BA"},
        {"Microsoft.Web.WebView2.Core.dll","ACDD517B951829F763D1255F32DF1E6A936CB8623A7EBFF6B8B24172DEDE6BD6"},{"Microsoft.Web.WebView2.WinForms.dll","C66437F80886AECF074804B61AF4CC10AD90A95310C8E0A717F31EA377C26B03"},
        {"Opportunities-help/USER-GUIDE.txt","2D845C30F9EF00B1E8BB01C85BD37A0B35C120E2E90F0ED19FB632C6416CA964"},{"Parts-help/USER-GUIDE.txt","D3C3A089B72CF46114A6556607F91927A94588125D088F48E8F2AD59AFFAF038"},
        {"Ports-help/SOURCES.txt","F1985A4EC8A0030CDDD17CBC4CCBB2E1454CE90450BEB495198BE29C8E14E381"},{"PurchaseOrders-help/TEAM-AND-APPROVALS.txt","F18CFC8F92CA2A0F4D6091AC9217B3086CB8908F1D013335171BC0F63AE36E9A"},
        {"PurchaseOrders-help/USER-GUIDE.txt","BD2205CB3E3C6895C962EA810C8C4D22E840F48E0434A1B95E264E18277617AE"},{"PurchaseOrders-help/WAREHOUSES-AND-CURRENCY.txt","E945FA774CD1860E493B6A1291861E1B76E1BB5E91BD6D07CE43328B13506AC4"},
        {"Readability-help/USER-GUIDE.txt","EFE12EC210B3E336D16DA6E76182A8489B0D11C7EC027F07D666A1A099861A21"},{"README.txt","523960A392677A48CEE859EEC79893AFDEBA3968FF6716BA5AC77B4A46AB6E8D"},
        {"REFERENCE-MANIFEST.json","0FD85A356B5ECD9F9D6FACC3C778AFE827856BA039C06282073ADB83438E5EA1"},{"REFERENCE-NOTICES.txt","B2258A04E1BADFDF5671204E43A838CA279EAB7B6414A4E1B7B97DEC856F31B3"},
        {"SHIPPING-QR-LICENSE.txt","C71D239DF91726FC519C6EB72D318EC65820627232B2F796219E87DCF35D0AB4"},{"SHIPPING-QR-NOTICE.txt","E1BFAE0D4A8D53AD5BDAAA70780CFFAB9AA8B0AC1B7603A941F9CE24A3ADEB9C"},
        {"SQLITE-NOTICE.txt","161203019E7FA8A71A7C5521AAB83EA8747E00B91CEA3E1F8C837EABF4BD8804"},{"sqlite3.dll","BCDD589D95BE8FF0FE38E3E610ED585D8BF6393AD69224E7EF6ADBBB9BF913E2"},
        {"START-HERE.txt","554C4E962C6F0DE776F8D002141F75DE5DBE3FAF10390D129307A307B10B3CCF"},{"TradeFairs-help/LIVE-SEARCH.txt","DB677CBB3472D051F422AEB9B6F3D97F10374C268ECD8A823332BA6522B6DC03"},
        {"TradeFairs-help/PRODUCT-SEARCH.md","207804AFA3E86AE4169CCE0D068FB5CF4C5CA405E14C88C4010BD06D4909C4BE"},{"TradeFairs-help/README-importers.md","DEE4B0D1791D1E6C54CFEE5A29208C4DD45332BC86D1A5B64FF6C1F60EAFAAFC"},
        {"TradeFairs-help/README-updates.md","A6FB09605DEF3C3E9E7A1C5693E9CF2E9C6A90F8CA2EA6958BF8661589FC1D1C"},{"TradeFairs-help/USER-GUIDE.txt","EBA5DDFEDA6EA95716A7B4E92A61D0DEB17BA15DBF283820231CDF66A24DC59B"},
        {"UNICODE-LICENSE.txt","65EB33419E22A297550A811B5B535F5E532F9A7E0114B516C0EA18AFD53C3804"},{"Variants-help/USER-GUIDE.txt","7D7F1B481377B692B38FB1B78529EA14CD0794B1C7BD4AC63B063C1C35878A3E"},
        {"VERSION.txt","0DDEDAD24106EE9F1A2C7D6D07FC6125489E8AA9236088269FC2BC3D24AED585"},{"Volvo-help/prepare.py","6035E8620AE6F0ACFE54B91B999E6FF944D87CCC06A68B795CF49743BF25EE3A"},
        {"Volvo-help/USER-GUIDE.txt","E869D0804B18D2E2FD23920FF0411BC44C860402F000B4892CD2A4BFF919E264"},{"WEBVIEW2-LICENSE.txt","0AF8F1B807512AAE39C2AC1AA4D0CAE65CABECB6FD554B8439A5162A0D6ECA55"},
        {"WEBVIEW2-NOTICE.txt","106423785C5B7EBA0A8E61D1837F2132E9C828E20AD530F565D981C1DF60DD90"},{"WebView2Loader.dll","1D348D3C0A5CB0D985389B68A0FD9BF966C2AED65F5E44BBC0233739B7A57F9E"}
    };
    /// <summary>
    /// Builds the marker text: the magic line, then one "hash&lt;TAB&gt;path" line per file sorted
    /// by path, all CRLF-terminated with a trailing CRLF. RequireMarker parses this same layout.
    /// </summary>
    static string ManifestText { get { return MarkerMagic + "\r\n" + string.Join("\r\n", Files.OrderBy(x => x.Key, Paths).Select(x => x.Value + "\t" + x.Key).ToArray()) + "\r\n"; } }
    /// <summary>
    /// Trimming trailing separators makes "X\dir\" and "X\dir" compare equal, which the exact-match
    /// and prefix tests below rely on.
    /// </summary>
    static string Full(string path) { return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    /// <summary>
    /// Returns 64 uppercase hex characters; callers compare it case-insensitively against the table
    /// or a stored record.
    /// </summary>
    static string Hash(string path) { using (var f = File.OpenRead(path)) using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(f)).Replace("-", ""); }
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null at the
    /// drive root, rejecting any existing component that is a reparse point such as a symlink or
    /// junction; components that don't exist yet are skipped.
    /// </summary>
    static void NoLinks(string path) { for (var p = Full(path); !String.IsNullOrEmpty(p); p = Path.GetDirectoryName(p)) if ((Directory.Exists(p) || File.Exists(p)) && (File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked or redirected installation paths are not supported: " + p); }
    /// <summary>
    /// Each segment is checked before combining, so "a//b", "./x" or "..\x" is refused even where
    /// the full path would still resolve inside Root. The trailing separator in the prefix test
    /// stops a sibling such as "Root-old" from passing as a child.
    /// </summary>
    static string UnderRoot(string relative) { if (Path.IsPathRooted(relative) || relative.Split(new[] { '/', '\\' }).Any(x => x == ".." || x == "." || x == "")) throw new IOException("Invalid managed path."); var p = Full(Path.Combine(Root, relative.Replace('/', '\\'))); if (!p.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Managed path leaves the installation."); NoLinks(p); return p; }
    /// <summary>
    /// Accepts only the exact per-user product folder or a marked smoke-test folder under the temp
    /// path, and rejects any linked component.
    /// </summary>
    static void ValidateRoot(string target) {
        Root = Full(target);
        var productionRoot = Full(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "TellelioNordara"));
        // Automated tests may supply a marked child of the temp folder.
        // Production installs are per-user and must match the product location exactly.
        var isolatedTestRoot = false;
        var tempRoot = Full(Path.GetTempPath());
        // The prefix check includes the separator after the temp path, so only children of temp
        // whose name starts with the smoke prefix reach the marker lookup.
        if (Root.StartsWith(tempRoot + Path.DirectorySeparatorChar + "TellelioNordara-Installer-Smoke-", StringComparison.OrdinalIgnoreCase)) {
            var group = Root;
            while (!Paths.Equals(Path.GetDirectoryName(group), tempRoot) && Path.GetDirectoryName(group) != null) group = Path.GetDirectoryName(group);
            var marker = Path.Combine(group, ".isolated-installer-test");
            isolatedTestRoot = File.Exists(marker) && File.ReadAllText(marker).Trim() == SmokeMarker;
        }
        // Any other folder fails here, before the mutex is taken or any file is touched.
        if (!Paths.Equals(Root, productionRoot) && !isolatedTestRoot) throw new IOException("Install only into the separate per-user customer folder: " + productionRoot);
        NoLinks(Root);
    }
    /// <summary>
    /// Throws if the managed executable is running from this Root or if any managed file is held
    /// open by another process.
    /// </summary>
    static void EnsureClosed() {
        var exe = UnderRoot("ValroLor.exe");
        // Only a process whose main module path equals this Root's executable blocks; copies of
        // the same name run from elsewhere are ignored.
        foreach (var p in Process.GetProcessesByName("ValroLor")) using (p) try { if (Paths.Equals(Full(p.MainModule.FileName), exe)) throw new IOException("Close Tellelio & Nordara Software before updating or uninstalling. Your running program was left open."); }
            catch (Win32Exception) { throw new IOException("Cannot verify a running Tellelio & Nordara Software process. Close it before retrying."); }
            catch (InvalidOperationException) { }
        // Opening each file with FileShare.None fails if any other process holds it open, which
        // also covers handles held by processes other than ValroLor.
        foreach (var rel in Files.Keys) { var p = UnderRoot(rel); if (File.Exists(p)) using (File.Open(p, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
    }
    /// <summary>
    /// Manifest entries for files no longer shipped, accepted by RequireMarker only in install mode
    /// so an older marker still passes and is then rewritten without them.
    /// </summary>
    static bool IsRetiredProgramFile(string file, string hash) {
        return Paths.Equals(file, "DEUTZ-help/DATA-SOURCES.md") && Paths.Equals(hash, "ae982c268cc7ea25890722e13aeae1ac14f4fd970d62d88d44ccd21ff3c89b7d")
            || Paths.Equals(file, "Volvo-help/SOURCES.txt") && Paths.Equals(hash, "f32ae5cd2843b80f812dfb11a23ddfc67ab99952266d3bb467069fdc65124007");
    }
    /// <summary>
    /// Validates the marker manifest. In install mode a missing marker is accepted for a new or
    /// empty Root; every other operation requires an existing marker.
    /// </summary>
    static void RequireMarker(bool installation) {
        var marker = UnderRoot(MarkerName);
        if (!File.Exists(marker)) {
            // The condition groups as !installation || (exists && non-empty): installing into a
            // missing or empty folder is allowed, and anything else without a marker is refused.
            if (!installation || Directory.Exists(Root) && Directory.EnumerateFileSystemEntries(Root).Any()) throw new IOException("The selected directory is not an existing customer installation or a new empty directory.");
            return;
        }
        var lines = File.ReadAllLines(marker); if (lines.Length < 2 || lines[0] != MarkerMagic) throw new IOException("Invalid customer installation marker.");
        var seen = new HashSet<string>(Paths);
        // Blank lines are skipped. Each other line needs exactly one tab, a known or retired path,
        // no repeat of an earlier path, and a 64-character hex hash.
        foreach (var line in lines.Skip(1).Where(x => x.Length > 0)) {
            var p = line.Split('\t');
            if (p.Length != 2 || (!Files.ContainsKey(p[1]) && (!installation || !IsRetiredProgramFile(p[1], p[0]))) || !seen.Add(p[1]) || p[0].Length != 64 || p[0].Any(x => !Uri.IsHexDigit(x)))
                throw new IOException("The customer program manifest was changed or belongs to another installer. Preserve the folder and contact support.");
        }
        if (!seen.Contains("ValroLor.exe")) throw new IOException("Incomplete customer installation marker.");
    }
    /// <summary>
    /// Installs the payload folder over Root. Every payload hash is checked before Root is created
    /// or changed.
    /// </summary>
    static void Install(string payload) {
        RequireMarker(true); EnsureClosed();
        var exe = UnderRoot("ValroLor.exe");
        // Refuses only when the installed executable's FileVersion parses and is greater than the
        // built-in version; a missing file or an unparsable version lets the install go on.
        Version current; if (File.Exists(exe) && Version.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out current) && current > new Version(1, 35, 25, 0)) throw new IOException("A newer customer application is installed. Use its current installer; downgrades are refused.");
        foreach (var x in Files) { var source = Path.Combine(payload, x.Key.Replace('/', '\\')); NoLinks(source); if (!File.Exists(source) || !Paths.Equals(Hash(source), x.Value)) throw new IOException("Embedded customer program verification failed: " + x.Key); }
        Directory.CreateDirectory(Root);
        // The UTC timestamp plus a GUID makes each run's backup folder unique, so the
        // non-overwriting copies below can't collide. Backups are left in place after the install.
        var backup = UnderRoot("_program-backups/" + DateTime.UtcNow.ToString("yyyyMMddTHHmmssfffZ") + "-" + Guid.NewGuid().ToString("N"));
        var targets = new HashSet<string>(Paths);
        // Backs up every existing managed file plus the marker, the uninstaller and its hash
        // record; targets records which ones existed, so a rollback restores those and deletes the
        // rest.
        foreach (var rel in Files.Keys.Concat(new[] { MarkerName, "Uninstall.exe", ".kk-customer-uninstaller.sha256" })) {
            var p = UnderRoot(rel);
            if (File.Exists(p)) { var b = Path.Combine(backup, rel.Replace('/', '\\')); Directory.CreateDirectory(Path.GetDirectoryName(b)); File.Copy(p, b, false); targets.Add(rel); }
        }
        // The stage lives inside Root, on the same volume as the targets, which File.Replace
        // requires.
        var changed = new List<string>(); var stage = UnderRoot(".kk-program-stage-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(stage);
        try {
            // Each file is copied and hashed again once staged, so a payload changed after the
            // first check is caught before any target is replaced.
            foreach (var x in Files) { var sourcePath = Path.Combine(payload, x.Key.Replace('/', '\\')); var staged = Path.Combine(stage, x.Key.Replace('/', '\\')); Directory.CreateDirectory(Path.GetDirectoryName(staged)); File.Copy(sourcePath, staged, false); if (!Paths.Equals(Hash(staged), x.Value)) throw new IOException("Staged program verification failed."); }
            var stagedMarker = Path.Combine(stage, MarkerName); File.WriteAllText(stagedMarker, ManifestText, new UTF8Encoding(false));
            foreach (var x in Files) {
                // EnsureClosed runs again before each replacement, so a program started
                // mid-install aborts the loop and triggers the rollback.
                EnsureClosed(); var target = UnderRoot(x.Key); Directory.CreateDirectory(Path.GetDirectoryName(target));
                var staged = Path.Combine(stage, x.Key.Replace('/', '\\'));
                if (File.Exists(target)) File.Replace(staged, target, null); else File.Move(staged, target);
                // The key is added before the hash check, so a target that fails verification is
                // still undone by the rollback.
                changed.Add(x.Key); if (!Paths.Equals(Hash(target), x.Value)) throw new IOException("Installed program verification failed.");
            }
            var installedMarker = UnderRoot(MarkerName);
            // The marker is replaced only after every file is in place, so a failed run leaves the
            // previous marker untouched.
            if (File.Exists(installedMarker)) File.Replace(stagedMarker, installedMarker, null); else File.Move(stagedMarker, installedMarker);
        } catch {
            // Undoes changes newest first: files that existed before are restored from the backup
            // with overwrite, and files that are new to this install are deleted.
            foreach (var x in changed.AsEnumerable().Reverse()) {
                var target = UnderRoot(x);
                if (targets.Contains(x)) File.Copy(Path.Combine(backup, x.Replace('/', '\\')), target, true); else if (File.Exists(target)) File.Delete(target);
            }
            throw;
        } finally {
            // After success the staged files have already been moved, so this mostly clears
            // leftovers from a failed run. Directories are then removed longest path first, so
            // children go before parents.
            foreach (var rel in Files.Keys.Concat(new[] { MarkerName })) { var p = Path.Combine(stage, rel.Replace('/', '\\')); NoLinks(p); if (File.Exists(p)) File.Delete(p); }
            foreach (var d in Files.Keys.Select(x => Path.GetDirectoryName(Path.Combine(stage, x.Replace('/', '\\')))).Distinct(Paths).OrderByDescending(x => x.Length)) if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d, false);
            if (Directory.Exists(stage) && !Directory.EnumerateFileSystemEntries(stage).Any()) Directory.Delete(stage, false);
        }
        Console.WriteLine("Installed verified customer program/help files. Data and catalogue folders preserved.");
    }
    /// <summary>
    /// Requires an existing marker, then stores the uninstaller's hash so Uninstall deletes it only
    /// while it is unchanged. Hash throws if the uninstaller is missing.
    /// </summary>
    static void RegisterUninstaller() { RequireMarker(false); var u = UnderRoot("Uninstall.exe"); File.WriteAllText(UnderRoot(".kk-customer-uninstaller.sha256"), Hash(u), new UTF8Encoding(false)); }
    static void Uninstall() {
        RequireMarker(false); EnsureClosed(); var dirs = new HashSet<string>(Paths);
        // A file is deleted only when its hash still matches the table; changed files are kept and
        // reported. Parent folders other than Root are collected for the empty-folder sweep.
        foreach (var x in Files) { var p = UnderRoot(x.Key); if (File.Exists(p) && Paths.Equals(Hash(p), x.Value)) File.Delete(p); else if (File.Exists(p)) Console.WriteLine("Preserved modified program/help file: " + x.Key); var d = Path.GetDirectoryName(p); if (!Paths.Equals(d, Root)) dirs.Add(d); }
        // The record is deleted once the uninstaller is gone, either just deleted or already
        // missing; a changed uninstaller keeps both. The marker file itself stays.
        var uninstaller = UnderRoot("Uninstall.exe"); var record = UnderRoot(".kk-customer-uninstaller.sha256"); if (File.Exists(uninstaller) && File.Exists(record) && Paths.Equals(Hash(uninstaller), File.ReadAllText(record).Trim())) File.Delete(uninstaller); if (!File.Exists(uninstaller) && File.Exists(record)) File.Delete(record);
        // Longest paths first, so nested folders are emptied before their parents are tested; only
        // empty folders are deleted.
        foreach (var d in dirs.OrderByDescending(x => x.Length)) if (Directory.Exists(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d, false);
        Console.WriteLine("Removed unchanged customer program files. Data, catalogues, backups and modified files preserved.");
    }
    static int Main(string[] args) {
        try {
            // argv[0] is operation; argv[1] is always the managed directory.
            if (args.Length < 2) throw new ArgumentException("Expected operation and customer installation directory.");
            ValidateRoot(args[1]);
            // The Local\ mutex is per session, and WaitOne(0) fails at once instead of waiting
            // when another instance holds it.
            bool created; using (var m = new Mutex(false, @"Local\TellelioNordara-Customer-Installer-v1", out created)) { if (!m.WaitOne(0)) throw new IOException("Another customer installer is running."); try {
                // install needs exactly three arguments and the shortcut operations exactly four;
                // uninstall, register-uninstaller and check accept extra arguments.
                if (args[0] == "install" && args.Length == 3) Install(Full(args[2])); else if (args[0] == "uninstall") Uninstall(); else if (args[0] == "register-uninstaller") RegisterUninstaller();
                else if (args[0] == "migrate-shortcuts" && args.Length == 4) CustomerShortcuts(args[2], args[3], false);
                else if (args[0] == "remove-shortcuts" && args.Length == 4) CustomerShortcuts(args[2], args[3], true);
                else if (args[0] == "check") { RequireMarker(false); EnsureClosed(); Console.WriteLine("Verified safe customer installation and closed program."); }
                else throw new ArgumentException("Unknown installer operation.");
            } finally { m.ReleaseMutex(); } }
            return 0;
        } catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 20; }
    }
    /// <summary>
    /// Allows the real current-user shell folder or the matching folder under Root's
    /// _integration-smoke directory. UnderRoot requires Root, which Main sets first.
    /// </summary>
    static void ValidateShellRoot(string path, Environment.SpecialFolder folder, string isolatedName) {
        var rootPath = Full(path);
        var expected = Full(Environment.GetFolderPath(folder));
        var isolated = UnderRoot("_integration-smoke/" + isolatedName);
        if (!Paths.Equals(rootPath, expected) && !Paths.Equals(rootPath, isolated)) throw new IOException("Shortcut destination is not a supported current-user shell folder.");
        NoLinks(rootPath);
    }
    /// <summary>
    /// Reads a .lnk target through the WScript.Shell COM object. Any failure returns false, so
    /// callers keep the file instead of changing it.
    /// </summary>
    static bool ShortcutTargets(string path, string expected) {
        object shell = null; object shortcut = null;
        try {
            if (!File.Exists(path)) return false; NoLinks(path);
            shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true));
            shortcut = shell.GetType().InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { path });
            string target = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath", System.Reflection.BindingFlags.GetProperty, null, shortcut, null));
            // Relative or empty targets never match. A rooted target is normalized with Full
            // before it is compared with the expected managed path.
            return !String.IsNullOrEmpty(target) && Path.IsPathRooted(target) && Paths.Equals(Full(target), expected);
        } catch (Exception) { return false; }
        finally {
            if (shortcut != null && System.Runtime.InteropServices.Marshal.IsComObject(shortcut)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shortcut);
            if (shell != null && System.Runtime.InteropServices.Marshal.IsComObject(shell)) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }
    /// <summary>
    /// Copies the shortcut and deletes the original only if the copy and the original both still
    /// point at the expected file and hash the same as before the copy.
    /// </summary>
    static void MigrateShortcut(string oldPath, string newPath, string expected) {
        if (!File.Exists(oldPath)) return;
        // An existing shortcut under the new name is never overwritten; the old one is kept
        // instead.
        if (!ShortcutTargets(oldPath, expected) || File.Exists(newPath)) { Console.WriteLine("Preserved existing shortcut: " + oldPath); return; }
        try {
            NoLinks(newPath); Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            var originalHash = Hash(oldPath); File.Copy(oldPath, newPath, false);
            if (ShortcutTargets(newPath, expected) && Paths.Equals(Hash(newPath), originalHash) && ShortcutTargets(oldPath, expected) && Paths.Equals(Hash(oldPath), originalHash)) { File.Delete(oldPath); Console.WriteLine("Renamed verified customer shortcut: " + newPath); }
            else Console.WriteLine("Preserved original shortcut because rename verification failed: " + oldPath);
        } catch (Exception) { Console.WriteLine("Preserved original shortcut because it could not be renamed safely: " + oldPath); }
    }
    /// <summary>
    /// Deletes only a shortcut whose target is the expected managed file; other shortcuts with the
    /// same name are left alone.
    /// </summary>
    static void RemoveShortcut(string path, string expected) {
        if (!ShortcutTargets(path, expected)) return;
        try { File.Delete(path); } catch (IOException) { Console.WriteLine("Preserved unavailable shortcut: " + path); } catch (UnauthorizedAccessException) { Console.WriteLine("Preserved unavailable shortcut: " + path); }
    }
    static void RemoveEmptyShortcutDirectory(string path) {
        try { NoLinks(path); if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0) Directory.Delete(path, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Old and new shortcut names are paired by index across the two arrays, and both roots are
    /// checked before any shortcut is touched.
    /// </summary>
    static void CustomerShortcuts(string startRoot, string desktopRoot, bool remove) {
        RequireMarker(false); ValidateShellRoot(startRoot, Environment.SpecialFolder.Programs, "StartMenu"); ValidateShellRoot(desktopRoot, Environment.SpecialFolder.DesktopDirectory, "Desktop");
        var initial = Path.Combine(startRoot, "Tellelio & Nordara (Customer)"); var current = Path.Combine(startRoot, "Tellelio & Nordara Software");
        var oldNames = new[] { Path.Combine(initial, "Tellelio & Nordara.lnk"), Path.Combine(initial, "Getting started.lnk"), Path.Combine(desktopRoot, "Tellelio & Nordara (Customer).lnk") };
        var newNames = new[] { Path.Combine(current, "Tellelio & Nordara Software.lnk"), Path.Combine(current, "Getting started.lnk"), Path.Combine(desktopRoot, "Tellelio & Nordara Software.lnk") };
        // Index 1 is the getting-started link and points at START-HERE.txt. The other two point at
        // ValroLor.exe.
        for (var i = 0; i < oldNames.Length; i++) { var expected = UnderRoot(i == 0 ? "ValroLor.exe" : (i == 1 ? "START-HERE.txt" : "ValroLor.exe")); if (remove) { RemoveShortcut(oldNames[i], expected); RemoveShortcut(newNames[i], expected); } else MigrateShortcut(oldNames[i], newNames[i], expected); }
        // The old Start menu folder is removed when empty in both modes; the current one only when
        // removing.
        RemoveEmptyShortcutDirectory(initial); if (remove) RemoveEmptyShortcutDirectory(current);
    }
}
