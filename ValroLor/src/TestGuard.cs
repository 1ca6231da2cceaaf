using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
  // Self-test support: a fault anywhere in the app becomes an error file for the test to inspect,
  // instead of a dialog. Installed only under test switches, so a normal run writes no reports.
  internal static class TestGuard
  {
    // The command-line switches that run a self-test.
    public static readonly string[] Switches = { "--machtest", "--trtest", "--selftest",
      "--lctest", "--tktest", "--fxtest", "--imstest", "--paltest", "--erptest", "--shot", "--fairtest", "--fairuitest", "--fairlivetest" };

    // A test store gets a default currency and VAT rate unless it already holds data or a
    // currency, and always a synthetic company.
    internal static void SyntheticCompany(ImsStore store)
    {
      // A settings file, any documents or moves, a company profile, or a non-blank currency each
      // count as existing data. Their currency and VAT rate are then left as they are.
      bool seededCurrency = File.Exists(Path.Combine(store.Folder, "settings.txt"))
        || store.Docs.Count != 0 || store.Moves.Count != 0
        || store.Settings.ContainsKey("company.profile.v1")
        || (store.Settings.TryGetValue("currency", out string current) && !string.IsNullOrWhiteSpace(current));
      if (!seededCurrency)
      {
        store.Settings["currency"] = "DZD";
        store.Settings["tva"] = "19";
      }
      // Always synthetic: an invoice picture must never carry a real company, whatever the store
      // already holds
      store.Settings["company"] = "SYNTHETIC TEST COMPANY";
      store.Settings["address"] = "SYNTHETIC TEST ADDRESS";
      store.Settings["nif"] = "000000000000001";
      store.Settings["nis"] = "000000000000002";
      store.Settings["rc"] = "SYNTHETIC-RC";
    }

    // Removes stale error and result files, then routes every unhandled exception to Fail.
    public static void Install(string file, string result)
    {
      errorFile = file;
      resultFile = result;
      try
      {
        // Stale reports are removed, so an error file that is present afterwards always comes from
        // this run.
        if (File.Exists(file)) File.Delete(file);
      }
      catch (Exception) { /* stale report from an earlier run */ }
      try
      {
        if (result != null && File.Exists(result)) File.Delete(result);
      }
      catch (Exception) { /* a stale result file must not outlive its aggregation */ }
      // CatchException sends UI-thread exceptions to ThreadException instead of the default error
      // dialog.
      Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
      Application.ThreadException += (s, e) => Fail(e.Exception);
      // This catches exceptions on other threads. When ExceptionObject is not an Exception, Fail
      // receives null and writes "unknown error".
      AppDomain.CurrentDomain.UnhandledException += (s, e) => Fail(e.ExceptionObject as Exception);
    }

    public static void Fail(Exception ex)
    {
      try
      {
        string dir = Path.GetDirectoryName(Path.GetFullPath(errorFile));
        // The report folder is created when missing, so a fresh test output path still gets the
        // report.
        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(errorFile,
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n" +
          (ex != null ? ex.ToString() : "unknown error") + "\r\n", Encoding.UTF8);
      }
      catch (Exception) { /* report unwritable: the process still ends */ }
      // mark the run as failed, so an aggregator never reads the still-present result of an
      // earlier successful run of the same name
      try
      {
        if (resultFile != null) File.WriteAllText(resultFile, "ERROR - see " + Path.GetFileName(errorFile) + "\r\n", Encoding.UTF8);
      }
      catch (Exception) { /* result unwritable: the process still ends */ }
      // Exit code 3 ends the process from any thread, even when neither file could be written, so
      // the test sees a failure.
      Environment.Exit(3);
    }

    // Hooks the thread exception handler again once the guard is installed.
    public static void Rehook()
    {
      // This only has effect after Install. Each call adds one more handler, but Fail exits on the
      // first one.
      if (errorFile != null)
      {
        Application.ThreadException += (s, e) => Fail(e.Exception);
      }
    }

    private static string errorFile;
    private static string resultFile;
  }
}
