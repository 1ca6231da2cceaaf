/*
 * Keeps two opt-in diagnostics channels, trial usage counts and crash reports, and each one is
 * switched on by a consent marker file under Root that holds a random token. While a trial plan is
 * active and consented, opening an area bumps a capped counter for it, and FlushTrial turns the
 * counters into a small JSON array and hands it to the transmit delegate. Crash summaries are
 * reduced to the app version, an exception class index and an owning area index before sending.
 * Each send keeps checking a permitted callback that compares the token it started with against
 * the one on disk, so revoking or resetting consent stops it. Check and ApplyRemoteStatus let the
 * service pause trial sending.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Drawing.Printing;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System.Xml.XPath;
using System.Runtime.Serialization.Json;
using System.Runtime.InteropServices;
namespace ValroLor
{
internal sealed class DesktopDiagnostics:IDisposable
{
internal enum Area{Parts,Stock,Sales,Customers,Purchasing,Shipping,Reports}
internal readonly string Root;
readonly Func<bool> activeTrial;
/// <summary>
/// Takes the packet, a cancellation token and a permission callback to re-check during the send,
/// and returns true when the packet was accepted.
/// </summary>
readonly Func<string,CancellationToken,Func<bool>,Task<bool>> transmit;
CancellationTokenSource usageSend;
CancellationTokenSource crashSend;
/// <summary>
/// Holds one slot per Area value in enum order, and each slot is capped at 15.
/// </summary>
readonly int[] counts=new int[7];
/// <summary>
/// Holds the trial token the current counts were collected under; when the token on disk differs,
/// the counts are discarded.
/// </summary>
string epoch="";
internal DesktopDiagnostics(string root,Func<bool> activeTrial,Func<string,CancellationToken,Func<bool>,Task<bool>> transmit)
{
Root=root;this.activeTrial=activeTrial;this.transmit=transmit;
}
internal static DesktopDiagnostics ForApplication()
{
// The trial predicate needs quiet mode off, an interactive session, and an active plan that the
// trial catalogue recognises as a trial.
return new DesktopDiagnostics(Path.Combine(Path.GetDirectoryName(ErrorLog.FilePath),"diagnostics-customer"),
delegate {var p=PlanAccess.Current;return !Quiet.On&&Environment.UserInteractive&&p!=null&&p.IsActive&&TrialCatalogue.IsTrial(p);},
Post);
}
static string endpointBase;
/// <summary>
/// Redirects the diagnostics address at another base; only https, or http on this computer.
/// </summary>
internal static string EndpointBase{get{return endpointBase;}set{Uri u;if(value!=null&&(!Uri.TryCreate(value,UriKind.Absolute,out u)||!CatalogueDownload.Allowed(u)||u.Query.Length>0||u.Fragment.Length>0))throw new ArgumentException("The diagnostics endpoint must be https, or http on this computer (127.0.0.1 / localhost).");endpointBase=value==null?null:value.TrimEnd('/');}}
internal bool TrialAvailable{get{return activeTrial();}}
string Marker(bool trial){return Path.Combine(Root,trial?"trial-consent-v1":"crash-consent-v1");}
string Token(bool trial)
{
try
{
var f=new FileInfo(Marker(trial));
// A marker is valid only if it is exactly 32 bytes long and parses as a hyphen-free "N" Guid; a
// missing file or any read failure counts as no consent.
if(!f.Exists||f.Length!=32)return "";
var t=File.ReadAllText(f.FullName);
Guid g;return Guid.TryParseExact(t,"N",out g)?t:"";
}
catch(IOException){return "";}
catch(UnauthorizedAccessException){return "";}
}
internal bool Enabled(bool trial){return Token(trial)!="";}
/// <summary>
/// Cancels the channel's pending send and, for trial, drops the counts first, so nothing gathered
/// under the old setting goes out. When reset is true, a new token is written even if one exists,
/// which also makes in-flight sends fail their token comparison.
/// </summary>
internal void Set(bool trial,bool enabled,bool reset)
{
if(trial)
{
if(usageSend!=null)usageSend.Cancel();
Array.Clear(counts,0,counts.Length);epoch="";
}
else if(crashSend!=null)crashSend.Cancel();
string m=Marker(trial);
if(!enabled)
{
if(Directory.Exists(Root))File.Delete(m);
return;
}
// Turning trial on while no trial is available is allowed only as a reset of an existing trial
// consent; anything else throws.
if(trial&&!TrialAvailable)
{
if(!reset||!Enabled(true))throw new InvalidOperationException();
}
if(!reset&&Enabled(trial))return;
Directory.CreateDirectory(Root);
// The token is written to a unique temp file and then moved over the marker, so Token never reads
// a half-written file; the finally block removes the temp file if the move failed.
string tmp=m+"."+Guid.NewGuid().ToString("N")+".tmp";
try
{
File.WriteAllText(tmp,Guid.NewGuid().ToString("N"),new UTF8Encoding(false));
if(File.Exists(m))File.Replace(tmp,m,null);else File.Move(tmp,m);
}
finally{if(File.Exists(tmp))File.Delete(tmp);}
}
bool RefreshTrial()
{
var token=TrialAvailable?Token(true):"";
// A revoke changes the token to "", and a reset changes it to a new value; either way the counts
// are cleared.
if(token!=epoch){Array.Clear(counts,0,counts.Length);epoch=token;}
return token!="";
}
internal void Opened(Area area)
{
int i=(int)area;
// Enum values outside the array are ignored, and counts saturate, so opening Stock 20 times still
// reports 15.
if(i>=0&&i<counts.Length&&RefreshTrial())counts[i]=Math.Min(15,counts[i]+1);
}
internal string TrialPacket()
{
if(!RefreshTrial()||!counts.Any(delegate(int n){return n>0;}))return null;
// For example, Parts opened twice and Reports once gives [1,"trial",true,[2,0,0,0,0,0,1]].
return "[1,\"trial\",true,["+string.Join(",",counts.Select(delegate(int n){return n.ToString(CultureInfo.InvariantCulture);}))+"]]";
}
internal async Task FlushTrial()
{
// Only one usage send runs at a time, and a call made while one is pending leaves the counts
// untouched.
if(usageSend!=null)return;
var packet=TrialPacket();
if(packet==null)return;
var approved=epoch;
// The counts are cleared before sending, so a failed or cancelled send drops them instead of
// retrying.
Array.Clear(counts,0,counts.Length);var send=new CancellationTokenSource();usageSend=send;
try
{
// The send stops if the trial ends or the consent token changes while it is in flight.
Func<bool> permitted=delegate {return activeTrial()&&Token(true)==approved;};
if(permitted())await transmit(packet,send.Token,permitted);
}
catch(Exception){}
finally{usageSend=null;send.Dispose();}
}
/// <summary>
/// Exception names map to indices here, and those indices pick the matching label in crashArea;
/// index 0 is the catch-all.
/// </summary>
static readonly string[] crashClass=new[]{"","System.InvalidOperationException","System.NullReferenceException","System.ArgumentException","System.IndexOutOfRangeException","System.IO.IOException","System.UnauthorizedAccessException","System.FormatException","System.ArithmeticException","System.IO.InvalidDataException","System.Net.WebException","System.Runtime.InteropServices.ExternalException"};
static readonly string[] crashArea=new[]{"other","invalid_operation","null_reference","argument","index","io","access_denied","format","arithmetic","invalid_data","network","drawing","database"};
static readonly string[] crashOwner=new[]{"other","parts","stock","sales","customers","purchasing","shipping","reports","licence","settings","startup"};
/// <summary>
/// Group i maps to crashOwner entry i+1.
/// </summary>
static readonly string[][] crashGroups=new[]{new[]{"Part","Finder","Catalogue"},new[]{"Inv","Stock"},new[]{"Sales","Doc","Quote"},new[]{"Client","CustomerForm"},new[]{"Purchase","Purchasing"},new[]{"Ship","Transit","Tracking","Landed"},new[]{"Report","RefreshReports"},new[]{"License","Licence","PlanAccess","TrialStart"},new[]{"Setting","Appearance"},new[]{"Program","Startup","Setup"}};
internal static string CrashPacket(string summary){string preview;return CrashPacket(summary,out preview);}
internal static string CrashPacket(string summary,out string preview)
{
preview="";
if(string.IsNullOrEmpty(summary)||summary.Length>1600)return null;
var rows=summary.Replace("\r","").Split('\n');Version app;
// Accepts only a first line of the form "Version: 1.minor.build" with minor 35–99 and build 0–999,
// followed by an "Exception: " line. For example, "Version: 1.40.2" gives
// [1,"crash",true,[1,40,2],cls,owner].
if(rows.Length<2||!rows[0].StartsWith("Version: ",StringComparison.Ordinal)||!Version.TryParse(rows[0].Substring(9),out app)||app.Major!=1||app.Minor<35||app.Minor>99||app.Build<0||app.Build>999||!rows[1].StartsWith("Exception: ",StringComparison.Ordinal))return null;
var name=rows[1].Substring(11);
// An unlisted name makes IndexOf return -1, which becomes 0.
int cls=Math.Max(0,Array.IndexOf(crashClass,name));
// These derived or related exceptions are folded into the bucket of their base kind.
if(name=="System.ArgumentOutOfRangeException"||name=="System.ArgumentNullException")cls=3;
if(name=="System.IO.FileNotFoundException"||name=="System.IO.DirectoryNotFoundException")cls=5;
if(name=="System.OverflowException"||name=="System.DivideByZeroException")cls=8;
int owner=0;
foreach(var line in rows.Skip(2))
{
if(!line.StartsWith("Method: ValroLor.",StringComparison.Ordinal))continue;
var method=line.Substring("Method: ValroLor.".Length);
// With the MainForm prefix dropped, "MainForm.StockGrid_Click" becomes "StockGrid_Click", which
// matches the "Stock" key and gives owner 2, "stock".
if(method.StartsWith("MainForm.",StringComparison.Ordinal))method=method.Substring(9);
// The first ValroLor method line whose name starts with a group key sets the owner; owner index is
// group index plus one because 0 means "other".
for(int i=0;i<crashGroups.Length&&owner==0;i++)if(crashGroups[i].Any(delegate(string k){return method.StartsWith(k,StringComparison.Ordinal);}))owner=i+1;
if(owner!=0)break;
}
// Gives a short readable line for the user, e.g. "1.40.2  /  io  /  stock".
preview=app.ToString(3)+"  /  "+crashArea[cls]+"  /  "+crashOwner[owner];
return string.Format(CultureInfo.InvariantCulture,"[1,\"crash\",true,[{0},{1},{2}],{3},{4}]",app.Major,app.Minor,app.Build,cls,owner);
}
/// <summary>
/// Auto-reporting needs crash consent and a pending file no older than the marker, so crashes
/// logged before consent was given are not sent automatically.
/// </summary>
internal bool CanAutoReport(string pending){try{return Enabled(false)&&File.Exists(pending)&&File.GetLastWriteTimeUtc(pending)>=File.GetLastWriteTimeUtc(Marker(false));}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
internal async Task<bool> SendCrash(string summary,bool direct)
{
var packet=CrashPacket(summary);var approved=Token(false);
// A direct send skips the consent token but still needs a valid packet, and only one crash send
// runs at a time.
if(packet==null||crashSend!=null||(!direct&&approved==""))return false;
var send=new CancellationTokenSource();crashSend=send;
try
{
Func<bool> permitted=delegate {return direct||Token(false)==approved;};
return permitted()&&await transmit(packet,send.Token,permitted);
}
catch(Exception){return false;}
finally{crashSend=null;send.Dispose();}
}
/// <summary>
/// Runs the blocking request on the thread pool, where cancellation aborts it. Permission is
/// checked before opening the stream and again before writing the body, and only a 204 No Content
/// reply counts as success.
/// </summary>
static async Task<bool> Post(string packet,CancellationToken cancelled,Func<bool> permitted)
{
if(cancelled.IsCancellationRequested)return false;
return await Task.Run(delegate
{
var q=(HttpWebRequest)WebRequest.Create((endpointBase??"https://diagnostics.example")+"/api/desktop/diagnostics");
// Redirects are not followed and no Windows credentials are attached.
q.Method="POST";q.ContentType="application/json";q.AllowAutoRedirect=false;q.UseDefaultCredentials=false;
q.Timeout=7000;q.ReadWriteTimeout=7000;q.KeepAlive=false;
var bytes=Encoding.ASCII.GetBytes(packet);q.ContentLength=bytes.Length;
using(cancelled.Register(q.Abort))
{
cancelled.ThrowIfCancellationRequested();
if(!permitted())return false;
using(var s=q.GetRequestStream())
{
if(cancelled.IsCancellationRequested||!permitted()){q.Abort();return false;}
s.Write(bytes,0,bytes.Length);
}
using(var r=(HttpWebResponse)q.GetResponse())return r.StatusCode==HttpStatusCode.NoContent;
}
});
}
/// <summary>
/// Set by ApplyRemoteStatus and read by Drain; it starts false, so trial sending is allowed until
/// the service reports "paused".
/// </summary>
volatile bool paused;
/// <summary>
/// True while consented trial counts wait to be sent.
/// </summary>
internal bool HasQueued{get{return TrialPacket()!=null;}}
/// <summary>
/// Sends the queued trial counts unless the service has asked to pause collection.
/// </summary>
internal Task Drain(){return paused?Task.FromResult(0):FlushTrial();}
/// <summary>
/// Asks the diagnostics service whether it collects now: "open" or "paused", null when it cannot
/// be asked. Nothing is sent while neither option is on.
/// </summary>
internal string Check()
{
if(!Enabled(false)&&!Enabled(true))return null;
try
{
var q=(HttpWebRequest)WebRequest.Create((endpointBase??"https://diagnostics.example")+"/api/desktop/diagnostics/status");
q.Method="GET";q.AllowAutoRedirect=false;q.UseDefaultCredentials=false;q.Timeout=7000;q.ReadWriteTimeout=7000;q.KeepAlive=false;
using(var r=(HttpWebResponse)q.GetResponse())
{
if(r.StatusCode!=HttpStatusCode.OK)return null;
using(var reader=new StreamReader(r.GetResponseStream(),Encoding.ASCII))
{
// The answer is one short word; anything longer is not a status.
var buffer=new char[17];int n=reader.ReadBlock(buffer,0,buffer.Length);
// A full buffer means 17 or more characters, which is not a status; shorter answers are trimmed,
// so "paused\n" becomes "paused".
return n<buffer.Length?new string(buffer,0,n).Trim():null;
}
}
}
catch(WebException){return null;}
catch(IOException){return null;}
catch(InvalidOperationException){return null;}
}
/// <summary>
/// "paused" holds queued counts back, "open" lets them go; any other answer changes nothing.
/// </summary>
internal void ApplyRemoteStatus(string status)
{
if(status=="paused")paused=true;
else if(status=="open")paused=false;
}
/// <summary>
/// Cancels both pending sends and clears the counts, while the consent marker files stay on disk.
/// </summary>
public void Dispose(){if(usageSend!=null)usageSend.Cancel();if(crashSend!=null)crashSend.Cancel();Array.Clear(counts,0,counts.Length);}
}
}
