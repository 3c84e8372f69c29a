// Stand-in of Android as Xamarin binds it (not the real platform): Android.Webkit. The WebView
// fetches loopback pages only (any other host gets OnReceivedError without a request), reads their
// <title>, follows redirects after asking ShouldOverrideUrlLoading and asks for HTTP Basic logins.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;

namespace Android.Webkit
{
	public interface IValueCallback : Android.Runtime.IJavaObject { void OnReceiveValue(Java.Lang.Object value); }

	public interface IWebResourceRequest : Android.Runtime.IJavaObject { Android.Net.Uri Url { get; } }

	public class WebResourceError : Java.Lang.Object
	{
		internal WebResourceError(string description) { Description = description; }
		public string Description { get; }
	}

	public class WebResourceResponse : Java.Lang.Object
	{
		internal WebResourceResponse(int statusCode, string reasonPhrase) { StatusCode = statusCode; ReasonPhrase = reasonPhrase; }
		public int StatusCode { get; }
		public string ReasonPhrase { get; }
	}

	public class HttpAuthHandler : Java.Lang.Object
	{
		readonly WebView view;
		readonly string url;
		internal HttpAuthHandler(WebView view, string url) { this.view = view; this.url = url; }
		public void Proceed(string username, string password) { view.Load(url, Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password))); }
		/// <summary>
		/// Cancel does nothing here, so after a canceled login the page gets no further callbacks.
		/// </summary>
		public void Cancel() { }
	}

	public class CookieManager : Java.Lang.Object
	{
		CookieManager() { }
		public static CookieManager Instance { get; } = new CookieManager();
		/// <summary>
		/// The callback is never called here and no cookies exist to clear; Android calls it with
		/// whether any cookies were removed.
		/// </summary>
		public void RemoveAllCookies(IValueCallback callback) { }
		[Obsolete("deprecated in API level 21: use RemoveAllCookies")]
		public void RemoveAllCookie() { }
	}

	public class WebSettings : Java.Lang.Object
	{
		internal WebSettings() { }
		/// <summary>
		/// This is only stored here: no script runs in this WebView whatever its value, and the
		/// zoom settings below change nothing either.
		/// </summary>
		public bool JavaScriptEnabled { get; set; }
		public bool DisplayZoomControls { get; set; }
		public bool BuiltInZoomControls { get; set; }
		public void SetSupportZoom(bool support) { }
	}

	public class WebViewClient : Java.Lang.Object
	{
#pragma warning disable CS0618
		public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) { return ShouldOverrideUrlLoading(view, request.Url.ToString()); }
#pragma warning restore CS0618
		[Obsolete("deprecated in API level 24")]
		public virtual bool ShouldOverrideUrlLoading(WebView view, string url) { return false; }
		public virtual void OnPageStarted(WebView view, string url, Bitmap favicon) { }
		public virtual void OnPageFinished(WebView view, string url) { }
		public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
		public virtual void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse) { }
		public virtual void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm) { handler.Cancel(); }
	}

	public class WebView : Android.Views.ViewGroup
	{
		static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) };
		static readonly WebViewClient Plain = new WebViewClient();
		WebViewClient client;
		int load;
		internal string Url, PageTitle;

		public WebView(Context context) : base(context) { }
		public WebSettings Settings { get; } = new WebSettings();
		public void SetWebViewClient(WebViewClient c) { client = c; }
		public void LoadUrl(string url) { Load(url, null); }
		public void StopLoading() { load++; }
		public void Destroy() { load++; }
		public void ClearCache(bool includeDiskFiles) { }
		public void SetInitialScale(int scaleInPercent) { }

		/// <summary>Fetches off the UI thread (the phone counts it as a page loading); answers on the UI thread.</summary>
		internal void Load(string url, string basic)
		{
			var phone = Context.Phone;
			int me = ++load;
			Url = url;
			PageTitle = null;
			phone.Loading(1);
			Task.Run(async () => {
				var r = await Fetch(url, basic);
				phone.Post(() => { phone.Loading(-1); if (me == load) Answer(url, r); });
			});
		}

		sealed class Reply { public int Status; public string Error, Location, Realm, Title, Reason; }

		sealed class Request : Java.Lang.Object, IWebResourceRequest
		{
			public Request(string url) { Url = Android.Net.Uri.Parse(url); }
			public Android.Net.Uri Url { get; }
		}

		static async Task<Reply> Fetch(string url, string basic)
		{
			System.Uri u;
			if (url == null || !System.Uri.TryCreate(url, UriKind.Absolute, out u) || (u.Scheme != "http" && u.Scheme != "https") || !u.IsLoopback)
				return new Reply { Error = "net::ERR_BLOCKED_BY_DEVICE (only loopback hosts are reached)" };
			try {
				var m = new HttpRequestMessage(HttpMethod.Get, u);
				if (basic != null) m.Headers.Authorization = new AuthenticationHeaderValue("Basic", basic);
				using (var res = await Http.SendAsync(m)) {
					var body = await res.Content.ReadAsStringAsync();
					var r = new Reply { Status = (int)res.StatusCode, Reason = res.ReasonPhrase, Location = res.Headers.Location?.OriginalString };
					var auth = res.Headers.WwwAuthenticate.FirstOrDefault(h => h.Scheme.Equals("Basic", StringComparison.OrdinalIgnoreCase));
					if (auth != null) r.Realm = Regex.Match(auth.Parameter ?? "", "realm=\"?([^\"]*)\"?").Groups[1].Value;
					var t = Regex.Match(body, "<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
					if (t.Success) r.Title = WebUtility.HtmlDecode(t.Groups[1].Value.Trim());
					return r;
				}
			} catch (Exception e) {
				return new Reply { Error = e.Message };
			}
		}

		void Answer(string url, Reply r)
		{
			var c = client ?? Plain;
			c.OnPageStarted(this, url, null);
			if (r.Error != null) {
				c.OnReceivedError(this, new Request(url), new WebResourceError(r.Error));
				c.OnPageFinished(this, url);
			} else if (r.Status >= 300 && r.Status < 400 && r.Location != null) {
				var next = new System.Uri(new System.Uri(url), r.Location).AbsoluteUri;
				if (!c.ShouldOverrideUrlLoading(this, new Request(next))) Load(next, null);
			} else if (r.Status == 401 && r.Realm != null) {
				c.OnReceivedHttpAuthRequest(this, new HttpAuthHandler(this, url), new System.Uri(url).Host, r.Realm);
			} else {
				if (r.Status >= 400) c.OnReceivedHttpError(this, new Request(url), new WebResourceResponse(r.Status, r.Reason));
				PageTitle = r.Title;
				c.OnPageFinished(this, url);
			}
		}
	}
}
