/*
 * Keeps a workspace's lifecycle metadata and copies its extra store folders into a daily backup.
 * The metadata is archived customer ids, archived item ids and old customer names still mapped to
 * customer ids. These are read from a tab-separated file on first use, checked row by row, and
 * written back in the same form. Every lifecycle query first calls EnsureBusinessRecordLifecycle,
 * so loading is lazy and a failed load is retried on the next query. The backup walk copies plain
 * files, and takes databases as validated SQLite snapshots, refusing any path that leaves the
 * workspace or passes through a reparse point.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace ValroLor {
 public partial class ImsStore {
  internal const string BusinessRecordLifecycleFile = "business-record-lifecycle.tsv";
  internal const string LifecycleHeader = "kind\tid\tarchived\talias";
  bool businessRecordLifecycleLoaded;
  internal Action<string> QuoteSplitCheckpoint;
  bool quoteSplitWriting;
  /// <summary>
  /// Accepts a ten-character yyyy-MM-dd folder name, or that name followed by "-v110"; the date
  /// part must parse exactly under the invariant culture.
  /// </summary>
  static bool IsDailyBackupFolder(string path){string name=Path.GetFileName(path); return (name.Length==10 || (name.Length==15 && name.EndsWith("-v110",StringComparison.Ordinal))) && DateTime.TryParseExact(name.Substring(0,10),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _);}
  /// <summary>
  /// Recursively returns false if the folder lies outside root, or if it or any file or subfolder
  /// below it is a reparse point.
  /// </summary>
  static bool OrdinaryBackupTree(string folder,string root){string full=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar, dir=Path.GetFullPath(folder); if(!dir.StartsWith(full,StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(dir)&FileAttributes.ReparsePoint)!=0) return false; foreach(string file in Directory.GetFiles(dir)) if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0) return false; foreach(string child in Directory.GetDirectories(dir)) if(!OrdinaryBackupTree(child,root)) return false; return true;}
  /// <summary>
  /// The destination must lie under Folder's "backup" subfolder. Each listed store that exists
  /// under Folder is copied to a same-named folder in dailyFolder, and missing stores are skipped.
  /// </summary>
  internal void BackupAdditionalStores(string dailyFolder){
  string allowedRoot=Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  string destinationRoot=Path.GetFullPath(dailyFolder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
  if(!destinationRoot.StartsWith(Path.Combine(allowedRoot,"backup")+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid workflow backup destination.");
  string[] namesToCopy={"purchasing","EmployeeAccess","Business","TradeFairs","Currency","currency-payments","warehouse-transfers","Opportunities","SupplierDesk","CompanyProfile","stocktake","CompanionPrivate","future-orders"};
  foreach(string name in namesToCopy){
   string source=Path.Combine(Folder,name);
   if(Directory.Exists(source))BackupStoreDirectory(source,Path.Combine(dailyFolder,name),allowedRoot,destinationRoot);
  }
 }
  /// <summary>
  /// Recursive copy of one store. allowedRoot and destinationRoot end with a separator, so a
  /// sibling such as "backup2" cannot pass the prefix test.
  /// </summary>
  static void BackupStoreDirectory(string source,string destination,string allowedRoot,string destinationRoot){
  string fullSource=Path.GetFullPath(source);
  if(!fullSource.StartsWith(allowedRoot,StringComparison.OrdinalIgnoreCase)||(File.GetAttributes(fullSource)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("A workflow backup cannot follow a linked directory.");
  string fullDestination=Path.GetFullPath(destination);
  if(!fullDestination.StartsWith(destinationRoot,StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Invalid workflow backup path.");
  // Walks from the destination up through each parent still inside the workspace, so no existing
  // linked directory on the way can redirect the write.
  for(string check=fullDestination;check!=null&&check.StartsWith(allowedRoot,StringComparison.OrdinalIgnoreCase);check=Path.GetDirectoryName(check))
   if(Directory.Exists(check)&&(File.GetAttributes(check)&FileAttributes.ReparsePoint)!=0)throw new InvalidOperationException("A workflow backup cannot write through linked parent directories.");
  Directory.CreateDirectory(fullDestination);
  // Checked again after creation, because CreateDirectory succeeds on an existing linked folder.
  if((File.GetAttributes(fullDestination)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("A workflow backup cannot write through a linked directory.");
  foreach(string file in Directory.GetFiles(fullSource)){
   string fileName=Path.GetFileName(file), lower=fileName.ToLowerInvariant();
   // Reparse points and temporary, backup, lock and SQLite side files (-wal, -shm, -journal) are
   // not copied.
   if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0 || lower.EndsWith(".tmp") || lower.EndsWith(".bak") || lower.EndsWith("-wal") || lower.EndsWith("-shm") || lower.EndsWith("-journal") || lower.EndsWith(".lock")) continue;
   string destinationFile=Path.Combine(fullDestination,fileName);
   if(File.Exists(destinationFile)&&(File.GetAttributes(destinationFile)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("A workflow backup cannot replace a linked file.");
   if(lower.EndsWith(".sqlite3") || lower.EndsWith(".sqlite") || lower.EndsWith(".db")){
    string snapshot=destinationFile+".snapshot-"+Guid.NewGuid().ToString("N");
    try{
     using(var db=new FairSqliteDb(file,true)) db.Execute("VACUUM INTO ?",snapshot);
     using(var validated=new FairSqliteDb(snapshot,true)) if(validated.Scalar("PRAGMA quick_check")!="ok") throw new InvalidDataException("Workflow database backup validation failed.");
     if(File.Exists(destinationFile)) File.Replace(snapshot,destinationFile,destinationFile+".bak",true);
     else File.Move(snapshot,destinationFile);
    }finally{if(File.Exists(snapshot))File.Delete(snapshot);}
   }else File.Copy(file,destinationFile,true);
  }
  foreach(string child in Directory.GetDirectories(fullSource)) BackupStoreDirectory(child,Path.Combine(fullDestination,Path.GetFileName(child)),allowedRoot,destinationRoot);
 }
  const string QuoteMarker="Q1";
  const string InvoiceMarker="I1";
  /// <summary>
  /// Clears the flag and sets first, so an exception leaves nothing half-loaded and keeps the flag
  /// false. A missing file loads empty sets.
  /// </summary>
  internal void LoadBusinessRecordLifecycle(){
   businessRecordLifecycleLoaded=false;
   archivedCustomerRecords.Clear();
   archivedItemRecords.Clear();
   historicalCustomerNames.Clear();
   string lifecyclePath=P(BusinessRecordLifecycleFile);
   if(File.Exists(lifecyclePath)){
    // Files over 16 MiB are rejected before ReadAllLines reads them into memory.
    if(new FileInfo(lifecyclePath).Length>16*1024*1024L) throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
    string[] rows=File.ReadAllLines(lifecyclePath,Encoding.UTF8);
    if(rows.Length==0||rows[0]!=LifecycleHeader) throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
    var seenRows=new HashSet<string>(StringComparer.Ordinal);
    for(int i=1;i<rows.Length;i++){
     if(rows[i]=="") continue;
     string[] p=rows[i].Split('\t'); int id;
     // Each row needs exactly four tab fields and a positive id. NumberStyles.None rejects signs,
     // spaces and separators. Rows may not contain NUL, and an exact duplicate row is an error.
     if(p.Length!=4 || !int.TryParse(p[1],NumberStyles.None,IC,out id) || id<=0 || rows[i].Any(c=>c=='\0') || !seenRows.Add(rows[i])) throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
     if(p[0]=="C" || p[0]=="I"){
      // "C" and "I" rows must read archived="1" with an empty alias, and may name each id only
      // once per kind.
      if(p[2]!="1" || p[3]!="" || !(p[0]=="C"?archivedCustomerRecords:archivedItemRecords).Add(id)) throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
     }else if(p[0]=="A"){
      string alias=LifecycleName(p[3]);
      int existing;
      // An "A" row needs an empty archived field and an alias that is already trimmed and
      // non-empty. For example, "A\t7\t\t Old Name" fails because of the leading space. The alias
      // may not already map to a different id, or equal the trimmed name of another active
      // customer, ignoring case.
      if(p[2]!=""||alias==""||alias!=p[3]||(historicalCustomerNames.TryGetValue(alias,out existing)&&existing!=id)||Customers.Values.Any(c=>c.Id!=id&&string.Equals(c.Name.Trim(),alias,StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
      historicalCustomerNames[alias]=id;
     }else throw new InvalidDataException(BusinessRecordLifecycleText.T("lifeBadMetadata"));
    }
   }
    businessRecordLifecycleLoaded=true;
  }
  void EnsureBusinessRecordLifecycle(){ if(!businessRecordLifecycleLoaded) LoadBusinessRecordLifecycle(); }
  /// <summary>
  /// Highest id named by any archived customer or alias, or 0 when there are none. For example,
  /// archived {3,9} and alias ids {12} give 12.
  /// </summary>
  internal int BusinessRecordCustomerIdFloor{get{EnsureBusinessRecordLifecycle();return archivedCustomerRecords.Concat(historicalCustomerNames.Values).DefaultIfEmpty(0).Max();}}
  internal int BusinessRecordItemIdFloor{get{EnsureBusinessRecordLifecycle();return archivedItemRecords.DefaultIfEmpty(0).Max();}}
  public bool IsCustomerArchived(int id){EnsureBusinessRecordLifecycle();return archivedCustomerRecords.Contains(id);}
  public bool IsItemArchived(int id){EnsureBusinessRecordLifecycle();return archivedItemRecords.Contains(id);}
  /// <summary>
  /// Returns a sorted array snapshot, so callers do not see later changes.
  /// </summary>
  public IEnumerable<string> CustomerAliases(int id){EnsureBusinessRecordLifecycle();return historicalCustomerNames.Where(x=>x.Value==id).Select(x=>x.Key).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();}
  /// <summary>
  /// False when the id is not a known customer. Otherwise the current name or any alias must match
  /// under Accounts.SameName.
  /// </summary>
  public bool CustomerNameMatches(int id,string name){EnsureBusinessRecordLifecycle();ImsCustomer c;return Customers.TryGetValue(id,out c)&&(Accounts.SameName(c.Name,name)||CustomerAliases(id).Any(a=>Accounts.SameName(a,name)));}
  /// <summary>
  /// A positive id is returned unchanged and unchecked. Otherwise the trimmed name is matched,
  /// ignoring case, to the lowest-id active customer, then to an alias. An alias whose customer no
  /// longer exists throws. No match returns 0.
  /// </summary>
  public int CustomerRecordId(int id,string name){EnsureBusinessRecordLifecycle();
   if(id>0)return id;string clean=LifecycleName(name);var active=Customers.Values.Where(c=>string.Equals(c.Name.Trim(),clean,StringComparison.OrdinalIgnoreCase)).OrderBy(c=>c.Id).FirstOrDefault();
   if(active!=null)return active.Id;int archived;if(historicalCustomerNames.TryGetValue(clean,out archived)){if(!Customers.ContainsKey(archived))throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeMissingCustomer"));return archived;}return 0;}
  /// <summary>
  /// Only InvalidOperationException becomes 0; the ArgumentException from LifecycleName for a bad
  /// name still propagates.
  /// </summary>
  public int CustomerRecordIdForPicker(string name){try{return CustomerRecordId(0,name);}catch(InvalidOperationException){return 0;}}
  /// <summary>
  /// An unresolved name (id 0) passes; a resolved id must exist and not be archived.
  /// </summary>
  public void RequireCustomerForNewTransaction(int id,string name){id=CustomerRecordId(id,name);if(id>0&&(!Customers.ContainsKey(id)||IsCustomerArchived(id)))throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeCustomerArchived"));}
  public void RequireItemForNewTransaction(int id){if(!Items.ContainsKey(id)||IsItemArchived(id))throw new InvalidOperationException(BusinessRecordLifecycleText.T("lifeItemArchived"));}
  /// <summary>
  /// Trims, and throws for control characters or more than 500 characters; null becomes "".
  /// </summary>
  internal static string LifecycleName(string value){string v=(value??"").Trim();if(v.Any(char.IsControl)||v.Length>500)throw new ArgumentException(BusinessRecordLifecycleText.T("lifeBadName"));return v;}
  static string LifecycleField(string value){return ErpStore.Clean(value??"",false);}
  /// <summary>
  /// Writes rows in a fixed order: customers by id, items by id, then aliases by id and name. Each
  /// row has exactly the field layout LoadBusinessRecordLifecycle accepts.
  /// </summary>
  void SaveBusinessRecordLifecycle(){
   var rows=archivedCustomerRecords.OrderBy(id=>id).Select(id=>"C\t"+id.ToString(IC)+"\t1\t")
    .Concat(archivedItemRecords.OrderBy(id=>id).Select(id=>"I\t"+id.ToString(IC)+"\t1\t"))
    .Concat(historicalCustomerNames.OrderBy(x=>x.Value).ThenBy(x=>x.Key,StringComparer.OrdinalIgnoreCase).Select(x=>"A\t"+x.Value.ToString(IC)+"\t\t"+x.Key));
   WriteAll(BusinessRecordLifecycleFile,LifecycleHeader,rows);
  }
  /// <summary>
  /// Tab-separated header lines for the store's tables; column order here is the field order of
  /// each row.
  /// </summary>
  internal const string HItems="id\tbrand\tnumber\tname\tlocation\tsale_price\treorder\tcreated\tnotes";
  internal const string HMoves="id\ttime\titem_id\ttype\tqty\tunit_cost\tunit_price\tdoc\tparty\tuser\tnote\twarehouse_id";
  internal const string HDocs="no\ttype\tdate\tstatus\tcustomer_id\tcust_name\tcust_address\tcust_phone\tcust_nif\tcust_nis\tcust_rc\tcust_ai\ttva_rate\ttimbre\tpayment\tbl_no\tfrom\tcreated\tnote\tdue_date\tcancel_date\tcust_pro\tcust_activity\tseller\twarehouse_id\tcurrency\tbase_currency\tfx_rate\tfx_date\tfx_source\tbase_net\tmanual_stamp\tcust_country\tcust_registration\tdocument_metadata\timport_provenance\tquote_split";
  internal const string HLines="doc_no\titem_id\tnumber\tname\tqty\tprice\tcost";
  internal const string HCust="id\tname\taddress\tphone\tnif\tnis\trc\tai\temail\tpro\tactivity\tcountry\tregistration";
  internal const string HAudit="time\tuser\taction\tref\tdetails";
  internal const string NewWorkspaceFile="new-workspace.txt";
  internal const string NewWorkspaceCurrency="USD";
  /// <summary>
  /// Eight decimal digits at most.
  /// </summary>
  internal const int MaxCustomerId=99999999;
  const string DeletedInventoryState="deleted";
  internal const string HWarehouses="id\tname\tactive\tcreated";

  public string Folder;
  /// <summary>
  /// Ids and numbers are formatted and parsed with the invariant culture, so stored digits do not
  /// depend on the user's locale.
  /// </summary>
  static readonly CultureInfo IC=CultureInfo.InvariantCulture;
  public static readonly string[] SettingKeys=new string[]{"company","address","phone","email","nif","nis","rc","ai","pro","activity","stamp","tva_rate","timbre","currency"};
  public static readonly string[] RequiredSettings={"company","nif","rc"};
  /// <summary>
  /// PayCodes, PayKeys and PayFrench are parallel: index i gives the code, text key and French
  /// label of one payment method.
  /// </summary>
  public static readonly string[] PayCodes=new string[]{"CASH","CHEQUE","VIREMENT","TERME"};
  public static readonly string[] PayKeys=new string[]{"payCash","payCheque","payTransfer","payTerm"};
  public static readonly string[] PayFrench=new string[]{"Espèces","Chèque","Virement","À terme"};
  public static string Override;
  /// <summary>
  /// Static, so the lock is shared by every ImsStore instance in the process.
  /// </summary>
  static readonly object InventoryDeletionSync=new object();
  internal static Action<string> WarehouseCheckpoint;
  Dictionary<string,WarehouseSite> warehouseSiteCache=new Dictionary<string,WarehouseSite>();
  Dictionary<string,decimal> warehouseBalances=new Dictionary<string,decimal>();
  public bool Loaded, ReadOnly;
  internal int CustomerIdFloor;
  public const decimal MaxQuantity=1000000000;
  /// <summary>
  /// Group separators and up to twelve decimals with trailing zeros dropped; under the invariant
  /// culture 1234.5 formats as "1,234.5".
  /// </summary>
  public const string QuantityExactFormat="#,##0.############";
 }
}
