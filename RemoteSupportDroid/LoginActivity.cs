/*
 * Runs a browser login inside a WebView and returns the resulting authorization code to the
 * caller. OnCreate clears cookies and cache so every login starts fresh, then loads the URL from
 * AuthManager. The nested WebViewClient checks each navigation. A URL that matches the callback
 * pattern is intercepted, and the activity finishes Ok with the code in the "code" extra. Load
 * errors on login pages finish it as Canceled. NoHistory keeps the activity out of the back stack.
 */
using System;
using System.Net;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Text;
using Android.Webkit;
using Android.Graphics;

using SiteLinkPCL;

using Newtonsoft.Json;

namespace RemoteSupport.Droid
{
	[Activity(Label = "LoginActivity", NoHistory = true)]
	public class LoginActivity : Activity
	{

		/// <summary>
		/// Hides the soft keyboard before finishing so it does not stay open over the caller; the
		/// code is sent back under the extra "code".
		/// </summary>
		public void CloseActivityWithAccessCode(string code) {
            InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm.HideSoftInputFromWindow(FindViewById(Resource.Id.web_engine).WindowToken, 0);
            Intent intent = new Intent();
            intent.PutExtra("code", code);
            SetResult(Result.Ok, intent);
            Finish();
        }

		/// <summary>
		/// Finishes as Canceled with no result data.
		/// </summary>
		public void CloseActivityWithError()
		{
			InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
            imm.HideSoftInputFromWindow(FindViewById(Resource.Id.web_engine).WindowToken, 0);
            SetResult(Result.Canceled);
            Finish();
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetContentView(Resource.Layout.activity_loginwebview);

			//Clear Cookies for login
			CookieManager cookieManager = CookieManager.Instance;
			// API 21 and later clear cookies asynchronously with a callback; older versions use
			// the synchronous call.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop) {
				cookieManager.RemoveAllCookies(new CookiesCB());
            } else {
				cookieManager.RemoveAllCookie();
			}

			//Set up the web view
			var web_engine = (WebView)this.FindViewById(Resource.Id.web_engine);

			web_engine.SetBackgroundColor(Android.Graphics.Color.ParseColor("#717171"));
			// True also clears the WebView's disk cache, not only memory.
			web_engine.ClearCache(true);
			MyWebViewClient webClient = new MyWebViewClient(this);
			web_engine.SetWebViewClient(webClient);
			web_engine.Settings.JavaScriptEnabled = true;

			string url = AuthManager.BrowerLoginURLAndroid();
			web_engine.LoadUrl(url);
			Toast.MakeText(this, "Please wait while transferring to Selvatro.com, this may take a few more seconds...", ToastLength.Long).Show();
		}

        /// <summary>
        /// Empty callback required by the asynchronous cookie removal; the result is ignored.
        /// </summary>
        public class CookiesCB : Java.Lang.Object, IValueCallback
        {
			public void OnReceiveValue(Java.Lang.Object value) { }
        }


		//Stop call backs so the view doesnt crash.
		protected override void OnDestroy()
		{
			WebView web_engine = (WebView)this.FindViewById(Resource.Id.web_engine);
			web_engine.SetWebViewClient(null);
			base.OnDestroy();
		}

		public class MyWebViewClient : WebViewClient
		{
			LoginActivity Parent;

			public MyWebViewClient(LoginActivity activity) : base()
			{
				Parent = activity;
			}

			/// <summary>
			/// True only for an http or https URL whose host and path equal the callback values and
			/// whose query contains the text "code". Example: https with path /callback and query
			/// code=abc matches.
			/// </summary>
			bool ValidateURLResult(string url)
			{
				var uri = Android.Net.Uri.Parse(url);
				string host = uri.Host;
				string scheme = uri.Scheme;
				string path = uri.Path;
				string query = uri.Query;
				int port = uri.Port;

				if (scheme.Equals("http") || scheme.Equals("https"))
				{
					if (host.Equals("com.selvatro.remotesupport.android")
							&& path.Equals("/callback")
							&& query.Contains("code"))
					{
						//Here may be good or may be return error
						return true;

					}
				}
				return false;
			}

        	//When we get an error (no network connectivity) visually dismiss the webview and call a delegate that can display a message to the user.
			[Android.Annotation.TargetApiAttribute(Value = 23)]
			public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
			{
				base.OnReceivedError(view, request, error);
				string s = request.Url.ToString();
				//Any lack of connectivity will stop login.
				if(s.Contains(".com/login") || s.Contains("oauth2/auth"))
				{
					view.Visibility = ViewStates.Invisible;
                    Parent.CloseActivityWithError();
				}
			}

			[Android.Annotation.TargetApiAttribute(Value = 23)]
			public override void OnReceivedHttpError(WebView view, IWebResourceRequest request, WebResourceResponse errorResponse)
			{
				base.OnReceivedHttpError(view, request, errorResponse);
				string s = request.Url.ToString();
				//Any lack of connectivity will stop login.
				if(s.Contains(".com/login") || s.Contains("oauth2/auth"))
				{
					view.Visibility = ViewStates.Invisible;
                    Parent.CloseActivityWithError();
				}
			}


			public override void OnPageFinished(WebView view, string url)
			{
				base.OnPageFinished(view, url);
				//do nothing
			}

			/// <summary>
			/// Overload used from API 24; returning true stops the WebView from loading the
			/// callback URL. The IsDestroyed check avoids finishing an activity that is already
			/// gone.
			/// </summary>
			public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
			{
				String req = request.Url.ToString();
				if (ValidateURLResult(req))
				{
					if(!Parent.IsDestroyed)
					{
						Parent.CloseActivityWithAccessCode(request.Url.GetQueryParameter("code"));
					}
					return true;
				}
				else
				{
					return base.ShouldOverrideUrlLoading(view, request);
				}
			}

#pragma warning disable CS0672
			/// <summary>
			/// Older string-based overload for devices below API 24, with the same logic; the code
			/// is parsed from the raw URL string.
			/// </summary>
			[Obsolete]
			public override bool ShouldOverrideUrlLoading(WebView view, string url)
			{
				if (ValidateURLResult(url))
				{
					//Authorization had been done. Now we take the auth code to request the token.
					if(!Parent.IsDestroyed)
					{
						Parent.CloseActivityWithAccessCode(Android.Net.Uri.Parse(url).GetQueryParameter("code"));
					}
					return true;
				}
				else
				{
					return base.ShouldOverrideUrlLoading(view, url);
				}
			}
#pragma warning restore CS0672

			public override void OnPageStarted(WebView view, string url, Bitmap favicon)
			{
				//do nothing if our url is the special case url
				if (!ValidateURLResult(url))
				{
					base.OnPageStarted(view, url, favicon);
				}
			}
		}
	}
}
