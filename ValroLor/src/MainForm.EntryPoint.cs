using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Printing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace ValroLor {
public partial class MainForm : Form {
    [STAThread]
    static int Main(string[] args) {
        // Any first argument listed in TestGuard.Switches makes Main return 2 here, before
        // settings, licensing or the window are touched.
        if (args.Length > 0 && Array.IndexOf(TestGuard.Switches, args[0]) >= 0) { return 2; }
        L.LoadSetting();
        UseServiceStandIns(System.Configuration.ConfigurationManager.AppSettings["ServiceStandIns"]);
        Application.EnableVisualStyles();
        // Each gate has its own exit code: 3 when the workspace is not ready and 1 when licence
        // activation fails, so a caller can tell them apart.
        if (!WorkspaceStartup.ReadyForLaunch()) { return 3; }
        if (!LicenseGate.Activate()) { return 1; }
        TrialCatalogue.BeginSession();
        // The mutex is created unowned and disposed at once, so this only probes whether another
        // process already holds the name; the real hold is taken later, around Application.Run.
        Mutex mutex = new Mutex(false, @"Local\BrivaDor-ValroLor", out bool created);
        using (mutex) {
            if (!created) { Quiet.Box(L.T("alreadyOpen"),"Tellelio & Nordara Software"); return 0; }
        }
        // When OfferMissing returns false, the same notice as a second instance is shown and Main
        // exits with 0.
        if (!CatalogueDownload.OfferMissing(Path.GetDirectoryName(Application.ExecutablePath))) {
            Quiet.Box(L.T("alreadyOpen"),"Tellelio & Nordara Software"); return 0; }
        // After a catalogue install that needs a restart, the process ends quietly with exit code
        // 0.
        if (LicenseGate.CatalogueRestartPending) return 0;
        var exeDir = Path.GetDirectoryName(Application.ExecutablePath);
        // Every test mode and the main window read the same pack, data\kk-cummins.pack beside the
        // executable.
        var packPath = Path.Combine(Path.Combine(exeDir, "data"), "kk-cummins.pack");
        // Testing writes its report to disk but must never show the error window.
        if (args.Length > 0 && Array.IndexOf(TestGuard.Switches, args[0]) >= 0) Quiet.Forced = true;
        else ErrorLog.Install();
        // The error file goes to args[5] plus "-error.txt" for a full --shot call, otherwise to
        // the switch name without its dashes; for example "--lctest" gives lctest-error.txt and,
        // being in the listed set, a report path lctest.txt. Other switches pass null as the
        // report path.
        if (args.Length > 0 && Array.IndexOf(TestGuard.Switches, args[0]) >= 0)
            TestGuard.Install(args[0] == "--shot" && args.Length>5 ?
                args[5] + "-error.txt" : Path.Combine(exeDir, args[0].Substring(2) + "-error.txt"),
                Array.IndexOf(new[] { "--lctest", "--tktest", "--imstest", "--fxtest", "--paltest", "--erptest", "--fairtest", "--fairuitest", "--fairlivetest" },
                    args[0]) >= 0 ? Path.Combine(exeDir, args[0].Substring(2) + ".txt") : null);
        if (args.Length>0 && args[0]=="--fairtest"){
            var fairPath=args.Length>1?Path.GetFullPath(args[1]):Path.Combine(exeDir,"fairtest.txt");
            TradeFairsTests.RunStage(args.Length>2?args[2]:"all",fairPath);
            // The stage runner writes its verdict to the report, and only a report that begins
            // with "ALL PASS" makes the exit code 0.
            if(!File.ReadAllText(fairPath).StartsWith("ALL PASS",StringComparison.Ordinal)) return 1;
            return 0;
        }
        if (args.Length>0 && args[0]=="--fairuitest") {
            return TradeFairsUiTests.Run(args.Length>1?Path.GetFullPath(args[1]):Path.Combine(exeDir,"fairuitest.txt"));
        }
        if (args.Length>0 && args[0]=="--fairlivetest") {
            return TradeFairsLiveTests.Run(args.Length>1?Path.GetFullPath(args[1]):Path.Combine(exeDir,"fairlivetest.txt"));
        }
        // Needs at least a model query and a part-name filter; the optional args[3] and args[4]
        // supply an engine serial and a CPL for the plate.
        if (args.Length>2 && args[0]=="--machtest") {
            var mt=Data.Load(packPath);var o=new System.Text.StringBuilder();
            string q=Data.Clean(args[1]);
            // Both the query and each model go through Data.Clean before the substring test, so
            // formatting differences do not block a match; only the first 6 matching machines are
            // reported.
            foreach (var m in mt.Machines.Where(x => Data.Clean(x.Model).Contains(q)).Take(6)) {
                int gi=m.Generation;
                o.AppendLine("MACHINE "+m.Make+" "+m.Model+" ["+m.ModelFamily+", "+m.Type+"] | "
                    +m.Years+" ("+m.YearCheck+") | "+m.EngineLabel+" | models "
                    +string.Join(",",m.Models.Select(x=>x.Tok+"/"+x.Size+"/"+x.Elec).ToArray())
                    +" | "+m.Emissions+" | gen "+(gi>=0?Machine.GenName(gi):"?")+" | "+m.Family);
                int[] own;
                // A machine with an empty family, or one missing from mt.Family, has no parts list
                // to fit, so it gets a marker line and the loop moves on.
                if (m.Family=="" || !mt.Family.TryGetValue(m.Family,out own)) {
                    o.AppendLine("   (no Cummins family)");continue; }
                var sw=Stopwatch.StartNew();
                var pl=new Data.Plate{Esn=args.Length>3?args[3]:"",Cpl=args.Length>4?args[4]:""};
                // The stopwatch started just before this call times only the fitting step, which
                // is the figure printed on the "fit" line.
                var fr=mt.MachineParts(m,own,pl);
                // Plate details are printed only when an ESN or CPL was given, and their
                // multi-line text is indented to sit under the machine.
                if(!pl.Empty)o.AppendLine("   plate ESN "+pl.EsnKey+" CPL "+pl.CplKey+"\r\n   "
                    +mt.CplInfo(pl.CplKey,m.Family).Replace("\r\n","\r\n   ")+"\r\n   "
                    +mt.EsnInfo(pl,m).Replace("\r\n","\r\n   "));
                // Fit levels are counted as the report labels them: 3 verified, 2 possible, 1
                // check ESN and 0 unknown.
                o.AppendLine("   fit ("+sw.ElapsedMilliseconds+" ms): verified "
                    +fr.Count(r=>r.Fit==3)+", possible "+fr.Count(r=>r.Fit==2)
                    +", check ESN "+fr.Count(r=>r.Fit==1)+", unknown "+fr.Count(r=>r.Fit==0));
                // Categories are listed most frequent first, as code x count; an index outside
                // CatCode prints "-".
                o.AppendLine("   categories: "+string.Join(", ",fr.GroupBy(r=>r.Cat)
                    .OrderByDescending(x=>x.Count()).Select(x=>(x.Key>=0&&x.Key<mt.CatCode.Length?mt.CatCode[x.Key]:"-")+"x"+x.Count()).ToArray()));
                string w=args[2].ToLowerInvariant();
                // Only category 4 rows are listed, and an empty filter matches every row.
                // Otherwise the lower-cased name or number must contain it; rows sort by fit
                // descending, then by name, and at most 14 are shown.
                foreach (var r in fr.Where(x=>x.Cat==4 && (w==""||(mt.Name[x.Part]??"").ToLowerInvariant().Contains(w) || mt.Number[x.Part].ToLowerInvariant().Contains(w)))
                        .OrderByDescending(x=>x.Fit).ThenBy(x=>mt.Name[x.Part]).Take(14))
                    o.AppendLine("   ["+r.Fit+"] "+mt.Number[r.Part].PadRight(10)+" "+(mt.Name[r.Part]??"").PadRight(34)+" "+r.Evidence+(r.Sources>1?"  ["+r.Sources+" src]":""));
            }
            File.WriteAllText(Path.Combine(exeDir,"selftest.txt"),o.ToString(),Encoding.UTF8);return 0;
        }
        if (args.Length>1 && args[0]=="--trtest") {
            var data=Data.Load(packPath);var o=new System.Text.StringBuilder();
            // An unknown language code gives IndexOf -1, which Math.Max turns into 0, the first
            // language.
            L.Cur=Math.Max(0,Array.IndexOf(L.Codes,args[1]));
            o.AppendLine("language "+L.Codes[L.Cur]+": phrases "+data.Phr.Count+", words "+data.Wrd.Count
                +", reverse keys "+data.Rev.Count+", loaded in "+data.LoadSeconds.ToString("0.00")+" s");
            for(int ai=2;ai<args.Length;ai++){
                var sw=Stopwatch.StartNew();
                // WordSearch hands back the English form it searched in note; when note is null
                // the typed query itself is used for ranking.
                var hits=data.RankWords(data.WordSearch(args[ai],3000,out string note),note??args[ai]);
                o.AppendLine("\r\n===== '"+args[ai]+"' -> english '"+note+"': "+hits.Count+" hits in "+sw.Elapsed.TotalMilliseconds.ToString("0.0")+" ms");
                foreach(var p in hits.Take(8))o.AppendLine("   "+data.Number[p].PadRight(12)+" "+(data.Name[p]??"").PadRight(34)+" => "+data.TrName(data.Name[p]));
            }
            // Coverage: how much of the parts file comes out translated
            var sw2=Stopwatch.StartNew();int count=0,whole=0,words=0;var seen=new HashSet<string>();
            // Each non-empty name is counted once. A translation starting with "≈" counts as
            // word-by-word; a translation that differs from the name, or a name that is itself a
            // phrase key, counts as whole-name.
            for(int i=0;i<data.Name.Length;i++){
                if(string.IsNullOrEmpty(data.Name[i]))continue;count++;
                string t=data.TrName(data.Name[i]);
                if(t.StartsWith("≈"))words++;
                else if(t!=data.Name[i]||data.Phr.ContainsKey(Data.NormKey(data.Name[i])))whole++;
            }
            o.AppendLine("\r\n===== coverage of "+count+" named parts: whole-name "+whole
                +" ("+(100.0*whole/count).ToString("0.0")+"%), word-by-word "+words
                +" ("+(100.0*words/count).ToString("0.0")+"%), untranslated "+(count-whole-words)
                +"  ["+sw2.Elapsed.TotalSeconds.ToString("0.0")+" s]");
            o.AppendLine("\r\n===== sample names");
            // Every 4999th name is sampled, and the seen set keeps a repeated name from being
            // printed twice.
            for(int i=0;i<data.Name.Length;i+=4999)if(!string.IsNullOrEmpty(data.Name[i]) && seen.Add(data.Name[i]))
                o.AppendLine("   "+data.Name[i].PadRight(40)+" => "+data.TrName(data.Name[i]));
            // The first query is run again so the top hit can be described in full at the end of
            // the report.
            if(args.Length>2){
                var ph=data.RankWords(data.WordSearch(args[2],3000,out string pn),pn??args[2]);
                if(ph.Count>0)o.AppendLine("\r\n"+data.Describe(ph[0]));
            }
            File.WriteAllText(Path.Combine(exeDir,"selftest.txt"),o.ToString(),Encoding.UTF8);return 0;
        }
        if (args.Length>0 && args[0]=="--selftest") {
            var o=new System.Text.StringBuilder();var data=Data.Load(packPath);
            o.AppendLine("loaded in "+data.LoadSeconds.ToString("0.00")+" s: parts "+data.Number.Length
                +", links "+data.LA.Length+", machines "+data.Machines.Count);
            for(int ai=1;ai<args.Length;ai++) {
                var sw=Stopwatch.StartNew();
                // Part-number search comes first, capped at 50; only when it finds nothing does
                // the word search run, with a wider 3000 cap cut back to the top 50 after ranking.
                var hits=data.Rank(data.SearchNumber(args[ai],50),args[ai]);
                if (hits.Count==0) { hits=data.RankWords(data.SearchWords(args[ai],3000),args[ai]).Take(50).ToList(); }
                o.AppendLine("\r\n===== query '"+args[ai]+"': "+hits.Count+" hits in "+sw.Elapsed.TotalMilliseconds.ToString("0.0")+" ms");
                foreach (int p in hits.Take(5)) o.AppendLine("  "+data.Label(p));
                if (hits.Count>0) o.AppendLine(data.Describe(hits[0]));
            }
            File.WriteAllText(Path.Combine(exeDir,"selftest.txt"),o.ToString(),Encoding.UTF8);return 0;
        }
        if (args.Length>0 && args[0]=="--lctest") return LandedTests.Run(exeDir);
        if (args.Length>0 && args[0]=="--tktest") return TrackTests.Run(exeDir);
        if (args.Length>0 && args[0]=="--paltest") return PalTests.Run(exeDir);
        if (args.Length>0 && args[0]=="--erptest") return ErpTests.Run(exeDir, args.Length>1?args[1]:"");
if (args.Length>0 && args[0]=="--fxtest") {
            string line;
            try {
                // This test fetches live USD rates and reports the DZD rate with invariant
                // formatting, so the decimal mark does not depend on the machine's culture.
                var r=LandedFx.Latest("","USD");
                line="OK "+r.Source+" "+r.Date+" USD->DZD "
                    +(r.Rates.ContainsKey("DZD")?r.Rates["DZD"].ToString(System.Globalization.CultureInfo.InvariantCulture):"?")
                    +" ("+r.Rates.Count+" currencies)";
            } catch (FxException e) {
                line="FAIL "+e.Kind+" "+e.Detail;
            } catch (Exception e) {
                line="ERROR "+e.Message;
            }
            File.WriteAllText(Path.Combine(exeDir,"fxtest.txt"),line+"\r\n");
            return line.StartsWith("OK")?0:1;
        }
if (args.Length>0 && args[0]=="--imstest") {
            // The store folder is deleted first so every check starts from empty files and
            // document numbers start at 0001.
            var dir=Path.Combine(exeDir,"imstest-data");if(Directory.Exists(dir))Directory.Delete(dir,true);
            var o=new System.Text.StringBuilder();int fails=0;
            // ok counts failures and logs one line per check; grab runs an action and returns the
            // exception message, or null when nothing was thrown, so refusals can be compared with
            // the expected localized text.
            Action<bool,string> ok=(pass,what)=>{if(!pass)fails++;o.AppendLine((pass?"ok   ":"FAIL ")+what);};
            Func<Action,string> grab=(act)=>{try{act();return null;}catch(Exception e){return e.Message;}};
            // money with thousand separators, comma AND dot decimal marks, and the German style
            foreach (var clo in new[]{"5200,5=5200.5","5 200,50=5200.5","5200.5=5200.5","1,234.56=1234.56","1.234,56=1234.56","1.234.567=1234567","1,234,567=1234567","3,6=3.6","0.125=0.125","19=19","-12,5=-12.5","5 200=5200","3600=3600"}.Select(n=>n.Split('='))){
                decimal v=0;
                string why=grab(()=>v=ImsStore.ParseNumber(clo[0]));
                ok(why==null && v==decimal.Parse(clo[1],CultureInfo.InvariantCulture),"number '"+clo[0]+"' -> "+(why??v.ToString(CultureInfo.InvariantCulture)));}
            // the ways a price or quantity really gets mistyped must be refused and say why
            foreach (var clo in new[]{"3.600","3,600","12a","1,2,3","1.23.4","--5",","}) {
                string refusal=grab(()=>ImsStore.ParseNumber(clo));
                ok(refusal!=null,"number '"+clo+"' is refused ("+refusal+")");}
            var s0=new ImsStore(dir);
            // A store that was never loaded must refuse with imsNotLoaded and create no items.tsv.
            ok(grab(()=>s0.Validate(new ImsDoc{Type="FAC",CustName="x"}))==L.T("imsNotLoaded") && !File.Exists(Path.Combine(dir,"items.tsv")),"a store that was not loaded refuses to write");
            // SyntheticCompany fills the company settings, then the item starts with 20 on hand at
            // cost 3000, which is logged as an INI move.
            var s=new ImsStore(dir);s.Load();TestGuard.SyntheticCompany(s);var a=s.AddItem("Cummins","3978818","BEARING,MAIN","A-12",5200,5,20,3000,"Supplier X", true,"main","");
            ok(a.Qty==20 && a.AvgCost==3000 && s.Moves.Last().Type=="INI","new item with opening stock 20 @ 3000 (INI)");
            s.Receive(a.Id,10,3600,"Supplier Y","SUP-1","","IN","main");
            // Weighted average: (20 × 3000 + 10 × 3600) / 30 = 96000 / 30 = 3200.
            ok(a.Qty==30 && a.AvgCost==3200, "receive 10 @ 3600 -> average cost 3200 (got "+a.AvgCost+")");
            // Only the receipt, 10 × 3600 = 36000, counts as a purchase; the INI opening stock
            // does not.
            ok(s.Purchases(new DateTime(2000,1,1),DateTime.Today)==36000, "purchases count the receipt (36000), not the opening stock (got "+s.Purchases(new DateTime(2000,1,1),DateTime.Today)+")");
            string today=ImsStore.Today(),year=today.Substring(0,4);
            string yday=DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
            var d=new ImsDoc{Type="FAC",Date=today,CustName="Client Test",CustAddress="Alger",TvaRate=19,Payment="VIREMENT"};
            d.Lines.Add(new ImsLine{ItemId=a.Id,Number=a.Number,Name=a.Name,Qty=5,Price=5200});
            string rj=grab(()=>s.Validate(d));
            // The refusal must leave d.No empty and add no document, so a refused try consumes no
            // number.
            ok(rj==L.F("imsErrSetting",L.T("set_capital")) && d.No=="" && s.Docs.Count==0, "an invoice needs the company's share capital first: "+rj);
            s.Settings["capital"]="100 000 DA";s.SaveSettings();
            d.CustAddress="";
            rj=grab(()=>s.Validate(d));ok(rj==L.T("imsErrAddress") && d.No=="","an invoice needs the customer's address");
            d.CustAddress="Alger";
            d.CustPro=true;
            rj=grab(()=>s.Validate(d));ok(rj==L.T("imsErrPro") && d.No=="","a business customer needs RC, NIF, NIS and activity");
            d.CustPro=false;
            // An open stock-movement file must stop an invoice before any document
            // number is taken - otherwise the shelf would be moved while the
            // paper is never written.
            using (var held=new FileStream(Path.Combine(dir,"moves.tsv"),FileMode.Open,FileAccess.ReadWrite,FileShare.None)) {
                string rb=grab(()=>s.Validate(d));
                ok(rb==L.F("imsErrFileBusy","moves.tsv") && d.No=="" && s.Docs.Count==0 && a.Qty==30 && !s.Settings.ContainsKey("seq.FAC."+year),
                    "a file open elsewhere stops the invoice before anything is used up");}
            s.Validate(d);
            // Three refused tries took no number, so the first saved invoice is FAC-<year>-0001
            // and its delivery note BL-<year>-0001.
            ok(d.No=="FAC-"+year+"-0001" && d.BlNo=="BL-"+year+"-0001","invoice numbers after the refused tries: "+d.No+" / "+d.BlNo+" (no gap)");
            ok(a.Qty==25,"stock after selling 5: 25 (got "+a.Qty+")");
            // HT 5 × 5200 = 26000; TVA 19 % gives 4940; TTC 30940. A bank transfer carries no
            // stamp duty, so net equals TTC.
            ok(d.Ht==26000 && d.Tva==4940 && d.Ttc==30940 && d.Timbre==0 && d.Net==30940,
                "bank transfer: HT 26000, TVA 4940, TTC 30940, no stamp duty (got "+d.Ht+" / "+d.Tva+" / "+d.Ttc+" / "+d.Timbre+")");
            // Each line keeps the average cost at the moment of sale (3200), so profit is (5200 −
            // 3200) × 5 = 10000.
            ok(d.Profit==10000 && d.Lines[0].Cost==3200,"profit (5200 - 3200) x 5 = 10000 with cost snapshot 3200 (got "+d.Profit+")");
            ok(grab(()=>s.Validate(d))==L.T("imsErrAlreadySaved") && a.Qty==25 && s.Docs.Count==1,"the same invoice cannot be saved twice");
            ok(ImsStore.SellerOf(d)["capital"]=="100 000 DA" && ImsStore.SellerOf(d)["nif"]=="000000000000001","the synthetic company details are kept on the invoice");
            var d2=new ImsDoc{Type="FAC",Date=today,CustName="X",CustAddress="Y"};d2.Lines.Add(new ImsLine{ItemId=a.Id,Qty=100,Price=1});
            ok(grab(()=>s.Validate(d2))!=null && a.Qty==25 && s.Docs.Count==1 && d2.No=="","refuses to sell more than the stock");
            // A date after today is refused; the same document dated yesterday is then refused
            // because an invoice already exists dated today.
            var d3=new ImsDoc{Type="FAC",Date=DateTime.Today.AddDays(1).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),CustName="X",CustAddress="Y"};d3.Lines.Add(new ImsLine{ItemId=a.Id,Qty=1,Price=1});
            ok(grab(()=>s.Validate(d3))==L.T("imsErrFutureDate"),"an invoice cannot be dated tomorrow");
            d3.Date=yday;
            rj=grab(()=>s.Validate(d3));ok(rj==L.F("imsErrDateOrder",today) && d3.No=="","an invoice cannot be dated before the last invoice");
            // cash: stamp duty
            var c1=new ImsDoc{Type="FAC",Date=today,CustName="Client Cash",CustAddress="Blida",TvaRate=19,Payment="CASH"};
            c1.Lines.Add(new ImsLine{ItemId=a.Id,Number=a.Number,Name=a.Name,Qty=5,Price=5200});
            s.Validate(c1);
            // Cash payment adds stamp duty on TTC 30940, which the test expects to be 465; net is
            // then 30940 + 465 = 31405. Stock drops from 25 to 20.
            ok(c1.No=="FAC-"+year+"-0002" && c1.Timbre==465 && c1.Net==31405 && a.Qty==20,
                "cash, 30 940 DA TTC: stamp duty 310 x 1.5 = 465, net to pay 31 405 (got "+c1.Timbre+")");
            // The bracket points pin the scale: nothing up to 300, a minimum of 5 at 301, then 10
            // at 1000, 300 at 30000, 1500 at 100000 and 2002 at 100001.
            ok(s.StampDuty(300)==0 && s.StampDuty(301)==5 && s.StampDuty(1000)==10 && s.StampDuty(30000)==300 && s.StampDuty(100000)==1500 && s.StampDuty(100001)==2002,
                "stamp duty brackets: 300 free, 301 -> 5 (minimum), 1000 -> 10, 30000 -> 300, 100000 -> 1500, 100001 -> 2002");
            s.SaveCustomer(new ImsCustomer{Name="Client Pro",Address="Oran",Nif="111",Rc="RC1"});
            // Saving "client pro" matches the stored "Client Pro" regardless of case; the new
            // phone is added while NIF, RC, address and the stored spelling are kept, leaving one
            // customer.
            var cst2=s.SaveCustomer(new ImsCustomer{Name="client pro",Phone="0550"});
            ok(cst2.Nif=="111" && cst2.Address=="Oran" && cst2.Rc=="RC1" && cst2.Phone=="0550" && cst2.Name=="Client Pro" && s.Customers.Count==1,
                "same customer typed in another case: phone added, NIF / RC / address kept");
            // changing the default price of an item must NOT move an invoice that is already made out
            s.EditItem(a.Id,a.Name,"B-03",5500,5,"");
            // The invoice line kept its own price, so a later change to the item's default price
            // does not reach it.
            ok(d.Lines[0].Price==5200 && a.SalePrice==5500,"changing the default price keeps the invoice price");
            // A count correction sets the quantity directly (20 to 19) and leaves the average cost
            // at 3200.
            s.Adjust(a.Id,19,"counted on the shelf","main");
            ok(a.Qty==19 && a.AvgCost==3200,"count correction 20 -> 19 keeps the average cost");
            ok(grab(()=>s.Adjust(a.Id,19,"","main"))==L.T("imsErrReason") && a.Qty==19,"a correction needs a reason");
            // 0 is a count; a negative quantity is refused, nothing written
            ok(grab(()=>s.Adjust(a.Id,-5,"reason","main"))==L.T("imsErrQtyNegative") && a.Qty==19,
                "a count cannot be negative (0 is a count): "+L.T("imsErrQtyNegative"));
            // stale check: a count typed against a figure that has since moved is refused
            int movesBefore=s.Moves.Count;
            // The fifth argument is the quantity the user saw (20); it no longer matches 19, so
            // the count is refused and no move is written.
            ok(grab(()=>s.Adjust(a.Id,8,"cas","main",20))==L.F("imsErrQtyMoved","20","19") && a.Qty==19 && s.Moves.Count==movesBefore,
                "a count typed while the stock was 20 is refused once it is 19, nothing is written");
            // a barcode typed as a count is refused, not stored as a figure that cannot be read back.
            ok(grab(()=>s.Adjust(a.Id,ImsStore.MaxQuantity*1000,"barcode","main"))==ImsStore.QuantityTooLarge()
                && grab(()=>s.Adjust(a.Id,4000000000m,"barcode","main"))==ImsStore.QuantityTooLarge()
                && a.Qty==19 && s.Moves.Count==movesBefore,
                "a barcode typed as a count (above 1,000,000,000) is refused, nothing is written");
            // items.tsv is held open with read-only sharing, so any rewrite would fail; a null
            // result shows that an unchanged card is not written.
            using (var held=new FileStream(Path.Combine(dir,"items.tsv"),FileMode.Open,FileAccess.Read,FileShare.Read)) {
                // Saving a card that was not changed must not rewrite the whole file.
                rj=grab(()=>s.EditItem(a.Id,a.Name,a.Location,a.SalePrice,a.Reorder,a.Notes));
            }
            ok(rj==null,"a card saved with nothing changed does not rewrite items.tsv"+(rj==null?"":": "+rj));
            s.Cancel(d,"customer returned the goods");
            int mv=s.Moves.Count;
            // The second cancel must add no move, so stock returns once: 19 + 5 = 24, still at
            // cost 3200.
            s.Cancel(d,"again");
            ok(a.Qty==24 && d.Status=="cancelled" && d.CancelDate==today && a.AvgCost==3200 && s.Moves.Count==mv,
               "cancelled invoice puts 5 back at cost 3200 -> 24, once (got "+a.Qty+", "+a.AvgCost+")");
            // Both invoices stay in the sales of their date (2), and the cancellation is counted
            // separately on its own date (1).
            ok(s.Sales(new DateTime(2000,1,1),DateTime.Today).Count()==2 && s.Cancellations(new DateTime(2000,1,1),DateTime.Today).Count()==1,
                "a cancelled invoice stays in the sales of its date and is deducted on its cancellation date");
            // A TERME proforma whose settlement date falls before the document date is refused
            // with imsErrDue.
            var pb=new ImsDoc{Type="PRO",Date=today,CustName="Z",Payment="TERME",DueDate=yday};
            pb.Lines.Add(new ImsLine{ItemId=a.Id,Qty=1,Price=1});
            ok(grab(()=>s.Validate(pb))==L.T("imsErrDue"),"payment on account needs a settlement date on or after the document date");
            var p=new ImsDoc{Type="PRO",Date=today,CustName="Client P",TvaRate=19,Payment="TERME",DueDate=DateTime.Today.AddDays(30).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)};
            p.Lines.Add(new ImsLine{ItemId=a.Id,Number=a.Number,Name=a.Name,Qty=2,Price=5000});
            s.Validate(p);
            // A proforma takes its own series (PRO-<year>-0001) and leaves stock at 24.
            ok(p.No=="PRO-"+year+"-0001" && a.Qty==24,"a proforma does not move the stock");
            // a refused conversion must leave the proforma open and the counter untouched
            rj=grab(()=>s.Convert(p,today));
            ok(rj==L.T("imsErrAddress") && p.Status=="open" && s.Docs.Count==3,"a refused conversion leaves the proforma open: "+rj);
            p.CustAddress="Annaba";
            var fac=s.Convert(p,today);
            // The new invoice takes the next FAC number (0003), removes the 2 units (24 to 22),
            // keeps the due date and, being on account, has no stamp duty.
            ok(fac.No=="FAC-"+year+"-0003" && a.Qty==22 && p.Status=="converted" && fac.From==p.No && fac.DueDate==p.DueDate && fac.Timbre==0,
               "proforma -> "+fac.No+", stock 22, settlement date kept");
            ok(grab(()=>s.Convert(p,today))==L.T("imsErrConverted") && a.Qty==22 && s.Docs.Count==4,"a proforma cannot be converted twice");
            // 10.25 x 10 % = 1.025 must be 1.03 (away from zero)
            var dv=new ImsDoc{TvaRate=10};dv.Lines.Add(new ImsLine{Qty=1,Price=10.25m});
            ok(dv.Tva==1.03m,"TVA 10 % of 10.25 = 1.025 rounds up to 1.03 (got "+dv.Tva+")");
            // A fresh store read from the same folder must rebuild item figures, documents and
            // moves exactly and raise no load warnings.
            var re=new ImsStore(dir);re.Load();
            var a2=re.Items[a.Id];
            ok(a2.Qty==22 && a2.AvgCost==3200 && a2.SalePrice==5500 && a2.Location=="B-03" && re.Docs.Count==4 && re.Moves.Count==s.Moves.Count && re.LoadWarnings.Count==0,
               "reloaded from the files: qty "+a2.Qty+", avg "+a2.AvgCost+", docs "+re.Docs.Count+", moves "+re.Moves.Count+", warnings "+string.Join("; ",re.LoadWarnings.ToArray()));
            var dRe=re.Docs.First(x=>x.No==d.No);
            ok(dRe.Status=="cancelled" && dRe.CancelDate==today && dRe.Lines[0].Cost==3200 && dRe.Payment=="VIREMENT" && ImsStore.SellerOf(dRe)["capital"]=="100 000 DA",
                "cancelled invoice, cost snapshot, payment code and company details reload");
            ok(re.Docs.First(x=>x.No==c1.No).Timbre==465 && re.Docs.First(x=>x.No==p.No).Status=="converted","stamp duty and proforma status reload");
            ok(re.AuditRows().Count()>=6,"changes log has "+re.AuditRows().Count()+" entries");
            // a lost sale write must be repaired when the store is opened again
            var mvPath=Path.Combine(dir,"moves.tsv");
            // Removing every line containing "\tS\t" from moves.tsv drops the sale moves, as if
            // their write had been lost. The next Load must rebuild them from the documents and
            // report one warning.
            File.WriteAllText(mvPath,string.Join("\r\n",File.ReadAllLines(mvPath).Where(l=>l.IndexOf("\tS\t")<0).ToArray()),new UTF8Encoding(false));
            var re2=new ImsStore(dir);re2.Load();
            ok(re2.Items[a.Id].Qty==22 && re2.LoadWarnings.Count==1,"lost sale moves are rebuilt at start ("+string.Join("; ",re2.LoadWarnings.ToArray())+")");
            // A receipt after the repair must append cleanly; a third load then sees quantity 23,
            // the same move count and no warnings.
            re2.Receive(a.Id,1,3200,"S","","","IN","main");
            var re3=new ImsStore(dir);re3.Load();
            ok(re3.Items[a.Id].Qty==23 && re3.Moves.Count==re2.Moves.Count && re3.LoadWarnings.Count==0,"the journal stays readable after the repair and a new receipt (qty "+re3.Items[a.Id].Qty+")");
            // a damaged file must stop the store instead of being overwritten with nothing
            var bad=Path.Combine(exeDir,"imstest-bad");if(Directory.Exists(bad))Directory.Delete(bad,true);
            Directory.CreateDirectory(bad);
            // NUL bytes make docs.tsv unreadable; Load must throw imsBadFile, leave the store
            // unloaded and write no items.tsv.
            File.WriteAllText(Path.Combine(bad,"docs.tsv"),"\0\0\0\0");
            var s5=new ImsStore(bad);
            rj=grab(()=>s5.Load());
            ok(rj==L.F("imsBadFile","docs.tsv") && !s5.Loaded && grab(()=>s5.Validate(d))==L.T("imsNotLoaded") && !File.Exists(Path.Combine(bad,"items.tsv")),
               "a damaged docs.tsv stops the loading; nothing is saved");
            // a second copy of the software must not be able to write
            var ro=new ImsStore(dir){ReadOnly=true};ro.Load();
            ok(grab(()=>ro.Validate(new ImsDoc()))==L.T("imsReadOnly") && ro.Items[a.Id].Qty==23,"a second copy is read-only");
            // importing: one new article and one entry against an article that exists
            var batch=new List<ImsImportRow>{
                new ImsImportRow{Number="3978818",Qty=4,Cost=3000},
                new ImsImportRow{Number="LF9325",Qty=40,Cost=1700,Price=2900},
                new ImsImportRow{Number="LF9325",Qty=2,Cost=1700}};
            // The existing number 3978818 is skipped, so its quantity stays 23. LF9325 becomes 1
            // new item with 2 entries, 40 + 2 = 42, and its last move is INI; res[0] is the count
            // of new items and res[1] the count of entries.
            var res=re3.ImportBatch(batch,false,"stock.csv","main");
            ok(res[0]==1 && res[1]==2 && re3.Items[a.Id].Qty==23 && re3.FindByNumber(null,"LF9325").Qty==42 && re3.Moves.Last().Type=="INI",
               "import: 1 new item with 2 entries (42 as opening stock); the existing reference is skipped");
            // amounts in French words
            ok(FrenchWords.Dinars(30940)=="Trente mille neuf cent quarante dinars algériens","words: "+FrenchWords.Dinars(30940));
            ok(FrenchWords.Dinars(31405)=="Trente et un mille quatre cent cinq dinars algériens","words: "+FrenchWords.Dinars(31405));
            ok(FrenchWords.Dinars(1000000)=="Un million de dinars algériens" && FrenchWords.Dinars(2000000)=="Deux millions de dinars algériens" && FrenchWords.Dinars(2500000)=="Deux millions cinq cent mille dinars algériens","words: "+FrenchWords.Dinars(2000000)+" / "+FrenchWords.Dinars(2500000));
            // The fraction .565 rounds to 57 centimes, which the words must show.
            ok(FrenchWords.Dinars(1234.565m)=="Mille deux cent trente-quatre dinars algériens et cinquante-sept centimes","words: "+FrenchWords.Dinars(1234.565m));
            foreach (long n in new long[]{1,21,71,77,80,81,91,99,100,200,201,1000,2000,21000,80000,1000000,2500000,1980})
                o.AppendLine("   "+n+" = "+FrenchWords.Number(n));
            // The documents are printed through ImsPrint.Write; the true flag prints the delivery
            // note, and the returned text is added to the report.
            o.AppendLine("invoice "+ImsPrint.Write(re3,re3.Docs.First(x=>x.Type=="FAC"),false)+"\r\nBL "+ImsPrint.Write(re3,re3.Docs.First(x=>x.BlNo!=""),true)+
                "\r\ncancelled "+ImsPrint.Write(re3,re3.Docs.First(x=>x.Status=="cancelled"),false)+
                "\r\nproforma "+ImsPrint.Write(re3,re3.Docs.First(x=>x.Type=="PRO"),false));
            // The verdict is put on the first line, where a caller reads "ALL PASS" or the count
            // of failures.
            o.Insert(0,(fails==0?"ALL PASS":fails+" FAIL")+"\r\n");
            File.WriteAllText(Path.Combine(exeDir,"imstest.txt"),o.ToString(),Encoding.UTF8);
            return fails==0?0:1;
        }
        // Shot mode: a real window, for looking at what the software shows.
        if (args.Length > 5 && args[0]=="--shot") {
            var shotDir = Path.Combine(exeDir, "shot-ims");
            if (Directory.Exists(shotDir)) Directory.Delete(shotDir, true);
            ImsStore.Override = shotDir;
            L.Cur = Math.Max(0, Array.IndexOf(L.Codes, args[1]));
            Application.EnableVisualStyles();
            // The window is placed at (-4000, -4000) and kept out of the taskbar, so it runs as a
            // real window without appearing on the desk.
            var f = new MainForm(packPath) { ShotPart=args[2], ShotMachine=args[3], ShotMachPart=args[4],
                    ShotFile=args[5], StartPosition=FormStartPosition.Manual, Location=new Point(-4000,-4000),
                    ShowInTaskbar=false };
            f.mainTabs.SelectedTab=f.pgFinder;
            Application.Run(f);return 0; }
        // A test switch that reaches this point had too few arguments for its branch. It writes a
        // "missing arguments" error file and exits with 2, so the run is not read as a pass.
        if (args.Length>0 && Array.IndexOf(TestGuard.Switches,args[0])>=0) {
            // A named test with its argument missing must say: a report with no
            // verdict of its own is indistinguishable from all tests passing.
            try { File.WriteAllText(Path.Combine(exeDir,args[0].Substring(2)+"-error.txt"),"missing arguments for "+args[0]+"\r\n",Encoding.UTF8); } catch {}
            return 2; }

        L.LoadSetting();
        var licenseTrialActive=TrialCatalogue.IsActive;
        // During an active trial the catalogue counts as ready even when the pack file is absent.
        var catalogueReady=licenseTrialActive || File.Exists(packPath);
        // This mutex is taken owned and held until the window closes, so a second copy started
        // meanwhile sees firstInstance false and exits with 0.
        using (var single = new Mutex(true, @"Local\BrivaDor-ValroLor", out bool firstInstance)) {
            if (!firstInstance) { Quiet.Box(L.T("alreadyOpen"),"Tellelio & Nordara Software"); return 0; }
            System.Windows.Forms.Application.EnableVisualStyles();
            MainForm main;
            // A workspace that cannot be opened while building the form is shown to the user and
            // ends the process with code 3.
            try { main=new MainForm(packPath); }
            catch (WorkspaceUnavailableException ex) { Quiet.Box(ex.Message,"Tellelio & Nordara Software"); return 3; }
            if (!licenseTrialActive) {
                // The catalogue offer is shown after the window first appears, either when the
                // pack is missing or when "--deutz" is passed; it is skipped while a trial is
                // active.
                if (!catalogueReady || Array.IndexOf(args,"--deutz")>=0)
                    main.Shown+=(sender,e)=>main.ShowCatalogueOffer(args);
            }
            if (Array.IndexOf(args,"--trade-fairs")>=0)
                main.Shown+=(sender,e)=>main.OpenTradeFairs();
            // LicenseGate watches the running form, and Application.Run blocks until the form
            // closes.
            LicenseGate.Watch(main);
            System.Windows.Forms.Application.Run(main);
        }
        // Runs only after the window has closed and the single-instance mutex has been released.
        RestartBusinessWorkspace();
        return 0;
    }
}

}
