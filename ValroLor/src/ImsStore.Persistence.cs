using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Linq;

namespace ValroLor {
// ==================================================================
//  ImsStore — the inventory (IMS) module: data model and TSV
//  persistence.
// ==================================================================
public partial class ImsStore {
    // ---- state ------------------------------------------------------
    public Dictionary<int, ImsItem> Items = new Dictionary<int, ImsItem>();
    public List<ImsMove> Moves = new List<ImsMove>();
    public List<ImsDoc> Docs = new List<ImsDoc>();
    public Dictionary<int, ImsCustomer> Customers = new Dictionary<int, ImsCustomer>();
    public Dictionary<string, string> Settings = new Dictionary<string, string>();
    public List<string> LoadWarnings = new List<string>();
    private readonly HashSet<int> archivedCustomerRecords = new HashSet<int>();
    private readonly HashSet<int> archivedItemRecords = new HashSet<int>();
    private readonly Dictionary<string, int> historicalCustomerNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<int> deletedInventoryIds = new HashSet<int>();
    // Landed cost is one durable transaction: the complete reconciled
    // adjustment rows or none of them are published. Items whose lines
    // sum to zero produce no row.
    List<ImsMove> AdjustmentRows(LandedCostAdjustment adjustment,string shipmentId,string supplier,string currency){
        int? decimals=ReferenceCatalog.CurrencyMinorUnits(currency);
        // An unknown currency, or one with more than 4 minor units, is refused before any row is
        // built.
        if(!decimals.HasValue||decimals.Value>4)throw new System.IO.InvalidDataException(LandedReceiptText.T("cost"));
        // Lines are summed per item, and an item whose lines add up to zero gets no row. The
        // currency's minor-unit count goes into the note, so that same note must match when an
        // existing row is checked again.
        return adjustment.Lines.GroupBy(l=>l.ItemId).Where(g=>g.Sum(l=>l.InventoryAmount)!=0).Select(g=>NewMove(0,g.Key,"LCOST",0m,g.Sum(l=>l.InventoryAmount),0m,adjustment.Id,supplier,"Landed cost adjustment "+shipmentId+" | precision="+decimals.Value.ToString(IC),"main")).ToList();
    }
    internal int PostLandedReceipt(LandedReceipt receipt,string shipmentId,string supplier){
        LandedJournalGuard(false);
        CheckWarehouseWrite(receipt.WarehouseId);
        return CommitLandedRows(ReceiptRows(receipt,shipmentId,supplier),receipt.Id,false,true);
    }
    internal void ValidateLandedAdjustment(LandedCostAdjustment adjustment,string shipmentId,string supplier,string currency){
        LandedJournalGuard(true);
        CommitLandedRows(AdjustmentRows(adjustment,shipmentId,supplier,currency),adjustment.Id,true,false);
    }
    internal int PostLandedAdjustment(LandedCostAdjustment adjustment,string shipmentId,string supplier,string currency){
        LandedJournalGuard(true);
        return CommitLandedRows(AdjustmentRows(adjustment,shipmentId,supplier,currency),adjustment.Id,true,true);
    }
    int CommitLandedRows(List<ImsMove> expected,string operationId,bool cost,bool write){
        // Hold the same interprocess journal guard used by ordinary IMS writes
        // even for validation/recovery before any destructive replacement.
        LandedJournalGuard(cost); EnsureFree("moves.tsv");
        var existing=ReadLandedJournal();
        // ToDictionary throws on a duplicate key, so the expected rows must be unique under
        // LandedRowKey.
        var wanted=expected.ToDictionary(LandedRowKey,StringComparer.Ordinal);
        var already=existing.Where(m=>m.Doc==operationId).ToList();
        var protectedQty=new Dictionary<string,decimal>();
        // Every row already in the journal under this operation id must match an expected row on
        // key, party and note, carry no unit price, and have zero quantity for a cost adjustment
        // or a positive one for a receipt. A cost row may exist at most once per key; receipt rows
        // under one key may together reach but never exceed the expected quantity, so a resumed
        // receipt of 10 with 4 already posted tops up 6.
        foreach(var r in already){string k=LandedRowKey(r);ImsMove e;if(!wanted.TryGetValue(k,out e)||r.Party!=e.Party||r.Note!=e.Note||r.UnitPrice!=0||(cost?r.Qty!=0:r.Qty<=0))throw new InvalidDataException(LandedReceiptText.T("conflict"));decimal q;protectedQty.TryGetValue(k,out q);protectedQty[k]=q+(cost?1:r.Qty);if(cost?protectedQty[k]>1:protectedQty[k]>e.Qty)throw new InvalidDataException(LandedReceiptText.T("conflict"));}
        // Ids continue from the highest id in the re-read journal, and checked arithmetic throws
        // rather than wrapping past int.MaxValue.
        int nextId=existing.Count==0?1:checked(existing.Max(x=>x.Id)+1);var missing=new List<ImsMove>();
        foreach(var x in expected){
            decimal have;protectedQty.TryGetValue(LandedRowKey(x),out have);
            // A cost row is added only if no row with its key exists yet; a receipt row gets the
            // expected quantity minus what is already posted, and a key already fully posted is
            // skipped.
            decimal remaining=cost?(have==0?1m:0m):x.Qty-have;
            if(remaining<=0)continue;
            // Validation also runs each new row through the item and warehouse write checks, so an
            // adjustment that would fail to post fails here first.
            if(!Items.ContainsKey(x.ItemId))throw new InvalidOperationException(L.T("imsErrItem"));
            RequireItemForNewTransaction(x.ItemId); CheckWarehouseWrite(x.WarehouseId);
            x.Id=nextId++;if(!cost)x.Qty=remaining;missing.Add(x);
        }
        var candidate=existing.OrderBy(x=>x.Id).Concat(missing).ToList();
        // Replay average cost and on-hand quantity on a trial copy BEFORE
        // publication, so a faulted adjustment fails before anything is written.
        var trial=Items.Values.ToDictionary(i=>i.Id,i=>new ImsItem{Id=i.Id});
        foreach(var m in candidate.OrderBy(x=>x.Id)){
            if(!trial.TryGetValue(m.ItemId,out var it))continue;
            if(ApplyLandedCostMove(m,it))continue;
            if(m.Qty>0){
                if(m.Type=="IN"||m.Type=="INI"||m.Type=="RET"||m.Type=="ADJ"){
                    // Negative on-hand counts as zero for the weighted average; an ADJ with no
                    // unit cost keeps the current average. Example: 10 at 5.00 plus 10 at 7.00
                    // gives 6.0000.
                    decimal oldQ=Math.Max(0m,it.Qty),c=m.Type=="ADJ"&&m.UnitCost==0?it.AvgCost:m.UnitCost;
                    it.AvgCost=Math.Round((oldQ*it.AvgCost+m.Qty*c)/(oldQ+m.Qty),4,MidpointRounding.AwayFromZero);
                }
            }
            it.Qty+=m.Qty;
        }
        // Validation stops here, after the trial replay and with nothing written.
        if(!write)return missing.Count;
        if(missing.Count==0){
            // Nothing new to publish: refresh the in-memory journal only.
            Moves.Clear();Moves.AddRange(existing);Recompute();return 0;
        }
        string final=P("moves.tsv");
        var rows=string.Join("\r\n",missing.Select(MoveRow).ToArray())+"\r\n";
        string temp=final+".landed-"+Guid.NewGuid().ToString("N")+".tmp";
        Directory.CreateDirectory(Folder);long copied=-1;
        try{
            using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                // The live journal is opened with no sharing while it is copied; its length is
                // kept so rows another writer slips in before the replacement are caught below.
                if(File.Exists(final))using(var input=new FileStream(final,FileMode.Open,FileAccess.Read,FileShare.None)){
                    input.CopyTo(output);copied=input.Length;
                    // When the journal's last byte is not LF, a CRLF is written first so the first
                    // new row does not run into the last old one.
                    if(input.Length>0){input.Seek(-1,SeekOrigin.End);if(input.ReadByte()!=10){output.WriteByte(13);output.WriteByte(10);}}
                } else {
                    var header=Encoding.UTF8.GetBytes("id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote\twarehouse_id\r\n");
                    output.Write(header,0,header.Length);
                }
                // Flush(true) forces the temp file to disk before it replaces the live journal.
                var bytes=new UTF8Encoding(false).GetBytes(rows);output.Write(bytes,0,bytes.Length);output.Flush(true);
            }
            // The guard and item checks run again just before the swap, because rights or item
            // state may have changed while the file was being copied.
            LandedJournalGuard(cost);foreach(var m in missing)RequireItemForNewTransaction(m.ItemId);
            // File.Replace keeps the previous journal as .bak; when there is no journal yet the
            // temp file is simply moved into place. The live journal is held against writers
            // during the replace, which is refused if its length is no longer the copied one.
            if(File.Exists(final))using(var held=new FileStream(final,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){if(held.Length!=copied)throw new IOException(L.F("imsErrFileBusy","moves.tsv"));File.Replace(temp,final,final+".bak",true);}else File.Move(temp,final);
            Moves.Clear();Moves.AddRange(existing);Moves.AddRange(missing);Recompute();
        }catch{try{var restored=ReadLandedJournal();Moves.Clear();Moves.AddRange(restored);Recompute();}catch(Exception){}throw;}finally{try{if(File.Exists(temp))File.Delete(temp);}catch(Exception){}}
        // The audit entry is written only after a successful publication.
        TryAudit(cost?"landed-cost-adjust":"landed-receive",operationId,missing.Count.ToString(IC)+" journal rows");return missing.Count;
    }

