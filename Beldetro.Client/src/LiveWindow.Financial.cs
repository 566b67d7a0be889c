/*
 * Fetches cost and refund totals for finished live rooms through a locked-down WebView2 page and
 * feeds them to the collector's finance queue. RefreshFinancialJobsAsync flushes earlier results
 * and asks the collector for a batch of jobs. For each room it keeps a view on the analytics
 * origin (EnsureFinancialPage), runs an in-page script and polls its result (ReadEndedRoom), then
 * parses the bodies with ScreenMetrics. After each await, MaintenanceCurrent is checked against
 * the generation and user captured at the start, so a pass stops once either changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Net.Http;
using System.Web.Script.Serialization;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace Beldetro.Client {
sealed partial class LiveWindow:Form{
async Task<bool>EnsureFinancialPage(string room,int generation,string user){
// A view already on the analytics origin is reused even if it shows another room, because
// ReadEndedRoom puts the room id in its own fetch URLs.
if(financialView!=null&&!financialView.IsDisposed&&IsFinancialOrigin(financialView.CoreWebView2.Source))return true;
// The old view is forgotten by scripts, removed and disposed before it is replaced, so only one
// financial view exists at a time.
if(financialView!=null){scripts.Forget(financialView);collectorHost.Controls.Remove(financialView);financialView.Dispose();}
var view=new WebView2{Dock=DockStyle.Fill};financialView=view;collectorHost.Controls.Add(view);
await view.EnsureCoreWebView2Async(platformEnvironment);
if(!MaintenanceCurrent(generation,user)||view.IsDisposed)return false;
var core=view.CoreWebView2;
// Host objects, web messages, dev tools and autofill are turned off, and the handlers below refuse
// popups, downloads, external schemes, certificate errors and any navigation that IsPlatform
// rejects.
core.Settings.AreHostObjectsAllowed=false;
core.Settings.IsWebMessageEnabled=false;
core.Settings.AreDevToolsEnabled=false;
core.Settings.IsPasswordAutosaveEnabled=false;
core.Settings.IsGeneralAutofillEnabled=false;
core.NavigationStarting+=(sender,e)=>{if(!IsPlatform(e.Uri))e.Cancel=true;};
core.NewWindowRequested+=(sender,e)=>e.Handled=true;
core.DownloadStarting+=(sender,e)=>e.Cancel=true;
core.LaunchingExternalUriScheme+=(sender,e)=>e.Cancel=true;
core.ServerCertificateErrorDetected+=(sender,e)=>e.Action=CoreWebView2ServerCertificateErrorAction.Cancel;
var loaded=new TaskCompletionSource<bool>();
// TrySetResult means only the first completed navigation settles the task.
EventHandler<CoreWebView2NavigationCompletedEventArgs>handler=(sender,e)=>{if(e.IsSuccess)loaded.TrySetResult(true);else loaded.TrySetResult(false);};
core.NavigationCompleted+=handler;core.Navigate("https://compass.jinritemai.com/screen/live/talent?live_room_id="+room);
financialViewRefreshed=DateTime.UtcNow;
// Waits at most 20 s, and success still needs the final source on the analytics origin, so a
// redirect elsewhere returns false.
if(await Task.WhenAny(loaded.Task,Task.Delay(20000))==loaded.Task&&MaintenanceCurrent(generation,user)&&!view.IsDisposed&&await loaded.Task)return IsFinancialOrigin(core.Source);return false;}
async Task<Dictionary<string,object>>ReadEndedRoom(string room,int generation,string user){
var view=financialView;if(view==null||view.IsDisposed||!MaintenanceCurrent(generation,user))return null;
// The token marks this read so a result left by an earlier script is ignored, and the source lets
// polling stop if the page navigates.
string token=Guid.NewGuid().ToString("N"),source=view.CoreWebView2.Source;
// Off-origin the script returns false. Otherwise it marks the read pending and runs two
// same-origin fetches in parallel, each aborted after 8 s or rejected above 131072 characters.
// Only while its token is still current does it store ready with both raw bodies, or failed.
string script="(()=>{if(location.origin!=='https://compass.jinritemai.com')return false;\nconst token=TOKEN,room=ROOM;window.__beldetroFinancialRead={token,phase:'pending'};\n(async()=>{const get=async path=>{const abort=new AbortController(),t=setTimeout(()=>abort.abort(),8000);try{const r=await fetch(path,{credentials:'same-origin',cache:'no-store',redirect:'error',signal:abort.signal});if(!r.ok)throw Error('http');const raw=await r.text();if(raw.length>131072)throw Error('large');return raw;}finally{clearTimeout(t);}};\nconst base='/compass_api/author/live/live_screen/';\nconst values=await Promise.all([get(base+'live_base_info?room_id='+room),get(base+'core_data?room_id='+room+'&index_selected=stat_cost,real_refund_amt')]);\nif(window.__beldetroFinancialRead?.token===token)window.__beldetroFinancialRead={token,phase:'ready',identity:values[0],totals:values[1]};\n})().catch(()=>{if(window.__beldetroFinancialRead?.token===token)window.__beldetroFinancialRead={token,phase:'failed'};});return true;})()"
.Replace("TOKEN",json.Serialize(token)).Replace("ROOM",json.Serialize(room));
// Only "true" means the script started, so anything else returns null.
string started=await ReadPage(view,script);if(started!="true")return null;
var deadline=DateTime.UtcNow.AddSeconds(12);
// Polls every 200 ms for up to 12 s.
while(DateTime.UtcNow<deadline&&MaintenanceCurrent(generation,user)&&!view.IsDisposed&&view.CoreWebView2.Source==source){
string raw=await ReadPage(view,"JSON.stringify(window.__beldetroFinancialRead||null)");
var reader=new JavaScriptSerializer();reader.MaxJsonLength=600000;
// The page returns JSON of JSON, so the first pass yields the inner text, or null when the global
// is unset.
string text=reader.Deserialize<string>(raw);
if(text!=null&&text.Length<=300000){
var item=new JavaScriptSerializer{MaxJsonLength=300000}.Deserialize<Dictionary<string,object>>(text);
// Both ready and failed are returned, and the caller checks the phase.
if(item!=null&&Convert.ToString(item["token"])==token&&Convert.ToString(item["phase"])!="pending")return item;}
await Task.Delay(200);}return null;}
async Task RefreshFinancialJobsAsync(){
if(!MaintenanceAllowed||financialBusy)return;
financialBusy=true;
int generation=maintenanceGeneration;string user=accessUser;
// If unsent results still carry an error, the pass throws and goes to the five-minute retry.
try{await Collector.FlushFinance();
if(Collector.Finance.Pending>0&&Collector.Finance.Error.Length>0)throw new IOException();
if(!MaintenanceCurrent(generation,user))return;
var result=await Collector.FinancialJobs();
var jobs=(result["jobs"] as IEnumerable).Cast<object>().Select(x=>x as Dictionary<string,object>).ToArray();
if(!MaintenanceCurrent(generation,user))return;

int done=0,hits=0,pending=0;
foreach(var job in jobs){
if(!MaintenanceCurrent(generation,user))return;
string room=Convert.ToString(job["room_id"]),started=Convert.ToString(job["started_at"]);
// Room ids must be 5 to 40 digits because they are joined into URLs and the script.
if(!Regex.IsMatch(room,@"^\d{5,40}$"))throw new InvalidDataException();
Collector.Finance.Progress="退款补采 "+done+"/"+jobs.Length;
if(!await EnsureFinancialPage(room,generation,user))throw new InvalidOperationException("请登录抖音罗盘后继续补采");
var reading=await ReadEndedRoom(room,generation,user);
if(!MaintenanceCurrent(generation,user))return;
// The state stays "unavailable" unless parsing succeeds (empty), the start time differs
// ("identity") or the room has not ended ("live"). Any non-empty state counts as pending.
string state="unavailable",ended="";
var financial=new Dictionary<string,object>();
if(reading!=null&&Convert.ToString(reading["phase"])=="ready"){
string page="https://compass.jinritemai.com/screen/live/talent?live_room_id="+room;
string api="https://compass.jinritemai.com/compass_api/author/live/live_screen/";
var metrics=new ScreenMetrics();
bool identity=metrics.Observe(page,api+"live_base_info?room_id="+room,Convert.ToString(reading["identity"]));
bool totals=metrics.Observe(page,api+"core_data?room_id="+room,Convert.ToString(reading["totals"]));
var read=metrics.EndedFinancial(room,started);
if(identity&&totals&&read!=null){financial=read;ended=metrics.EndedAt;state="";hits++;}
else if(identity&&metrics.Started!=started)state="identity";
else if(identity&&!metrics.Ended)state="live";}
if(state.Length>0)pending++;
Collector.Finance.Enqueue(room,started,ended,financial,state);
// Flushing after each room keeps finished rooms saved if a later one fails.
done++;await Collector.FlushFinance();
if(Collector.Finance.Pending>0&&Collector.Finance.Error.Length>0)throw new IOException();
await RefreshCollectorPages(DateTime.UtcNow);}
// With more jobs waiting the next pass runs in 5 minutes, otherwise after RefundInterval.
Collector.Finance.Schedule(DateTime.UtcNow.Add(Equals(result["has_more"],true)?TimeSpan.FromMinutes(5):CollectorSchedule.RefundInterval));
Collector.Finance.Progress="退款补采完成 "+hits+" 场"+(pending>0?"，"+pending+" 场待下轮核对":"")+" · 每小时";}
catch{
// Every failure, including the throws above, leads to a retry in 5 minutes.
Collector.Finance.Schedule(DateTime.UtcNow.AddMinutes(5));Collector.Finance.Progress="退款补采暂未完成，请确认平台已登录；5分钟后重试";}
finally{financialBusy=false;}
// The early returns inside try skip this, so status is published only after completion or a caught
// failure.
if(!IsDisposed)await PublishStatus();}
}}
