/*
 * Keeps purchase-order approval requests and their audit trail in a local SQLite file, and reaches
 * ZIP archives through reflection. BusinessApprovalStore opens or creates the database on demand
 * and checks its schema version, integrity and policy flag before handing it out; every write runs
 * inside BEGIN IMMEDIATE and rolls back on failure. A draft is submitted as a SHA-256 hash of its
 * XML form, decided by a different signed-in employee, and later checked by RequireApproved
 * against that exact revision and hash. A marker file lets a vanished database raise an error
 * instead of reading as a disabled policy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace ValroLor {
internal sealed class BusinessApprovalStore {
 /// <summary>
 /// Both the database and the marker file sit under the inventory folder's Business subfolder.
 /// </summary>
 readonly ImsStore ims;internal readonly string FilePath;readonly string marker;
 internal BusinessApprovalStore(ImsStore inventory){ims=inventory;FilePath=Path.Combine(ims.Folder,"Business","approvals.sqlite3");marker=Path.Combine(ims.Folder,"Business","approvals-configured.txt");}
 /// <summary>
 /// Invariant culture and a fixed width with milliseconds make the text sort in time order, which
 /// List relies on for created_utc.
 /// </summary>
 static string Now(){return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",IC);}
 /// <summary>
 /// Steps run in order: the inventory guard, then the named permission, then a refusal unless
 /// employee profiles are on and someone is signed in. Every write therefore has a named actor for
 /// the audit row and the self-approval checks.
 /// </summary>
 void WriteGuard(string action){ims.Guard();EmployeeAccess.Require(action);if(!EmployeeAccess.Enabled||EmployeeAccess.Current==null)throw new UnauthorizedAccessException("Configure local employee profiles and sign in before using independent approvals.");}
 /// <summary>
 /// Returns null only when the file is absent, create is false and no marker exists. On first
 /// creation the schema is built in one transaction with the policy set to '0'. The caller owns and
 /// disposes the returned handle.
 /// </summary>
 FairSqliteDb Open(bool readOnly,bool create){
  bool exists=File.Exists(FilePath);
  // Once the marker exists, a missing database throws instead of quietly reading as disabled.
  if(!exists&&!create){if(File.Exists(marker))throw new InvalidDataException("The configured approval database is missing. Restore a trusted backup; the policy has not been disabled.");return null;}
  if(!exists)Directory.CreateDirectory(Path.GetDirectoryName(FilePath));var db=new FairSqliteDb(FilePath,readOnly);
  try{
  if(!exists){db.Execute("BEGIN IMMEDIATE");try{
   db.Execute("CREATE TABLE approval_settings(key TEXT PRIMARY KEY,value TEXT NOT NULL)");db.Execute("INSERT INTO approval_settings VALUES('enabled','0')");
   db.Execute("CREATE TABLE approvals(id TEXT PRIMARY KEY,document_id TEXT NOT NULL,revision INTEGER NOT NULL,digest TEXT NOT NULL,submitted_by TEXT NOT NULL,status TEXT NOT NULL,reviewer TEXT NOT NULL,reason TEXT NOT NULL,created_utc TEXT NOT NULL,decided_utc TEXT NOT NULL)");
   db.Execute("CREATE TABLE approval_audit(seq INTEGER PRIMARY KEY AUTOINCREMENT,time_utc TEXT NOT NULL,actor TEXT NOT NULL,action TEXT NOT NULL,target TEXT NOT NULL,details TEXT NOT NULL)");
   db.Execute("PRAGMA user_version=1");db.Execute("COMMIT");}
  catch{Rollback(db);throw;}}
  // These checks also run on a freshly created file. A user_version other than 1, a failed
  // quick_check, or an enabled value other than "0" or "1" all reject the file, and the catch
  // below disposes the handle.
  if(db.Scalar("PRAGMA user_version")!="1"||db.Scalar("PRAGMA quick_check")!="ok"||new[]{"0","1"}.Contains(db.Scalar("SELECT value FROM approval_settings WHERE key='enabled'"))==false)
   throw new InvalidDataException("The approval database is damaged or unsupported. Restore a trusted backup; approvals have not been disabled.");
  return db;}catch{db.Dispose();throw;}}
 /// <summary>
 /// A missing database with no marker reads as false. With the marker present, Open throws instead.
 /// </summary>
 internal bool Enabled{get{using(var db=Open(true,false))return db!=null&&db.Scalar("SELECT value FROM approval_settings WHERE key='enabled'")=="1";}}
 /// <summary>
 /// Errors from ROLLBACK are swallowed so the exception that caused the rollback is the one that
 /// reaches the caller.
 /// </summary>
 static void Rollback(FairSqliteDb db){try{db.Execute("ROLLBACK");}catch(Exception){}}
 /// <summary>
 /// Runs inside the caller's open transaction, so the audit row commits or rolls back together with
 /// the change it records.
 /// </summary>
 static void Audit(FairSqliteDb db,string action,string target,string detail){db.Execute("INSERT INTO approval_audit(time_utc,actor,action,target,details) VALUES(?,?,?,?,?)",Now(),EmployeeAccess.CurrentActor,action,target,detail);}
 /// <summary>
 /// Enabling needs the plan feature and at least two active profiles, because a submitter can never
 /// review their own request. Disabling skips both checks.
 /// </summary>
 internal void Configure(bool enabled){WriteGuard("approvals.manage");if(enabled){PlanAccess.Require("approvals");var p=EmployeeAccess.Store.Profiles(EmployeeAccess.ActiveSession);if(p.Count(x=>x.Active)<2)throw new InvalidOperationException("Keep two active local employee profiles so a different authenticated person can review an order. You cannot approve your own request.");}
  // The marker is written before the database is opened, so after any Configure call a deleted
  // database fails loudly.
  Directory.CreateDirectory(Path.GetDirectoryName(marker));File.WriteAllText(marker,"Configured local purchase-order approval policy. Restore its database if missing.\r\n");using(var db=Open(false,true)){db.Execute("BEGIN IMMEDIATE");try{db.Execute("UPDATE approval_settings SET value=? WHERE key='enabled'",enabled?"1":"0");Audit(db,"approval-policy","purchase-orders",enabled?"enabled":"disabled");db.Execute("COMMIT");}catch{Rollback(db);throw;}}}
 /// <summary>
 /// Serializes the whole order as BOM-less UTF-8 XML without indentation and hashes it with
 /// SHA-256. The result is 64 lowercase hex characters, the form Read accepts. Any change to a
 /// serialized field changes the digest. The writer is disposed before the buffer is read so its
 /// output is flushed.
 /// </summary>
 internal static string Fingerprint(PurchaseOrder order){
  using(var buffer=new MemoryStream()){var writer=XmlWriter.Create(buffer,new XmlWriterSettings{Encoding=new UTF8Encoding(false),Indent=false});try{new XmlSerializer(typeof(PurchaseOrder)).Serialize(writer,order);}finally{if(writer!=null)writer.Dispose();}using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(buffer.ToArray())).Replace("-","").ToLowerInvariant();}}
 /// <summary>
 /// Expects the ten columns in the SELECT order used across this class. NumberStyles.None rejects a
 /// sign or whitespace, and the revision must be at least 1. A malformed row throws rather than
 /// being skipped.
 /// </summary>
 internal static BusinessApproval Read(string[] row){int r;if(row.Length!=10||!int.TryParse(row[2],System.Globalization.NumberStyles.None,IC,out r)||r<1||!Regex.IsMatch(row[3],"^[a-f0-9]{64}$")||new[]{"pending","approved","rejected"}.Contains(row[5])==false)throw new InvalidDataException("Invalid approval record.");return new BusinessApproval{Id=row[0],Document=row[1],Revision=r,Digest=row[3],SubmittedBy=row[4],Status=row[5],Reviewer=row[6],Reason=row[7],CreatedUtc=row[8],DecidedUtc=row[9]};}
 /// <summary>
 /// Either the submit or the review permission is enough. Returns the newest 1000 requests, or an
 /// empty list when no database exists.
 /// </summary>
 internal List<BusinessApproval> List(){PlanAccess.Require("approvals");if(!EmployeeAccess.Has("approvals.submit")&&!EmployeeAccess.Has("approvals.review"))throw new UnauthorizedAccessException("Your employee profile cannot view approval requests.");using(var db=Open(true,false))return db==null?new List<BusinessApproval>():db.Query("SELECT id,document_id,revision,digest,submitted_by,status,reviewer,reason,created_utc,decided_utc FROM approvals ORDER BY created_utc DESC LIMIT 1000").Select(Read).ToList();}
 /// <summary>
 /// Newest 1000 audit rows in seq order, with columns in the order time, actor, action, target,
 /// details.
 /// </summary>
 internal List<string[]> History(){PlanAccess.Require("audit");EmployeeAccess.Require("audit.read");using(var db=Open(true,false))return db==null?new List<string[]>():db.Query("SELECT time_utc,actor,action,target,details FROM approval_audit ORDER BY seq DESC LIMIT 1000");}
 /// <summary>
 /// The last "draft" event must carry an "employee:" actor. Inside the transaction, an existing
 /// pending or approved row with the same order, revision and digest is returned as-is, with no new
 /// row or audit entry. Otherwise a pending row is inserted with empty reviewer, reason and
 /// decision time.
 /// </summary>
 internal BusinessApproval Submit(string orderId){PlanAccess.Require("approvals");WriteGuard("approvals.submit");if(!Enabled)throw new InvalidOperationException("An administrator must enable the purchase-order approval policy first.");var order=new PurchaseStore(ims).Load(orderId);if(order.Status!="draft"||order.Lines.Count==0||string.IsNullOrWhiteSpace(order.Supplier))throw new InvalidOperationException("Save a complete draft with its supplier and lines before submitting for approval.");var draftEvent=order.Events.LastOrDefault(e=>e.Action=="draft");if(draftEvent==null||!draftEvent.Actor.StartsWith("employee:",StringComparison.Ordinal))throw new InvalidOperationException("Save this draft while signed in to a local employee profile before submitting it for approval.");string fingerprint=Fingerprint(order);string id=Guid.NewGuid().ToString("N"),actor=EmployeeAccess.CurrentActor;using(var db=Open(false,false)){db.Execute("BEGIN IMMEDIATE");try{var existing=db.Query("SELECT id,document_id,revision,digest,submitted_by,status,reviewer,reason,created_utc,decided_utc FROM approvals WHERE document_id=? AND revision=? AND digest=? AND status IN ('pending','approved') LIMIT 1",orderId,order.Revision,fingerprint);if(existing.Count>0){db.Execute("COMMIT");return Read(existing[0]);}db.Execute("INSERT INTO approvals VALUES(?,?,?,?,?,'pending','','',?,'')",id,orderId,order.Revision,fingerprint,actor,Now());Audit(db,"approval-submit",orderId,"revision "+order.Revision+" / "+id);db.Execute("COMMIT");}catch{Rollback(db);throw;}}return new BusinessApproval{Id=id,Document=orderId,Revision=order.Revision,Digest=fingerprint,SubmittedBy=actor,Status="pending"};}
 /// <summary>
 /// The reason is trimmed and limited to 2000 characters with no control characters other than CR
 /// and LF; a rejection must give one. The request must exist, still be pending, and have been
 /// submitted by someone other than the current actor.
 /// </summary>
 internal void Decide(string id,bool approve,string reason){PlanAccess.Require("approvals");WriteGuard("approvals.review");reason=(reason??"").Trim();if(reason.Length>2000||reason.Any(c=>char.IsControl(c)&&c!='\n'&&c!='\r')||(!approve&&reason.Length==0))throw new ArgumentException("Enter a reason for rejection (maximum 2000 characters).");using(var db=Open(false,false)){if(db==null)throw new InvalidOperationException("Approval request not found.");db.Execute("BEGIN IMMEDIATE");try{var rows=db.Query("SELECT id,document_id,revision,digest,submitted_by,status,reviewer,reason,created_utc,decided_utc FROM approvals WHERE id=?",id);if(rows.Count!=1)throw new InvalidOperationException("Approval request not found.");var a=Read(rows[0]);if(a.Status!="pending")throw new InvalidOperationException("This request has already been decided.");if(a.SubmittedBy==EmployeeAccess.CurrentActor)throw new UnauthorizedAccessException("A different authenticated employee must review this request. Self-approval is refused.");
 // The order is reloaded inside the same transaction. It must still be a draft at the submitted
 // revision and digest, and the reviewer must not be the person who last saved it. The
 // status='pending' condition keeps the update from overwriting a row that has already been
 // decided.
 var order=new PurchaseStore(ims).Load(a.Document);if(order.Status!="draft"||order.Revision!=a.Revision||Fingerprint(order)!=a.Digest)throw new InvalidOperationException("The draft changed after submission. Submit its current revision for a new approval.");var draftEvent=order.Events.LastOrDefault(e=>e.Action=="draft");if(draftEvent!=null&&draftEvent.Actor==EmployeeAccess.CurrentActor)throw new UnauthorizedAccessException("A different person must approve the draft you saved.");db.Execute("UPDATE approvals SET status=?,reviewer=?,reason=?,decided_utc=? WHERE id=? AND status='pending'",approve?"approved":"rejected",EmployeeAccess.CurrentActor,reason,Now(),id);Audit(db,approve?"approval-approve":"approval-reject",a.Document,id+" / "+reason);db.Execute("COMMIT");}catch{Rollback(db);throw;}}}
 /// <summary>
 /// Returns at once while the policy is off. Otherwise it needs an approved row for this id,
 /// revision and current digest whose reviewer is non-empty and differs from the submitter. Pending
 /// or rejected rows do not count.
 /// </summary>
 internal void RequireApproved(PurchaseOrder order){if(!Enabled)return;PlanAccess.Require("approvals");WriteGuard("purchasing.write");string digest=Fingerprint(order);using(var db=Open(true,false)){var rows=db.Query("SELECT submitted_by,reviewer FROM approvals WHERE document_id=? AND revision=? AND digest=? AND status='approved' LIMIT 1",order.Id,order.Revision,digest);if(rows.Count!=1||rows[0][0]==rows[0][1]||rows[0][1].Length==0)throw new UnauthorizedAccessException("This exact draft revision needs approval from a different authenticated employee before it can be placed.");}}
 static readonly System.Globalization.CultureInfo IC=System.Globalization.CultureInfo.InvariantCulture;
}

/// <summary>
/// System.IO.Compression is loaded by its full assembly name, and each type lookup passes true to
/// throw if the type is missing. A missing type therefore surfaces when this class is first used.
/// </summary>
internal sealed class BusinessZip:IDisposable {
 static readonly Assembly library=Assembly.Load("System.IO.Compression, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");
 static readonly Type archiveType=library.GetType("System.IO.Compression.ZipArchive",true);
 static readonly Type entryType=library.GetType("System.IO.Compression.ZipArchiveEntry",true);
 readonly IDisposable archive;
 /// <summary>
 /// The third constructor argument is ZipArchive's leaveOpen, so the caller's stream stays open
 /// after Dispose. Mode is Create or Read.
 /// </summary>
 internal BusinessZip(Stream file,bool create){var mode=Enum.Parse(library.GetType("System.IO.Compression.ZipArchiveMode",true),create?"Create":"Read");archive=(IDisposable)Activator.CreateInstance(archiveType,new object[]{file,mode,true});}
 internal IEnumerable Entries{get{return (IEnumerable)archiveType.GetProperty("Entries").GetValue(archive,null);}}
 internal static string Name(object entry){return (string)entryType.GetProperty("FullName").GetValue(entry,null);}
 /// <summary>
 /// Length is the uncompressed size of the entry.
 /// </summary>
 internal static long Size(object entry){return(long)entryType.GetProperty("Length").GetValue(entry,null);}
 internal static Stream Open(object entry){return(Stream)entryType.GetMethod("Open").Invoke(entry,null);}
 /// <summary>
 /// Adds an entry with the given name and returns its stream for writing the content. This only
 /// works on an archive built with create set to true.
 /// </summary>
 internal Stream Create(string name){var method=archiveType.GetMethod("CreateEntry",new[]{typeof(string)});return Open(method.Invoke(archive,new object[]{name}));}
 /// <summary>
 /// Disposing the archive finishes writing it in Create mode. The underlying stream is left to the
 /// caller.
 /// </summary>
 public void Dispose(){archive.Dispose();}
}
internal sealed class BusinessRestore{internal string Workspace,SafetyBackup;}
}
