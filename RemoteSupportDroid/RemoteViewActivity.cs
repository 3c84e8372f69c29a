/*
 * Shows a remote page full-screen in a WebView and pauses on HTTP authentication challenges to
 * collect credentials through a dialog fragment. OnCreate reads the URL and a zoom flag from the
 * launching Intent, configures the WebView, clears stored cookies, then loads the page. When the
 * page asks for HTTP auth, the nested client keeps the handler and asks the activity to show the
 * dialog. A login answers the held handler, while a cancel closes the activity. OnDestroy detaches
 * the client and releases the view.
 */
using System;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Views;
using Android.Webkit;

namespace RemoteSupport.Droid
{
    [Activity (Label = "")]
    public class RemoteViewActivity : FragmentActivity
    {
        WebView mWebView;
        CustomWebClient mWebViewClient;
        string REMOTEURL;
        static string AUTH_FRAGMENT_TAG = @"AUTH_FRAGMENT_TAG";

        public class CustomWebClient : WebViewClient {
            RemoteViewActivity Parent;
            /// <summary>
            /// Holds only the latest challenge's handler, so a new challenge replaces it;
            /// HandleAuthResult does nothing before any challenge arrives.
            /// </summary>
            HttpAuthHandler AuthHandler;

            public CustomWebClient(RemoteViewActivity parent) {
                Parent = parent;
            }

            public void HandleAuthResult(string username, string password) {
                if(AuthHandler != null) {
                    AuthHandler.Proceed(username, password);
                }
            }

            public override void OnReceivedHttpAuthRequest (WebView view, HttpAuthHandler handler, string host, string realm)
            {
                AuthHandler = handler;
                // When the activity is already destroyed no dialog is shown, and the stored
                // handler is left unanswered.
                if (!Parent.IsDestroyed) {
                    Parent.LaunchAuth();
                }
            }
        }

        /// <summary>
        /// Receives the result of asynchronous cookie removal, which is ignored.
        /// </summary>
        public class CookiesCB : Java.Lang.Object, IValueCallback
        {
            public void OnReceiveValue (Java.Lang.Object value)
            {
            }
        }
        
        void DidLogin(string username, string password) {
            mWebViewClient.HandleAuthResult(username, password);
        }

        void DidCancelLogin()
        {
            Finish();
        }

        void LaunchAuth() {
            var frag = new AuthFrag();
            // Each launch builds a new fragment and wires these handlers to it, so credentials
            // flow back to the client's held handler.
            frag.DidLogin += DidLogin;
            frag.DidCancel += DidCancelLogin;
            frag.Show(SupportFragmentManager, AUTH_FRAGMENT_TAG);
        }

        protected override void OnDestroy()
        {
            // The client is detached before stopping, so late callbacks cannot reach this
            // destroyed activity; the view's resources go with it.
            mWebView.SetWebViewClient(null);
            mWebView.StopLoading(); 
            mWebView.Destroy();
            base.OnDestroy();
        }

        protected override void OnCreate (Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate (savedInstanceState);
            // A dialog restored from an earlier instance has no handlers attached, because they
            // are wired only in LaunchAuth, so it is dismissed.
            var foundFrag = (DialogFragment)SupportFragmentManager.FindFragmentByTag(AUTH_FRAGMENT_TAG);
            if (foundFrag != null) foundFrag.Dismiss();

            Window.RequestFeature(WindowFeatures.NoTitle);

            var remote = Intent.GetStringExtra(MainActivity.REMOTE_URL_KEY);
            if (remote != null)
            {
                REMOTEURL = remote;
            }

            // The flag defaults to off and controls both pinch zoom and built-in zoom, while the
            // on-screen zoom buttons stay hidden.
            var zoomEnabled = Intent.GetBooleanExtra(MainActivity.ZOOM_ENABLED_KEY, false);
            mWebView = new WebView (this);
            mWebViewClient = new CustomWebClient (this);
            mWebView.SetWebViewClient (mWebViewClient);
            mWebView.Settings.JavaScriptEnabled = true;
            mWebView.SetLayerType(LayerType.Software, null);
            mWebView.Settings.DisplayZoomControls = false;
            mWebView.Settings.BuiltInZoomControls = zoomEnabled;
            mWebView.Settings.SetSupportZoom(zoomEnabled);
            mWebView.SetInitialScale(100);
            CookieManager cookieManager = CookieManager.Instance;

            // From Lollipop on, cookie removal takes a callback; older versions use the
            // synchronous call.
            if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.Lollipop) {
                cookieManager.RemoveAllCookies (new CookiesCB ());
            } else {
                cookieManager.RemoveAllCookie ();
            }

            mWebView.LoadUrl(REMOTEURL);
            SetContentView (mWebView);
        }
    }
}
