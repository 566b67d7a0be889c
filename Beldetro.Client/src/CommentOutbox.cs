/*
 * Keeps validated live-stream events as per-user DPAPI-encrypted JSON batch files in one folder
 * and uploads them later. The constructor loads or creates a stable source id and rebuilds the
 * pending event-id set from the files already on disk. Receive validates a packet, drops events
 * already known or mirrored from another source, and writes one new file. Health and Pause hold
 * the latest readiness snapshot. Flush uploads at most four files, newest first, deletes each only
 * once every event id is acknowledged, then may send a heartbeat.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
namespace Beldetro.Client{
sealed class CommentOutbox{
readonly string root,sourceId;
readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=1048576};
readonly HashSet<string> ids=new HashSet<string>();
/// <summary>
/// Key is the JSON of room, nickname, content and type; value is the capturing source and its UTC
/// capture time. Entries older than 5 seconds are pruned after each write.
/// </summary>
readonly Dictionary<string,Tuple<string,DateTime>> mirrors=new Dictionary<string,Tuple<string,DateTime>>();
/// <summary>
/// While uploading is set, a second Flush call returns at once instead of starting another upload.
/// </summary>
Dictionary<string,object> health;DateTime healthAt,lastHeartbeat;bool uploading;
internal int Pending{get{return ids.Count;}}
internal string Error="",LastUpload="",Mode="";
internal CommentOutbox(string folder){
// Reusing the stored id keeps the same source identity across restarts; otherwise a new
// 32-character hex Guid is used.
root=folder;Directory.CreateDirectory(root);string id=Path.Combine(root,"source-id.txt");sourceId=File.Exists(id)?File.ReadAllText(id).Trim():Guid.NewGuid().ToString("N");
if(!Regex.IsMatch(sourceId,"^[a-zA-Z0-9_-]{16,80}$"))throw new InvalidDataException("评论采集编号损坏");if(!File.Exists(id))Atomic(id,Encoding.UTF8.GetBytes(sourceId));
// A file that fails to decrypt or parse is left on disk, and its ids are not loaded, so Pending
// leaves them out.
foreach(string f in Directory.GetFiles(root,"*.comments"))try{foreach(Dictionary<string,object> row in Rows(Read(f)))ids.Add(Text(row,"event_id"));}catch{Error="部分评论缓存无法读取，原文件保留。";}
}
static string Text(Dictionary<string,object> row,string key){object value;return row!=null&&row.TryGetValue(key,out value)?Convert.ToString(value):"";}
static List<Dictionary<string,object>> Rows(Dictionary<string,object> packet){object value;IEnumerable rows=packet.TryGetValue("events",out value)?value as IEnumerable:null;return rows==null?new List<Dictionary<string,object>>():rows.Cast<object>().Select(x=>x as Dictionary<string,object>).ToList();}
internal static bool Source(string path){return path=="/dashboard/live/control"||path=="/screen/anchor/talent";}
/// <summary>
/// Bytes go to a .tmp file and are flushed to disk before being swapped in under the final name.
/// </summary>
static void Atomic(string path,byte[] bytes){string temp=path+".tmp";using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){stream.Write(bytes,0,bytes.Length);stream.Flush(true);}if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
Dictionary<string,object> Read(string path){byte[] bytes=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser);return json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(bytes));}
internal string[] Receive(Dictionary<string,object> packet){
string room=Text(packet,"room_id"),path=Text(packet,"source_path"),source=Text(packet,"source_id");if(!Source(path)||!Regex.IsMatch(room,"^\\d{5,40}$")||!Regex.IsMatch(source,"^[a-zA-Z0-9_-]{16,80}$"))throw new InvalidDataException("评论来源未确认");
// A packet with more than 50 events, or with any entry that is not an object, is rejected as a
// whole.
List<Dictionary<string,object>> rows=Rows(packet);if(rows.Count>50||rows.Any(x=>x==null))throw new InvalidDataException("评论批次不正确");
List<string> received=new List<string>();List<Dictionary<string,object>> fresh=new List<Dictionary<string,object>>();HashSet<string> seen=new HashSet<string>();Dictionary<string,Tuple<string,DateTime>> batchMirrors=new Dictionary<string,Tuple<string,DateTime>>();
foreach(Dictionary<string,object> row in rows){
// captured_at must fall between 8 days before now and 5 minutes after now; any bad row rejects the
// whole packet.
string id=Text(row,"event_id"),nick=Text(row,"nickname"),body=Text(row,"content"),type=Text(row,"event_type");if(!Regex.IsMatch(id,"^[a-zA-Z0-9_-]{16,80}$")||nick.Trim().Length==0||nick.Length>80||body.Trim().Length==0||body.Length>500||!new[]{"comment","question","host","follow","order","add_cart","system"}.Contains(type)||!DateTimeOffset.TryParse(Text(row,"captured_at"),CultureInfo.InvariantCulture,DateTimeStyles.None,out DateTimeOffset at)||at<DateTimeOffset.UtcNow.AddDays(-8)||at>DateTimeOffset.UtcNow.AddMinutes(5))throw new InvalidDataException("评论内容或时间不正确");
// Every valid id is returned, including duplicates and dropped mirrors, so the caller treats them
// all as received.
received.Add(id);
// Example: a matching event from a different source at 12:00:00.5 and this one at 12:00:01.9 are
// 1.4 s apart, under 2, so this one is skipped. Keys from this batch are staged and committed only
// after the file is written.
if(!ids.Contains(id)&&seen.Add(id)){string key=json.Serialize(new[]{room,nick,body,type});Tuple<string,DateTime> previous;if(mirrors.TryGetValue(key,out previous)&&previous.Item1!=source&&Math.Abs((at.UtcDateTime-previous.Item2).TotalSeconds)<2)continue;batchMirrors[key]=Tuple.Create(source,at.UtcDateTime);fresh.Add(new Dictionary<string,object>{{"event_id",id},{"captured_at",Text(row,"captured_at")},{"nickname",nick},{"content",body},{"event_type",type}});}
}
// Throwing here, before anything is written, leaves the files, ids and mirrors unchanged.
if(ids.Count+fresh.Count>100000)throw new InvalidOperationException("评论待传已满，原记录保留，请恢复连接。");
// The UTC timestamp prefix lets Flush sort files by age. ready is stored as false and replaced at
// upload time.
if(fresh.Count>0){var item=new Dictionary<string,object>{{"source_id",sourceId},{"source_path",path},{"room_id",room},{"ready",false},{"events",fresh.ToArray()}};string name=DateTime.UtcNow.ToString("yyyyMMddHHmmssfff",CultureInfo.InvariantCulture)+"-"+Guid.NewGuid().ToString("N")+".comments";Atomic(Path.Combine(root,name),ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(item)),null,DataProtectionScope.CurrentUser));foreach(var row in fresh)ids.Add(Text(row,"event_id"));foreach(var pair in batchMirrors)mirrors[pair.Key]=pair.Value;foreach(string key in mirrors.Where(x=>DateTime.UtcNow-x.Value.Item2>TimeSpan.FromSeconds(5)).Select(x=>x.Key).ToArray())mirrors.Remove(key);}
return received.ToArray();
}
internal void Health(string room,string path,bool ready){
// An invalid room or path is ignored, and any earlier snapshot stays in place.
if(!Regex.IsMatch(room??"","^\\d{5,40}$")||!Source(path))return;health=new Dictionary<string,object>{{"source_id",sourceId},{"source_path",path},{"room_id",room},{"ready",ready},{"events",new object[0]}};healthAt=DateTime.UtcNow;
}
/// <summary>
/// Refreshing healthAt keeps the snapshot current, so the next heartbeat reports ready as false.
/// </summary>
internal void Pause(){if(health!=null){health["ready"]=false;healthAt=DateTime.UtcNow;}}
internal async Task Flush(Func<object,Task<Dictionary<string,object>>> post){
if(uploading)return;uploading=true;
try{
try{
// Descending ordinal order of the timestamped names sends the newest files first.
string[] files=Directory.GetFiles(root,"*.comments").OrderByDescending(x=>x,StringComparer.Ordinal).ToArray();int sent=0;bool unreadable=false,old=false;
// Files holding an event older than 8 days minus one minute are skipped and kept. ready is true
// only for a snapshot under 4 seconds old that is ready and matches this file's room and path.
foreach(string file in files){HashSet<string> ack=new HashSet<string>();if(sent>=4)break;Dictionary<string,object> item;try{item=Read(file);}catch{unreadable=true;continue;}List<Dictionary<string,object>> rows=Rows(item);if(rows.Any(x=>DateTimeOffset.Parse(Text(x,"captured_at"),CultureInfo.InvariantCulture)<DateTimeOffset.UtcNow.AddDays(-8).AddMinutes(1))){old=true;continue;}bool matched=health!=null&&DateTime.UtcNow-healthAt<TimeSpan.FromSeconds(4)&&Equals(health["ready"],true)&&Text(health,"room_id")==Text(item,"room_id")&&Text(health,"source_path")==Text(item,"source_path");item["ready"]=matched;var response=await post(item);IEnumerable accepted=response.ContainsKey("accepted")?response["accepted"] as IEnumerable:null;ack=accepted==null?new HashSet<string>():new HashSet<string>(accepted.Cast<object>().Select(Convert.ToString));
// One unacknowledged id ends the whole flush by exception, and its message becomes Error. The file
// stays on disk, and files already sent are still deleted.
if(rows.Any(x=>!ack.Contains(Text(x,"event_id"))))throw new InvalidOperationException("评论未完整确认，保留本机待传。");File.Delete(file);foreach(Dictionary<string,object> row in rows)ids.Remove(Text(row,"event_id"));LastUpload=DateTime.UtcNow.ToString("o");Mode=Text(response,"mode");sent++;
}
// The heartbeat posts a copy of the snapshot with no events, at most once per 2 seconds, and only
// while the snapshot is under 4 seconds old.
if(health!=null&&DateTime.UtcNow-healthAt<TimeSpan.FromSeconds(4)&&DateTime.UtcNow-lastHeartbeat>TimeSpan.FromSeconds(2)){var response=await post(new Dictionary<string,object>(health));Mode=Text(response,"mode");lastHeartbeat=DateTime.UtcNow;}
// These messages are set only when the loop ends without an exception.
Error=unreadable?"部分评论缓存无法读取，原文件保留。":old?"部分评论超过 8 天补传范围，已保留本机，请核对。":"";
}catch(Exception error){Error=error is InvalidOperationException?error.Message:"评论上传暂未成功，已保留本机，恢复连接后重试。";}
}finally{uploading=false;}
}
}}
