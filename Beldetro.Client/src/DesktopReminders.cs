/*
 * Polls the signed-in user's pending action items through the embedded browser's session cookie
 * and raises one popup for items whose key and version have not been notified before. A two-second
 * timer calls Poll, but a fetch runs only when no other poll is running, no test popup is showing
 * and the fifteen-second spacing has passed. Inbox validates every response and discards it if the
 * session or generation changed while it was in flight. Clicking the popup fetches the list again
 * and navigates the browser only if the same user still has that exact item. Per-user pause flags
 * and seen-version maps are stored as files under the profile folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Beldetro.Client {
internal sealed class DesktopReminders : IDisposable {
 /// <summary>
 /// Thrown when there is no session cookie, on 401 or 403, or when the session changed mid-request;
 /// Poll handles it by forgetting the user and closing the popup.
 /// </summary>
 sealed class SignedOut:Exception{}
 readonly Timer timer=new Timer();
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=1024*1024};
 readonly ClientWindow business;readonly Form owner;readonly Action showWorkspace,restoreWindow;
 readonly HttpClient http;
 /// <summary>
 /// Cache of user id to (item key to last notified version), filled lazily from that user's .json
 /// file.
 /// </summary>
 readonly Dictionary<string,Dictionary<string,string>> seen=new Dictionary<string,Dictionary<string,string>>();
 /// <summary>
 /// busy stops overlapping polls when async ticks overlap; generation is bumped by Reset and
 /// Dispose so an Inbox call already in flight rejects its own result.
 /// </summary>
 ReminderPopup popup;string popupIdentity="",userId="";readonly HashSet<string> popupKeys=new HashSet<string>();bool busy,disposed;int generation;
 string status="正在连接待办提醒";internal Action<string> StatusChanged;internal string Status{get{return status;}private set{status=value;if(StatusChanged!=null)StatusChanged(value);}}
 DateTime nextPoll=DateTime.MinValue,testUntil=DateTime.MinValue;
 internal DesktopReminders(ClientWindow browser,Form parent,Action show,Action restore){business=browser;owner=parent;showWorkspace=show;restoreWindow=restore;
  // The handler's cookie container is off because the session cookie is copied in by hand; with
  // redirects off, a 3xx reply fails EnsureSuccessStatusCode and is reported as a lost connection.
  http=new HttpClient(new HttpClientHandler{UseCookies=false,AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate});
  http.Timeout=TimeSpan.FromSeconds(30);http.MaxResponseContentBufferSize=1024*1024;
  timer.Interval=2000;timer.Tick+=async delegate{await Poll();};timer.Start();}
 /// <summary>
 /// Only positive decimal ids pass, so "42" maps to DesktopNotices\42.json, while "", "0" or "../x"
 /// throw before any path is built.
 /// </summary>
 string PathFor(string user,string suffix){if(!Regex.IsMatch(user??"","^[1-9][0-9]*$"))throw new InvalidDataException();string folder=Path.Combine(business.ProfileFolder,"DesktopNotices");Directory.CreateDirectory(folder);return Path.Combine(folder,user+suffix);}
 bool Enabled(string user){return !File.Exists(PathFor(user,".off"));}
 /// <summary>
 /// A missing, unreadable, malformed or over-1 MiB file gives an empty map, which is still cached,
 /// so every current item counts as new.
 /// </summary>
 Dictionary<string,string> Seen(string user){Dictionary<string,string> saved;if(seen.TryGetValue(user,out saved))return saved;saved=new Dictionary<string,string>();try{string path=PathFor(user,".json");if(File.Exists(path)&&new FileInfo(path).Length<=1024*1024)saved=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(path,Encoding.UTF8))??saved;}catch{}seen[user]=saved;return saved;}
 void Record(string user,List<Dictionary<string,object>> rows,List<Dictionary<string,object>> active){
  // New versions are merged in, then the map is cut down to keys still in the active list, so
  // handled items are dropped.
  Dictionary<string,string> versions=Seen(user);foreach(var r in rows)versions[Text(r,"key")]=Text(r,"version");var kept=new Dictionary<string,string>();
  foreach(var r in active){string old;if(versions.TryGetValue(Text(r,"key"),out old))kept[Text(r,"key")]=old;}
  // Writing to a temp file and then replacing keeps a half-written file from replacing the saved
  // map; write errors are ignored and the in-memory map stays.
  seen[user]=kept;try{string path=PathFor(user,".json"),temp=path+".tmp";File.WriteAllText(temp,json.Serialize(kept),Encoding.UTF8);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}catch{}}
 static string Text(Dictionary<string,object> item,string key){object value;return item.TryGetValue(key,out value)?Convert.ToString(value):"";}
 /// <summary>
 /// One route outside this allow-list makes Inbox reject the whole response.
 /// </summary>
 static string Route(Dictionary<string,object> item){string v=Text(item,"route");if(!Regex.IsMatch(v,@"^(?:/production\.html(?:\?mobile_pending=1)?|/departments\.html|/modern\.html#[a-z-]+|/modern\.html\?notice=[A-Za-z0-9%_:.+-]+&notice_user=[0-9]+)$"))throw new InvalidDataException("提醒链接无效");return v;}
 async Task<Dictionary<string,object>> Inbox(){
  int requestGeneration=generation;string cookie=await LiveOps.SessionCookie(business);if(cookie.Length==0)throw new SignedOut();
  using(var request=new HttpRequestMessage(HttpMethod.Get,business.BusinessOrigin+"/api/mobile/action-items")){
  request.Headers.Add("Cookie","live_attr_session="+cookie);request.Headers.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
  using(var response=await http.SendAsync(request)){if(response.StatusCode==HttpStatusCode.Unauthorized||response.StatusCode==HttpStatusCode.Forbidden)throw new SignedOut();response.EnsureSuccessStatusCode();
   var result=json.Deserialize<Dictionary<string,object>>(await response.Content.ReadAsStringAsync());
   long userId;if(result==null||!long.TryParse(Text(result,"user_id"),out userId)||userId<1||!(result["items"] is ArrayList))throw new InvalidDataException();
   foreach(Dictionary<string,object> i in (ArrayList)result["items"]){if(Text(i,"key")=="" || Text(i,"version")=="")throw new InvalidDataException();Route(i);}
   if(disposed || requestGeneration!=generation || cookie!=await LiveOps.SessionCookie(business))throw new SignedOut();return result;}}
 }
 /// <summary>
 /// nextPoll is set before awaiting, so a failed fetch also waits fifteen seconds. While paused,
 /// nothing is recorded, so pending items are shown once popups are resumed.
 /// </summary>
 internal async Task Poll(){if(busy||disposed||DateTime.UtcNow<testUntil||DateTime.UtcNow<nextPoll)return;busy=true;nextPoll=DateTime.UtcNow.AddSeconds(15);try{var result=await Inbox();if(disposed)return;userId=Text(result,"user_id");var items=((ArrayList)result["items"]).Cast<Dictionary<string,object>>().ToList();var enabled=Enabled(userId);Status=enabled?"待办提醒已开启 · 后台持续检查":"待办提醒已暂停";if(!enabled){Clear();return;}
   // The open popup closes if the user changed or any key|version it shows is gone from the list.
   if(popup!=null && !popup.IsDisposed && (popupIdentity!=userId || popupKeys.Any(k=>items.All(i=>Text(i,"key")+"|"+Text(i,"version")!=k))))Clear();
   // Example: seen {a:1} with items a v2 and b v1 makes both fresh, giving a count title and the
   // first item's detail.
   var previous=Seen(userId);var fresh=items.Where(i=>!previous.ContainsKey(Text(i,"key"))||previous[Text(i,"key")]!=Text(i,"version")).ToList();
   if(fresh.Count==0)return;var recipient=userId;var first=fresh[0];string title=fresh.Count==1?Text(first,"title"):"你有 "+fresh.Count+" 项新待办";var detail=Text(first,"detail");if(detail.Length==0)detail=Text(first,"module")+" · 点击去处理查看详情";
   // index selects an entry of fresh; the item must still exist with the same key and version for
   // the same user.
   Show(title,detail,async index=>{var latest=await Inbox();if(Text(latest,"user_id")!=recipient)throw new SignedOut();var chosen=fresh[index];var item=((ArrayList)latest["items"]).Cast<Dictionary<string,object>>().FirstOrDefault(i=>Text(i,"key")==Text(chosen,"key") && Text(i,"version")==Text(chosen,"version"));if(item==null){Status="该待办已处理或权限已变化";Clear();return;}
    // If the embedded page refuses to be left, nothing is navigated.
    restoreWindow();if(!await business.CanLeaveEmbedded())return;showWorkspace();business.Browser.CoreWebView2.Navigate(business.BusinessOrigin+Route(item));},fresh.Select(i=>Text(i,"title")).ToArray());
   popupIdentity=recipient;foreach(var row in fresh)popupKeys.Add(Text(row,"key")+"|"+Text(row,"version"));
   // Items are marked seen as soon as they are shown, whether or not the popup is clicked.
   Record(recipient,fresh,items);}
  catch(SignedOut){userId="";Clear();Status="登录后恢复待办提醒";}
  catch{Status="提醒连接中断，后台正在重试";}
  finally{busy=false;}}
 void Clear(){if(popup!=null&&!popup.IsDisposed)popup.Close();popup=null;popupIdentity="";popupKeys.Clear();}
 /// <summary>
 /// Makes the next tick fetch at once and voids any request already in flight.
 /// </summary>
 internal void Reset(){generation++;userId="";nextPoll=DateTime.MinValue;Clear();}
 internal async Task Toggle(){
  // With no known user, an immediate poll is forced first; if it is still signed out, nothing is
  // toggled.
  if(userId.Length==0){nextPoll=DateTime.MinValue;await Poll();}
  if(userId.Length==0)return;string path=PathFor(userId,".off");
  if(File.Exists(path))File.Delete(path);else File.WriteAllText(path,"off");
  nextPoll=DateTime.MinValue;await Poll();
 }
 internal void ShowTest(){
  // Polls are held off for twenty seconds so a poll cannot close the test popup.
  testUntil=DateTime.UtcNow.AddSeconds(20);
  Show("电脑版提醒测试","本地测试提醒，不新增待办。",index=>{restoreWindow();showWorkspace();return Task.FromResult(true);});
 }
 /// <summary>
 /// Only one popup exists at a time; the previous one is closed first.
 /// </summary>
 void Show(string title,string detail,Func<int,Task> open,string[] titles=null){Clear();popup=new ReminderPopup(title,detail,open,titles);popup.Show();}
 public void Dispose(){disposed=true;generation++;timer.Stop();timer.Dispose();http.Dispose();Clear();}
}}