    // Workspace pointer: a user preference outside the data folder.
    internal static string WorkspaceSetting{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"BrivaDor","ValroLor-imsfolder.txt");}}
    public static string DefaultFolder(){
        bool explicitOverride;return WorkspaceStartup.Resolve(out explicitOverride);
    }

    public ImsStore(string folder){Folder=folder;}

    // ---- numbers & money --------------------------------------------
    // Money rounds to 2 decimal places, half away from zero.
    public static decimal R2(decimal v){return Math.Round(v,2,MidpointRounding.AwayFromZero);}

    // Message for a quantity above the 1,000,000,000 limit.
    public static string QuantityTooLarge(){return L.F("imsErrQtyTooLarge",new decimal(1000000000).ToString("#,##0",CultureInfo.CurrentCulture));}

    // Forgiving numeric parser: " 1 000 " "0,75" "1.234,56" "10,000.00" (inventory quantities).
    public static decimal ParseNumber(string s){
        // Spaces, no-break spaces, narrow no-break spaces and apostrophes are taken as digit
        // grouping and removed before parsing.
        string t=(s??"").Trim().Replace(" ","").Replace("\u00A0","").Replace("\u202F","").Replace("'","");
        if(t=="")return 0;
        bool neg=t.StartsWith("-");if(neg||t.StartsWith("+"))t=t.Substring(1);
        Func<Exception> bad=()=>new Exception(L.F("imsErrNumberFormat",s.Trim()));
        int lc=t.LastIndexOf(','),ld=t.LastIndexOf('.');string intpart,frac="";
        if(lc>=0&&ld>=0){
            // When both separators appear, the one that comes last is the decimal mark: "1.234,56"
            // gives 1234.56 and "10,000.00" gives 10000.00.
            char dec=lc>ld?',':'.';char grp=lc>ld?'.':',';
            int p=Math.Max(lc,ld);intpart=t.Substring(0,p);frac=t.Substring(p+1);
            if(intpart.IndexOf(dec)>=0||!GroupsOk(intpart,grp))throw bad();
            intpart=intpart.Replace(grp.ToString(), "");
        } else if(lc>=0||ld>=0) {
            char sep=lc>=0?',':'.';int p=Math.Max(lc,ld);
            // A separator that appears more than once can only be grouping, so "1,000,000" becomes
            // 1000000; the groups must follow the 1-3 then 3-digit pattern.
            if(t.IndexOf(sep)!=p){if(!GroupsOk(t,sep))throw bad();intpart=t.Replace(sep.ToString(),"");}
            else {
                intpart=t.Substring(0,p);frac=t.Substring(p+1);
                // one separator followed by exactly three digits could be a decimal or a thousands mark
                if(frac.Length==3&&intpart.Length>=1&&intpart.Length<=3){if(intpart.TrimStart('0')!="")throw new Exception(L.F("imsErrAmbiguous",s.Trim()));}
            }
        } else intpart=t;
        // More than 24 digits in total is refused so decimal.Parse cannot overflow.
        if(intpart==""&&frac=="" || !intpart.All(char.IsDigit) || !frac.All(char.IsDigit) || intpart.Length+frac.Length>24)throw bad();
        decimal r=decimal.Parse((intpart==""?"0":intpart)+(frac!=""?"."+frac:""),NumberStyles.AllowDecimalPoint,IC);
        return neg?-r:r;
    }
    /// <summary>
    /// The first group holds 1 to 3 digits and every later group exactly 3.
    /// </summary>
    static bool GroupsOk(string s,char grp){string[] p=s.Split(grp);if(p[0].Length<1||p[0].Length>3)return false;for(int i=1;i<p.Length;i++)if(p[0+i].Length!=3)return false;return true;}

    // Canonical payment code of any historical spelling (English UI value,
    // French label, or the grid's translated keyword) — migrates old data.
    public static string PayCode(string s){
        s=(s??"").Trim();if(s=="")return "";
        for(int i=0;i<PayCodes.Length;i++)
            if(string.Equals(s,PayCodes[i],StringComparison.OrdinalIgnoreCase)||string.Equals(s,PayFrench[i],StringComparison.OrdinalIgnoreCase)||L.All(PayKeys[i]).Any(x=>string.Equals(x,s,StringComparison.OrdinalIgnoreCase)))return PayCodes[i];
        return "";
    }
    public static string PayLabelFr(string code){int i=Array.IndexOf(PayCodes,code);return i>=0?PayFrench[i]:code;}
    public static string Today(){return DateTime.Today.ToString("yyyy-MM-dd", IC);}

    // ---- TSV persistence --------------------------------------------
    // One header row + arbitrary data rows; records are tab-separated with
    // tab/CR/LF inside a cell replaced by a space. Whole files are written
    // to a temp file, flushed and replaced; append-only files get their new
    // lines appended.
    internal string P(string f){return Path.Combine(Folder,f);}
    static string Esc(string s){ return (s??"").Replace('\t',' ').Replace('\r',' ').Replace('\n',' '); }
    static string D(decimal v){ return v.ToString(IC); }                 // canonical decimal
    /// <summary>
    /// Any value that is not a number becomes 0 and adds a load warning instead of throwing; a
    /// comma decimal mark is accepted on the second try.
    /// </summary>
    decimal Dec(string s,string where){               // forgiving read — never throws
        s=(s??"").Trim();if(s=="")return 0;
        decimal d;
        if(decimal.TryParse(s,NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,IC,out d))return d;
        if(decimal.TryParse(s.Replace(',','.'),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,IC,out d))return d;
        LoadWarnings.Add(L.F("imsWarnNumber",where,s));return 0;
    }

    static int Int(string s){int v;return int.TryParse(s,out v)?v:0;}
    static string G(string[] c,int i){return i<c.Length?c[i]:"";}

    // Single gate for every data write. Refuses outright on a read-only /
    // unloaded store, so the UI is never the sole line of defence.
    internal void Guard(){ GuardFor("stock"); }
    // Module authorization: only the stock and sales modules exist; plan and
    // employee rights are checked before the store state.
    internal void GuardFor(string module){
        if(module!="stock"&&module!="sales")throw new ArgumentException("Invalid inventory module.");
        PlanAccess.Require(module);
        EmployeeAccess.Require("data.write");
        if(!Loaded) throw new InvalidOperationException(L.T("imsNotLoaded"));
        if(ReadOnly) throw new InvalidOperationException(L.T("imsReadOnly"));
    }

    // Parses one whole TSV. A file containing NUL bytes or whose header does
    // not start with the expected columns is refused with its name.
    List<string[]> Table(string f,string header){
        var rows=new List<string[]>();
        string path=P(f);if(!File.Exists(path))return rows;
        string text=File.ReadAllText(path,Encoding.UTF8);
        // header match on the LEADING columns only: files from an older
        // build (legacy read support) share their common prefix
        string expect=String.Join("\t",header.Split('\t').Take(2).ToArray());
        if(text.IndexOf('\0')>=0||!text.TrimStart('\uFEFF').StartsWith(expect))
            throw new Exception(L.F("imsBadFile",f));
        bool first=true;
        foreach(string line in text.Split(new[]{"\r\n","\n"},StringSplitOptions.None)){
            if(first){first=false;continue;}
            if(line.Trim()=="")continue;
            // Rows can be shorter than the header; callers read cells through G, which returns ""
            // past the end.
            rows.Add(line.Split('\t'));
        }
        return rows;
    }
    // Strict whole-file write: tempfile + committed replacement.
    internal void WriteAll(string f,string header,IEnumerable<string> lines){
        Guard();
        Directory.CreateDirectory(Folder);
        // The temp name is fixed per file, so two writers of the same file would share one temp
        // file.
        string final=P(f),temp=final+".tmp";
        var sb=new StringBuilder();sb.Append(header).Append("\r\n");
        foreach(string line in lines)sb.Append(line).Append("\r\n");
        byte[] bytes=new UTF8Encoding(false).GetBytes(sb.ToString()); // UTF-8 WITHOUT BOM, CRLF
        using(var s=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){
            s.Write(bytes,0,bytes.Length); s.Flush(true);
        }
        if(!File.Exists(final)){ File.Move(temp,final); }
        else {
            // The previous file is kept as .bak.
            try{File.Replace(temp,final,final+".bak",true);}
            catch(IOException){File.Copy(final,final+".bak",true);File.Copy(temp,final,true);File.Delete(temp);}
        }
    }

    // Append-only writer for moves/lines/audit: flushes each batch to disk.
    internal void AppendLines(string f,string header,IList<string> lines){
        Guard(); if(lines.Count==0)return;
        Directory.CreateDirectory(Folder);
        // FileShare.Read lets readers open the file while the append runs, but keeps other writers
        // out.
        using(var s=new FileStream(P(f),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.Read)){
            var sb=new StringBuilder();
            if(s.Length==0L)sb.Append(header).Append("\r\n");
            else { s.Seek(-1,SeekOrigin.End);if(s.ReadByte()!=10)sb.Append("\r\n"); }
            foreach(string l in lines)sb.Append(l).Append("\r\n");
            byte[] b=new UTF8Encoding(false).GetBytes(sb.ToString());
            s.Seek(0,SeekOrigin.End); s.Write(b,0,b.Length); s.Flush(true);
        }
    }
    internal void EnsureFree(params string[] files){
        Guard();
        foreach(string f in files){
            string p=P(f);
            if(!File.Exists(p))continue;
            // Opening each file for exclusive read-write shows whether another process holds it; a
            // file that does not exist counts as free.
            try{using(new FileStream(p,FileMode.Open,FileAccess.ReadWrite,FileShare.None)){}}
            catch(IOException){throw new Exception(L.F("imsErrFileBusy",f));}
            catch(UnauthorizedAccessException){throw new Exception(L.F("imsErrFileBusy",f));}
        }
    }

    // Loads the workspace, creating its folder when needed.
    public void Load(){ LoadWorkspace(false); }
    internal static bool MarkOverrideFolder{get;set;}
    internal bool NewWorkspaceMarked { get { return File.Exists(P(NewWorkspaceFile)); } }
    internal void LoadWorkspace(bool existing){
        // Everything is cleared and Loaded stays false, so a failure part way through leaves the
        // store refusing writes through Guard.
        Loaded=false;LoadWarnings.Clear();Items.Clear();Moves.Clear();Docs.Clear();Customers.Clear();Settings.Clear();warehouseSiteCache=null;warehouseBalances=null;
        if(existing)WorkspaceStartup.RequireExisting(Folder);else Directory.CreateDirectory(Folder); // existing workspace required, else create the folder
        // Parse EVERY file before filling any in-memory collection, so a bad
        // file leaves nothing half-loaded.
        var itab=Table("items.tsv",HItems);var mtab=Table("moves.tsv",HMoves);var dtab=Table("docs.tsv",HDocs);var ltab=Table("lines.tsv",HLines);var ctab=Table("customers.tsv",HCust);Table("audit.tsv",HAudit);string sp=P("settings.txt");string[] sl=File.Exists(sp)?File.ReadAllLines(sp,Encoding.UTF8):new string[0];
        // settings.txt has no header: a NUL byte marks it as damaged.
        if(sl.Any(l=>l.IndexOf('\0')>=0)) throw new Exception(L.F("imsBadFile","settings.txt"));
        ReadDeletedInventoryRows(itab);
        foreach(var c in itab){
            // A duplicate id in items.tsv overwrites the earlier row, so the last row wins.
            Items[Int(c[0])]=new ImsItem{Id=Int(c[0]),Brand=G(c,1),Number=G(c,2),Name=G(c,3),Location=G(c,4),SalePrice=Dec(G(c,5),"items.tsv"),Reorder=Dec(G(c,6),"items.tsv"),Created=G(c,7),Notes=G(c,8)};
        }
        foreach(var c in mtab) Moves.Add(new ImsMove{Id=Int(c[0]),Time=G(c,1),ItemId=Int(G(c,2)),Type=G(c,3),Qty=Dec(G(c,4),"moves.tsv"),UnitCost=Dec(G(c,5),"moves.tsv"),UnitPrice=Dec(G(c,6),"moves.tsv"),Doc=G(c,7),Party=G(c,8),User=G(c,9),Note=G(c,10),WarehouseId=WarehouseId(G(c,11))});
        var dmap=new Dictionary<string,ImsDoc>();
        foreach(var c in dtab){
            var d=new ImsDoc{No=c[0],Type=G(c,1),Date=G(c,2),Status=G(c,3),CustomerId=Int(G(c,4)),CustName=G(c,5),CustAddress=G(c,6),CustPhone=G(c,7),CustNif=G(c,8),CustNis=G(c,9),CustRc=G(c,10),CustAi=G(c,11),TvaRate=Dec(G(c,12),"docs.tsv"),Timbre=Dec(G(c,13),"docs.tsv"),Payment=G(c,14),BlNo=G(c,15),From=G(c,16),Created=G(c,17),Note=G(c,18),DueDate=G(c,19),CancelDate=G(c,20),CustPro=G(c,21)=="1",CustActivity=G(c,22),Seller=G(c,23),WarehouseId=WarehouseId(G(c,24)),Currency=G(c,25),BaseCurrency=G(c,26),FxRate=Dec(G(c,27),"docs.tsv"),FxDate=G(c,28),FxSource=G(c,29),BaseNet=Dec(G(c,30),"docs.tsv"),ManualStampConfirmed=G(c,31)=="1",CustCountry=G(c,32),CustRegistration=G(c,33),DocumentMetadata=G(c,34),ImportProvenance=G(c,35),SplitLink=G(c,36)};
            string pc=PayCode(d.Payment);if(pc!="")d.Payment=pc;
            Docs.Add(d);dmap[d.No]=d;
        }
        // A line whose document number is not in docs.tsv is dropped without a warning.
        foreach(var c in ltab){ ImsDoc d; if(dmap.TryGetValue(c[0],out d)) d.Lines.Add(new ImsLine{ItemId=Int(G(c,1)),Number=G(c,2),Name=G(c,3),Qty=Dec(G(c,4),"lines.tsv"),Price=Dec(G(c,5),"lines.tsv"),Cost=Dec(G(c,6),"lines.tsv")}); }
        foreach(var c in ctab) Customers[Int(c[0])]=new ImsCustomer{Id=Int(c[0]),Name=G(c,1),Address=G(c,2),Phone=G(c,3),Nif=G(c,4),Nis=G(c,5),Rc=G(c,6),Ai=G(c,7),Email=G(c,8),Pro=G(c,9)=="1",Activity=G(c,10),Country=G(c,11),Registration=G(c,12)};
        // Only lines with a key before '=' that do not start with '#' are read; a later duplicate
        // key overrides an earlier one.
        foreach(string ln in sl){int e=ln.IndexOf('=');if(e>0&&!ln.StartsWith("#"))Settings[ln.Substring(0,e).Trim()]=ln.Substring(e+1).Trim();}
        LoadBusinessRecordLifecycle();
        // Cancelled documents without a cancel date take it from their
        // ANNUL move, else from the document date.
        foreach(var d in Docs.Where(x=>x.Status=="cancelled"&&x.CancelDate=="")){var a=Moves.FirstOrDefault(m=>m.Doc=="ANNUL "+d.No);d.CancelDate=a!=null&&a.Time.Length>=10?a.Time.Substring(0,10):d.Date;}
        // Items referenced by a move or a document line but absent from
        // items.tsv get a placeholder.
        foreach(int id in Moves.Select(m=>m.ItemId).Concat(Docs.SelectMany(x=>x.Lines).Select(l=>l.ItemId)).Distinct().ToList()){
            // Id 0 and negative ids never get a placeholder.
            if(id>0&&!Items.ContainsKey(id)){Items[id]=new ImsItem{Id=id,Number="#"+id,Name="?",Created=Now()};LoadWarnings.Add(L.F("imsWarnMissingItem",id));}
        }
        DefaultSettings();
        PalSettings.Read(Settings,LoadWarnings);
        Recompute();
        // The workspace must still exist before it is presented as loaded.
        if(existing)WorkspaceStartup.RequireExisting(Folder);
        Loaded=true;
        // Self-repair of the move journal.
        if(!ReadOnly)try{int r=RepairMoves();if(r>0)LoadWarnings.Add(L.F("imsWarnRepair",r));}catch(Exception ex){LoadWarnings.Add(ex.Message);}
    }
}

} // namespace
