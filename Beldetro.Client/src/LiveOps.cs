/*
 * Speaks for the account signed in on the business page, not for the paired device: it reads that
 * page's session cookie, publishes the live window's status with it, and stops the assistant's
 * running 讲解 on a console page that is about to close.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Beldetro.Client
{
    internal sealed class LiveOps
    {
        private readonly ClientWindow business;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// Redirects and the cookie container are off; the session cookie is copied in by hand.
        /// </summary>
        private readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
        internal LiveOps(ClientWindow business) { this.business = business; }
        /// <summary>
        /// Returns "" when the browser is not ready or not on the business origin; the cookie lookup gives
        /// up after four seconds.
        /// </summary>
        internal static async Task<string> SessionCookie(ClientWindow business){if(!business.Ready||!Policy.IsBusiness(business.Browser.CoreWebView2.Source,business.BusinessOrigin))return "";var pending=business.Browser.CoreWebView2.CookieManager.GetCookiesAsync(business.BusinessOrigin+"/api/mobile/action-items");if(await Task.WhenAny(pending,Task.Delay(4000))!=pending)throw new TimeoutException();var cookies=await pending;var cookie=cookies.FirstOrDefault(c=>c.Name=="live_attr_session");return cookie==null?"":cookie.Value;}
        /// <summary>
        /// Null while the page is not ready, off the business origin or signed out.
        /// </summary>
        internal async Task<string> FreshCredentials()
        {
            string cookie;
            try { cookie = await SessionCookie(business); } catch (TimeoutException) { return null; }
            return cookie.Length == 0 ? null : cookie;
        }
        internal async Task Status(string cookie, string state, string room, string health, int activeSources, object receipt, int candidates, string[] candidateRooms, string assistSource)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, business.BusinessOrigin + "/api/room-collector/status"))
            {
                request.Headers.Add("Cookie", "live_attr_session=" + cookie); request.Headers.Add("X-Workspace-Module", "live");
                request.Content = new StringContent(json.Serialize(new { state, room_id = room, health, active_sources = activeSources, receipt, candidate_count = candidates, candidate_rooms = candidateRooms, assist_source = assistSource, version = Policy.Version }), Encoding.UTF8, "application/json");
                using (var response = await http.SendAsync(request)) response.EnsureSuccessStatusCode();
            }
        }
        internal Task StopPlayback(LiveWindow.AssistVideo video) { return video.View.ExecuteScriptAsync("window.BeldetroLiveAssist&&window.BeldetroLiveAssist.stop('页面已关闭')"); }
    }
}
