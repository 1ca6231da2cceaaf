using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ValroLor
{
	/// <summary>
	/// Tests hors framework du comptable client: on joue les calculs sur des données synthétiques
	/// dans erptest-data\, puis on écrit erptest.txt sous exeDir. Rien de l'état réel n'est touché.
	/// </summary>
	public static partial class ErpTests
	{
		static StringBuilder o;
		static int fails;
		static readonly CultureInfo IC = CultureInfo.InvariantCulture;
		/// <summary>Les langues par leur rang dans L.Codes (en, fr, es, de).</summary>
		enum Lang { En, Fr, Es, De }
		[DllImport("user32.dll", EntryPoint = "GetWindowLong")]
		static extern int GetWindowLong(IntPtr hWnd, int nIndex);
		static void Ok(bool c, string msg)
		{
			o.AppendLine((c ? "PASS " : "FAIL ") + msg);
			if (!c) fails++;
		}
		static string Err(Action a)
		{
			try { a(); return null; }
			catch (Exception ex) { return ex.Message; }
		}
		/// <summary>Date d'aujourd'hui décalée de offset jours, au format yyyy-MM-dd.</summary>
		static string Day(int offset)
		{
			DateTime n = DateTime.Today;
			return n.AddDays(offset).ToString("yyyy-MM-dd", IC);
		}
		static string S(decimal v) { return v.ToString("0.00", IC); }

		public static int Run(string exeDir, string suite)
		{
			o = new StringBuilder(); fails = 0;
			string dir = Path.Combine(exeDir, "erptest-data");
			string prev = ImsStore.Override;
			CultureInfo cul = Thread.CurrentThread.CurrentCulture;
			int lng = L.Cur;
			try
			{
				// Every store opened from here on reads and writes under erptest-data, and the
				// previous value comes back in the finally block, even when a suite throws.
				ImsStore.Override = dir;
				Quiet.Forced = true;
				// The folder is wiped and recreated on each run, so no suite sees files left by an
				// earlier one.
				if (Directory.Exists(dir)) Directory.Delete(dir, true);
				Directory.CreateDirectory(dir);
				// Sans argument, toutes les suites sont jouées.
				bool all = suite == "";
				// An unknown suite name is logged as a failure, so the run returns 1 rather than
				// passing with nothing tested.
				if (!all && Array.IndexOf(new[] { "acc", "upg", "texts", "ui", "layout" }, suite) < 0)
					Ok(false, "unknown suite '" + suite + "' (acc, upg, texts, ui, layout)");
				if (all || suite == "acc") OpenItemsAndPayments(dir);
				if (all || suite == "upg") CompanyFromEarlierBuild(dir);
				if (all || suite == "texts") Texts();
				if (all || suite == "ui") Ui(dir);
				if (all || suite == "layout") Layout(dir);
			}
			catch (Exception ex)
			{
				// Any exception that escapes a suite counts as one failure, and the report is
				// still written afterwards.
				Ok(false, "unexpected error: " + ex);
			}
			finally
			{
				ImsStore.Override = prev;
				// Suites may switch the thread culture and the language, and these are restored so
				// later code sees the caller's settings.
				Thread.CurrentThread.CurrentCulture = cul;
				L.Cur = lng;
			}
			// The summary line goes in after all suites have run, so it can count every failure;
			// e.g. three failed checks give "3 FAIL" as the first line.
			o.Insert(0, (fails == 0 ? "ALL PASS" : fails + " FAIL") + "\r\n");
			File.WriteAllText(Path.Combine(exeDir, "erptest.txt"), o.ToString(), Encoding.UTF8);
			return fails == 0 ? 0 : 1;
		}

		// ------------------------------------------------------------ DONNÉES DE TEST

		/// <summary>Un jeu de test: le stock, le comptable client, l'article vendu et le dossier sur disque.</summary>
		internal sealed class World
		{
			public ImsStore Ims;
			public ErpStore Erp;
			public ImsItem Item;
			public string Dir;
		}
		/// <summary>The shorter call the checks use: no bank, no due date, no allocation, no note.</summary>
		static PayRow RecordPayment(this ErpStore erp, int customerId, string date, string mode, decimal amount,
			string reference = "", string bank = "", string expected = "", IList<KeyValuePair<string, decimal>> alloc = null)
		{
			return erp.RecordPayment(customerId, date, mode, amount, reference, bank, expected, alloc, "");
		}

		static World NewWorld(string root, string name)
		{
			string dir = Path.Combine(root, name);
			Directory.CreateDirectory(dir);
			ImsStore ims = new ImsStore(dir); ims.Load();
			TestGuard.SyntheticCompany(ims);
			ims.Settings["capital"] = "100 000 DA"; ims.SaveSettings();
			ImsItem it = ims.AddItem("Cummins", "3978818", "BEARING,MAIN", "A-12", 5200, 0, 100000, 1000, "Supplier", true, "main", "");
			ErpStore erp = new ErpStore(ims); erp.Load();
			return new World { Ims = ims, Erp = erp, Item = it, Dir = dir };
		}
		/// <summary>Recharge le monde depuis les fichiers: ce qui compte, c'est ce qui arrive au disque.</summary>
		static World Reload(World w, bool readOnly = false)
		{
			ImsStore ims = new ImsStore(w.Dir) { ReadOnly = readOnly }; ims.Load();
			ErpStore erp = new ErpStore(ims); erp.Load();
			// The item is looked up again by Id in the reloaded store, so checks read what was
			// written to disk, not the object held in memory.
			return new World { Ims = ims, Erp = erp, Item = ims.Items[w.Item.Id], Dir = w.Dir };
		}
		static ImsCustomer Cust(World w, string name)
		{
			return w.Erp.SaveCustomer(new ImsCustomer { Name = name, Address = "Alger" });
		}
		static ImsDoc Invoice(World w, ImsCustomer c, string mode, decimal price, int dueInDays = 30, string nameOnly = null)
		{
			// With nameOnly set, the invoice carries only a customer name and CustomerId is 0.
			ImsDoc d = new ImsDoc { Type = "FAC", Date = Day(0), CustomerId = nameOnly != null ? 0 : c.Id,
				CustName = nameOnly ?? c.Name, CustAddress = "Alger", TvaRate = 19, Payment = mode,
				DueDate = mode == "TERME" ? Day(dueInDays) : "" };
			d.Lines.Add(new ImsLine { ItemId = w.Item.Id, Number = w.Item.Number, Name = w.Item.Name, Qty = 1, Price = price });
			w.Ims.Validate(d);
			return d;
		}
		static PayRow Opening(World w, ImsCustomer c, string reference, string date, string due, decimal amount)
		{
			PayRow r = new PayRow { Kind = "OB", Date = date, CustomerId = c.Id, Amount = amount, Ref = reference, Expected = due };
			w.Erp.AppendPayments(new List<PayRow> { r });
			return r;
		}
		static KeyValuePair<string, decimal> Al(string k, decimal v) { return new KeyValuePair<string, decimal>(k, v); }
		static AccountState Acct(World w, ImsCustomer c, int dayOffset = 0)
		{
			return Accounts.Of(w.Ims, w.Erp, c.Id, DateTime.Today.AddDays(dayOffset));
		}
		static OpenItem Item(AccountState a, string key) { return a.Items.FirstOrDefault(i => i.Key == key); }

		/// <summary>Les espaces insécables (normales ou fines) deviennent des espaces ordinaires.</summary>
		static string Flat(string s)
		{
			// Both no-break spaces become plain spaces, so text compares the same whichever space
			// the number formatting used.
			return (s ?? "").Replace('\u00A0', ' ').Replace('\u202F', ' ');
		}
	}
}
