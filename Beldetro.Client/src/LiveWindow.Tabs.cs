/*
 * Opens, switches, closes and samples the embedded console tabs. ShowConsole reuses a matching tab
 * or adds one, and ClosePlatform removes a tab's state. Tick is the periodic pass: it reads the
 * selected view and then the others, refreshes the figures, updates the assistant and handles
 * ended rooms before maintenance and upload. Every close increments epoch, so a read still in
 * flight from before the close sees a changed value and drops its result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
namespace Beldetro.Client
{
 internal sealed partial class LiveWindow:Form
 {
  async Task ShowConsole()
  {
   // A tab counts as a match when its requested URL starts with the console or login address, so a
   // tab still on the login step is reused rather than duplicated.
   foreach(TabPage page in Platforms.TabPages)
    if(requestedPages.TryGetValue(page.Tag as WebView2,out var requested)&&(requested.StartsWith(ConsoleUrl,StringComparison.Ordinal)||requested.StartsWith(LoginUrl,StringComparison.Ordinal)))
    {
     Platforms.SelectedTab=page;return;
    }
   var console=ConsolePage();
   if(console!=null){SelectPlatform(console,false);return;}
   // No new tab is opened before the browser environment exists or once eight views are open.
   if(platformEnvironment==null||Views.Count>=8)return;
   await AddPlatform(ConsoleUrl,true,false);
  }
  async Task<bool> ClosePlatform(WebView2 view)
  {
   // closingPages.Add returns false if a close of this view is already running, so overlapping
   // closes stop here; the finally block releases the view.
   if(view==null||view.IsDisposed||!closingPages.Add(view))return false;
   try
   {
    // CanLeavePlatform can refuse the close, and the view is then left untouched.
    if(view.CoreWebView2!=null&&!await CanLeavePlatform(view))return false;
    if(requestedPages.TryGetValue(view,out var closedSource)&&closedSource.Contains("/screen/anchor/talent"))closedScreens.Add(closedSource);
    // Stopping the assistant is best effort; a failed script call does not block the close.
    if(view.CoreWebView2!=null)try{await ReadPage(view,"window.BeldetroLiveAssist&&window.BeldetroLiveAssist.stop('页面已关闭')");}catch{}
    sourceTargets.Remove(view);loginRequired.Remove(view);requestedPages.Remove(view);ClearConsoleEvidence(view);screenMetrics.Remove(view);commentRooms.Remove(view);commentKnownRooms.Remove(view);lastLiveRoom.Remove(view);idleReads.Remove(view);Views.Remove(view);
    if(backgroundTabs.TryGetValue(view,out var hidden)){backgroundTabs.Remove(view);collectorHost.Controls.Remove(view);hidden.Dispose();}
    foreach(TabPage page in Platforms.TabPages)
     if(page.Tag==view)
     {
      Platforms.TabPages.Remove(page);page.Dispose();break;
     }
    // Incrementing epoch invalidates any CaptureCurrent still awaiting a read.
    scripts.Forget(view);view.Dispose();epoch++;
    // With no tab left the assistant has nothing to serve. The capture display resets only when
    // no tabs remain and capture is not both bound and enabled.
    if(Platforms.TabCount==0)AssistMode=false;
    if(Platforms.TabCount==0)
     if(!Collector.Bound||!CaptureEnabled)
     {
      autoCapture.Text="开启自动采集";DisposeBackground();ClearCapture("没有打开的直播页面");status.Text="直播页面已关闭，点击“打开百应”可重新进入。";
     }
    return true;
   }
   finally{closingPages.Remove(view);}
  }
  /// <summary>
  /// Fire-and-forget; any error, including a view already disposed, is swallowed.
  /// </summary>
  async void CaptureStop(WebView2 view){try{if(!view.IsDisposed&&view.CoreWebView2!=null)await view.ExecuteScriptAsync("window.BeldetroMetricConfig?.stop();window.BeldetroLiveAssist&&window.BeldetroLiveAssist.stop('客户端采集已暂停')");}catch{}}
  async Task Tick()
  {
   // The collecting flag keeps a slow pass from overlapping the next tick.
   if(!LiveAllowed||collecting||!CaptureEnabled||captureScript==null||IsDisposed||recoveringBrowser)return;
   // The view is captured once so that the later Current==view check notices a tab switch during
   // the awaits.
   var view=Current;
   collecting=true;
   try
   {
    await SyncCollectionPages();if(AssistMode)await EnsureAssist(view);if(view!=null&&!view.IsDisposed&&view.CoreWebView2!=null)await CaptureCurrent(view);
    // The other views are read concurrently from a copy, since Views can change while awaiting.
    if(!IsDisposed)await Task.WhenAll(Views.ToArray().Where(other=>other!=view).Select(ReceiveCapture));
    if(!IsDisposed&&LastSample!=null&&Current==view&&view!=null&&CaptureEnabled)
    {
     var analyzed=DisplaySample(LastSample);var m=analyzed["metrics"] as Dictionary<string,object>;Sales.Text=FormatMetric(m,"cumulative_sales_cents",true);Orders.Text=FormatMetric(m,"transaction_count",false);Viewers.Text=FormatMetric(m,"online_viewers",false);
     try{await PublishAssist(view,analyzed);}catch{}
    }
   }
   finally{collecting=false;}
   // Reached only if the capture section did not throw; the finally block has already cleared
   // collecting.
   ReconcileMirrorRoom();if(LastSample!=null)SuppressEndedRoom(LastSample);
   foreach(var other in Views.ToArray())if(!other.IsDisposed&&other.CoreWebView2!=null)
   {
    if(commentRooms.TryGetValue(other,out var roomId)&&RoomEnding(roomId))commentRooms.Remove(other);
    if(mirrorConsoleSources.TryGetValue(other,out var source)&&RoomEnding(Convert.ToString(source["room_id"])))
    {
     // A shallow copy is marked as ended, so the stored mirror source itself is not changed.
     var ended=new Dictionary<string,object>(source);SuppressEndedRoom(ended);
     try{await PublishAssist(other,ended);}catch{}
    }
   }
   await RememberSourceRoom();
   await CollectLiveRooms();
   RevealLoginRedirects();UpdateCollectionHealth();
   await UploadPending();
  }
  WebView2 Current=>Platforms.SelectedTab?.Tag as WebView2;
  void ClearCapture(string message)
  {
   LastSample=null;CaptureStatus.Text=message;Sales.Text=Orders.Text=Viewers.Text="—";captureHint.Text=captureTime.Text="";
  }
  /// <summary>
  /// Reads the selected page now, when capture is on and the script is loaded.
  /// </summary>
  async Task CaptureOnce()
  {
   var view=Current;
   if(view==null||view.IsDisposed||view.CoreWebView2==null||!CaptureEnabled||captureScript==null)return;
   await CaptureCurrent(view);
  }
  async Task CaptureCurrent(WebView2 view)
  {
   if(!LiveAllowed||recoveringBrowser||recoveringPages.Contains(view)||view.CoreWebView2==null)return;
   string source=view.CoreWebView2.Source;
   if(!IsCapturePage(source)){ClearCapture("等待直播后台登录或读取其他采集页");return;}
   int requestEpoch=epoch;
   try
   {
    string raw=await ReadPage(view,captureScript);
    // The result is dropped if the form closed, a tab closed (epoch changed), the selection
    // changed or the page navigated during the read.
    if(IsDisposed||requestEpoch!=epoch||view!=Current||!CaptureEnabled||source!=view.CoreWebView2.Source)return;
    if(raw=="null"||raw.Length>65536){ClearCapture("页面指标暂未就绪");return;}
    var sample=json.Deserialize<Dictionary<string,object>>(raw);
    var uri=new Uri(source);
    if(Convert.ToString(sample["origin"])!=uri.GetLeftPart(UriPartial.Authority)||Convert.ToString(sample["path"])!=uri.AbsolutePath.TrimEnd('/')){ClearCapture("页面已切换，等待重新读取");return;}
    string state=Convert.ToString(sample["state"]);
    // Any unknown state throws and falls through to the catch, which clears the display.
    if(state!="live"&&state!="idle"&&state!="needs_login"&&state!="unrecognized")throw new System.IO.InvalidDataException();
    var metrics=sample["metrics"] as Dictionary<string,object>;
    if(metrics==null)throw new System.IO.InvalidDataException();
    bool mirror=VisibleConsoleMirror(view);
    if(mirror)sample=PrepareMirrorSample(view,sample);
    if(!mirror)PrepareSample(view,sample);
    // Metrics are read again because the preparation step may return or modify the sample.
    metrics=sample["metrics"] as Dictionary<string,object>;
    try{await PublishAssist(view,sample);}catch{}
    state=Convert.ToString(sample["state"]);
    LastSample=sample;
    // Mirror views, historical sessions and the control page are shown but never queued for
    // upload.
    if(!mirror&&!Historical(sample)&&Convert.ToString(sample["path"])!="/dashboard/live/control")Collector.Enqueue(sample);
    CaptureStatus.Text=Historical(sample)?"已结束 · 历史场次数据":state=="live"?"直播中 · 本机采集":state=="idle"?"当前未开播 / 已结束":state=="needs_login"?"请先登录直播后台":"尚未确认直播状态";
    Sales.Text=FormatMetric(metrics,"cumulative_sales_cents",true);Orders.Text=FormatMetric(metrics,"transaction_count",false);Viewers.Text=FormatMetric(metrics,"online_viewers",false);
    captureHint.Text=Historical(sample)?"本场已结束；历史读数仅供核对，不计入当前直播。":"同场指标自动汇总；已连接的直播间自动上传。";
    // Beijing time is UTC+8 all year, so no zone lookup is needed.
    captureTime.Text="读取于 "+DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:mm:ss")+" · 北京时间";
   }
   catch{if(!IsDisposed&&requestEpoch==epoch)ClearCapture("页面暂未识别，稍后重试");}
  }
 }
}
