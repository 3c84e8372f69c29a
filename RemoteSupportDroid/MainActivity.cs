/*
 * Main screen of a support-desk Android app: a five-tab pager whose first four tabs list pairings,
 * support requests, pair requests and unpair requests for the selected site. The fifth tab holds
 * the login view. Every network action is sent to ActiveIntentService as an Intent with an action
 * name under INTENT_KEY and JSON extras. The service's broadcast replies reach the static
 * DownloadReceiver, which hands them back to the activity on the UI thread. The cached site and
 * desk select the source for all four lists, and each list refresh stores the data, updates a tab
 * badge and raises the event that one subscriber registered. Lists, title and progress-dialog
 * state go through the saved-instance bundle as JSON so they survive activity recreation.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.View;
using Android.Support.Design.Widget;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Views.InputMethods;
using System.Collections;
using Newtonsoft.Json;
using SiteLinkPCL;
using Android.Graphics.Drawables;
using Android.Support.V4.App;
using Android.Webkit;

namespace RemoteSupport.Droid
{
    /// <summary>
    /// SingleTop launch mode reuses this activity when it is already at the top of the task,
    /// instead of stacking a second copy on top of it.
    /// </summary>
    [Activity(Label = "Support Desk", LaunchMode = Android.Content.PM.LaunchMode.SingleTop, MainLauncher =
        true, Icon = "@mipmap/supportdesk")]
    public class MainActivity : FragmentActivity
    {
        /// <summary>
        /// Static, so it outlives activity recreation within the process. OnCreate clears it after
        /// the first refresh-token auto-login, and OnDestroy sets it again only when the activity
        /// is really finishing. A rotation therefore does not repeat the auto-login.
        /// </summary>
        private static bool FirstStart = true;

        /// <summary>
        /// Teams from the last sign-in, converted to AccountInfo in DownloadResultReceiver.
        /// LaunchOrgSelection needs it to be non-null, and OnActivityResult searches it for the
        /// chosen account ID.
        /// </summary>
        IList<AccountInfo> AccountList;
        /// <summary>
        /// Sites for the selected account. SiteListDownloaded sets it, and LaunchDeskSelection and
        /// the site-selection result both read it.
        /// </summary>
        IList<SL2SiteInfo> SiteList;


        /// <summary>
        /// Created in OnCreate. Frag0 to Frag3 line up with badge tabs 0 to 3, and Frag4 holds the
        /// login fragment.
        /// </summary>
        TabPagerAdapter PagerAdapter;
        private Prefs Preferences;

        /// <summary>
        /// The latest download for each tab. These four lists stay null until their first download,
        /// and a failed download or a cleared site sets them back to null. The AdvanceTo methods
        /// index directly into the pairing and support-request lists.
        /// </summary>
        public IList<PairingValue> Pairings = null;
        public IList<SupportRequestValue> SupportRequests = null;
        public IList<PairRequest> PairRequests = null;
        public IList<UnpairRequestValue> UnpairRequests = null;



        /// <summary>
        /// Request codes passed to StartActivityForResult and told apart in OnActivityResult. The
        /// values 0 to 8 are all different, so each result reaches exactly one branch.
        /// </summary>
        private static int ORG_SELECT_RESULT_CODE = 0;
        private static int SITE_SELECT_RESULT_CODE = 1;

        private static int TAG_EDIT_RESULT_CODE = 2;
        private static int SUPPORT_REQUEST_EDIT_RESULT_CODE = 3;

       
        /// <summary>
        /// The PREFS codes are public because callers pass them to LaunchColumnsOrganizer as its
        /// launchCode. The matching result then re-raises the list event for that tab.
        /// </summary>
        public static int SSO_LOGIN_RESULT_CODE = 8;
        public static int PREFS_DEVICE_RESULT_CODE = 4;
        public static int PREFS_SUPPORT_RESULT_CODE = 5;
        public static int PREFS_PAIR_RESULT_CODE = 6;
        public static int PREFS_UNPAIR_RESULT_CODE = 7;


        /// <summary>
        /// Used both as Intent extra names and as saved-instance Bundle keys. Only the value
        /// matters, so changing one breaks restoring from an older saved state or talking to the
        /// service that reads the same extra.
        /// </summary>
        public static string ACCOUNTLIST_KEY = "ACCOUNTLIST_KEY";
        public static string SITELIST_KEY = "SITELIST_KEY";
        public static string ERROR_KEY = "ERROR_KEY";
        public static string PAIRINGS_KEY = "PAIRINGS_KEY";
        public static string SUPPORTREQUEST_KEY = "SUPPORTREQUEST_KEY";
        public static string PAIRREQUEST_KEY = "PAIRREQUEST_KEY";
        public static string UNPAIRREQUEST_KEY = "UNPAIRREQUEST_KEY";
        public static string APPROVAL_KEY = "APPROVAL_KEY";
        public static string REMOTE_URL_KEY = "REMOTE_URL_KEY";
        public static string FACILITY_KEY = "FACILITY_KEY";
        public static string ZOOM_ENABLED_KEY = "ZOOM_ENABLED_KEY";
        public static string SITECACHE_KEY = "SITECACHE_KEY";
        public static string DESKCACHE_KEY = "DESKCACHE_KEY";
        public static string COLUMNPREFS_KEY = "COLUMNPREFS_KEY";
        public static string METAFIELDS_KEY = "METAFIELDS_KEY";
        public static string JSON_KEY = "JSON_KEY";
        public static string CODE_KEY = "CODE_KEY";
        public static string INTENT_KEY = "INTENT_KEY";
        public static string ACCOUNT_KEY = "ACCOUNT_KEY";
        public static string EMAIL_KEY = "EMAIL_KEY";
        public static string PASSWORD_KEY = "PASSWORD_KEY";
        public static string UUID_KEY = "UUID_KEY";
        public static string TAG_KEY = "TAG_KEY";
        public static string APPROVE_KEY = "APPROVE_KEY";
        public static string GX55_KEY = "GX55_KEY";
        public static string SUPPORTREQUESTUPDATE_KEY = "SUPPORTREQUESTUPDATE_KEY";
        public static string INTENT_ACTION = "RemoteSupport.Droid.ActiveService";


        /// <summary>
        /// Keys used only within this activity's own saved-instance bundle, for the title and the
        /// progress dialog's state.
        /// </summary>
        private static string TITLE_KEY = "TITLE_KEY";
        private static string PROGRESS_KEY = "PROGESS_KEY";
        private static string PROGRESS_TITLE_KEY = "PROGRESS_TITLE_KEY";
        private static string PROGRESS_MESSAGE_KEY = "PROGRESS_MESSAGE_KEY";
        private static string PROGRESS_SHOULD_DISMISS_KEY = "PROGRESS_SHOULD_DISMISS_KEY";


        /// <summary>
        /// Remembers the last title, message and dismissal of a ProgressDialog, which the dialog
        /// does not hand back. OnSaveInstanceState stores these three values, and OnCreate uses
        /// them to show an equal dialog after recreation.
        /// </summary>
        private class CustomProgressDialog : ProgressDialog {
            public string TitleStr;
            public string MessageStr;
            public bool ShouldDismiss;

            public CustomProgressDialog(Context c) : base(c) {

            }

            /// <summary>
            /// ShouldDismiss is set before the base call. A dialog that was once dismissed is then
            /// never shown again by the restore path in OnCreate.
            /// </summary>
            public override void Dismiss() {
                ShouldDismiss = true;
                base.Dismiss();
            }

            /// <summary>
            /// Only the ICharSequence overloads are overridden. The string calls made in this file
            /// are expected to route through them for TitleStr and MessageStr to be filled.
            /// </summary>
            public override void SetTitle(Java.Lang.ICharSequence title) {
                TitleStr = title.ToString();
                base.SetTitle(title);
            }

            public override void SetMessage(Java.Lang.ICharSequence message) {
                MessageStr = message.ToString();
                base.SetMessage(message);
            }

        }
        /// <summary>
        /// Replaced with a new instance by each operation that shows progress. The reply handlers
        /// dismiss whichever instance is current.
        /// </summary>
        CustomProgressDialog Progress;
        /// <summary>
        /// A single static receiver shared by all instances of the activity. OnCreate registers it
        /// and points Activity at the newest instance, and OnDestroy unregisters it.
        /// </summary>
        static DownloadResultReceiver DownloadReceiver = new DownloadResultReceiver();

        /// <summary>
        /// The currently selected site and desk. DidUpdateSiteHandler sets them, and they feed
        /// every site-scoped download, the Refresh methods, the column preferences and the detail
        /// fragments.
        /// </summary>
        private SL2SiteInfo SiteCache;
        public DeskInfo DeskCache;

        /// <summary>
        /// Turns the service's reply broadcasts into calls on the activity. Each branch reads its
        /// JSON extra, deserializes it when present and passes the result, or null, to a handler
        /// through RunOnUiThread, because views may be touched only on the UI thread.
        /// </summary>
        public class DownloadResultReceiver : Android.Content.BroadcastReceiver {

            /// <summary>
            /// Set by OnCreate after registration, so replies always go to the latest activity
            /// instance.
            /// </summary>
            public MainActivity Activity;
            public IList<SiteInfo> SiteList;
            public override void OnReceive(Context context, Intent intent) {
                // A sign-in reply with no ERROR_KEY extra means the service succeeded. The team
                // list is then read from AuthManager rather than from the Intent.
                if (intent.Action == ActiveIntentService.SSOAUTH) {
                    string errorMsg = intent.GetStringExtra(ERROR_KEY);
                    if (errorMsg == null) {
                        IList<TeamInfo> teams = AuthManager.Instance().GetTeamList();
                        if (teams != null) {
                            IList<AccountInfo> accounts = new List<AccountInfo>();
                            // Each team becomes an AccountInfo whose ID comes from team.ID, with
                            // the team name used as both the account name and the organisation
                            // name, and an empty organisation URL.
                            foreach (TeamInfo team in teams) {
                                AccountInfo account = new AccountInfo();
                                account.Account_id = team.ID;
                                account.Name = team.Name;
                                account.Organisation_name = team.Name;
                                account.Organisation_url = "";
                                accounts.Add(account);
                            }
                            // AccountsDownloaded matches these accounts against the stored user
                            // and either selects one or opens the organisation picker.
                            Activity.RunOnUiThread(() => { Activity.AccountsDownloaded(accounts); });

                        } else {
                            // With no team list the progress dialog is only closed, and no error
                            // is shown.
                            Activity.Progress.Dismiss();
                        }
                    } else {
                        // On a sign-in error the stored user info is cleared, so the next OnCreate
                        // cannot restore or auto-login with it.
                        Activity.Preferences.ClearUserInfo();

                        Activity.RunOnUiThread(() => {
                            Activity.Progress.Dismiss();
                            Toast.MakeText(Activity.ApplicationContext, "Selvatro Sign in successful, with error logging into sitelink\nError: " + errorMsg, ToastLength.Long).Show();
                        });
                    }
                } else if (intent.Action == ActiveIntentService.DOWNLOADSITES) {

                    // A missing extra leaves deskList null. SiteListDownloaded treats that as a
                    // download failure and shows an error.
                    string siteList = intent.GetStringExtra(SITELIST_KEY);

                    IList<SL2SiteInfo> deskList = null;

                    if (siteList != null) {
                        deskList = JsonConvert.DeserializeObject<IList<SL2SiteInfo>>(siteList);
                    }

                    Activity.RunOnUiThread(() => { Activity.SiteListDownloaded(deskList); });
                } else if (intent.Action == ActiveIntentService.DOWNLOADDESK) {
                    // The desk and the site arrive as two separate extras. Either can be missing,
                    // and DeskDownloaded receives null for that part.
                    string deskJSON = intent.GetStringExtra(DESKCACHE_KEY);
                    string siteJSON = intent.GetStringExtra(SITECACHE_KEY);


                    DeskInfo desk = null;

                    if (deskJSON != null) {
                        desk = JsonConvert.DeserializeObject<DeskInfo>(deskJSON);
                    }

                    SL2SiteInfo site = null;
                    if (siteJSON != null) {
                        site = JsonConvert.DeserializeObject<SL2SiteInfo>(siteJSON);
                    }

                    Activity.RunOnUiThread(() => { Activity.DeskDownloaded(site, desk); });
                } else if (intent.Action == ActiveIntentService.DOWNLOADPAIRING) {

                    // Each list reply below follows the same pattern: a missing extra becomes a
                    // null list, which the handler stores, shows as a zero badge and announces to
                    // its subscriber.
                    string pairingJSON = intent.GetStringExtra(PAIRINGS_KEY);

                    IList<PairingValue> pairings = null;

                    if (pairingJSON != null) {
                        pairings = JsonConvert.DeserializeObject<IList<PairingValue>>(pairingJSON);
                    }

                    Activity.RunOnUiThread(() => { Activity.PairingsDownloaded(pairings); });
                } else if (intent.Action == ActiveIntentService.DOWNLOADSUPPORTREQUEST) {
                    string supportRequestJSON = intent.GetStringExtra(SUPPORTREQUEST_KEY);

                    IList<SupportRequestValue> supportRequests = null;

                    if (supportRequestJSON != null) {
                        supportRequests = JsonConvert.DeserializeObject<IList<SupportRequestValue>>(supportRequestJSON);
                    }

                    Activity.RunOnUiThread(() => { Activity.SupportRequestsDownloaded(supportRequests); });
                } else if (intent.Action == ActiveIntentService.DOWNLOADPAIRREQUEST) {
                    string pairRequestJSON = intent.GetStringExtra(PAIRREQUEST_KEY);

                    IList<PairRequest> pairRequests = null;

                    if (pairRequestJSON != null) {
                        pairRequests = JsonConvert.DeserializeObject<IList<PairRequest>>(pairRequestJSON);
                    }

                    Activity.RunOnUiThread(() => { Activity.PairRequestsDownloaded(pairRequests); });
                } else if (intent.Action == ActiveIntentService.DOWNLOADUNPAIRREQUEST) {
                    string unpairRequestJSON = intent.GetStringExtra(UNPAIRREQUEST_KEY);

                    IList<UnpairRequestValue> unpairRequests = null;

                    if (unpairRequestJSON != null) {
                        unpairRequests = JsonConvert.DeserializeObject<IList<UnpairRequestValue>>(unpairRequestJSON);
                    }

                    Activity.RunOnUiThread(() => { Activity.UnpairRequestsDownloaded(unpairRequests); });
                } else if (intent.Action == ActiveIntentService.UNPAIRDEVICE || intent.Action == ActiveIntentService.UPDATETAGS) {
                    // Success is signalled only by the presence of the APPROVAL_KEY extra. Its
                    // contents are never parsed.
                    string approvalJSON = intent.GetStringExtra(APPROVAL_KEY);

                    // Unpair and tag-edit replies share one handler, because both change the
                    // device list on tab 0.
                    Activity.RunOnUiThread(() => { Activity.DeviceUnpairedOrTagsEdited(approvalJSON != null); });

                } else if (intent.Action == ActiveIntentService.REMOTECONNECT) {
                    // A null URL here makes RemoteConnectReturned show the connection error.
                    string VNCURL = intent.GetStringExtra(REMOTE_URL_KEY);

                    Activity.RunOnUiThread(() => { Activity.RemoteConnectReturned(VNCURL); });
                } else if (intent.Action == ActiveIntentService.REMOTECONFIG) {
                    string proxyURL = intent.GetStringExtra(REMOTE_URL_KEY);

                    Activity.RunOnUiThread(() => { Activity.RemoteConfigReturned(proxyURL); });
                } else if (intent.Action == ActiveIntentService.APPROVEPAIRING || intent.Action == ActiveIntentService.APPROVEUNPAIRING) {
                    // An approve or reject reply first pops the device tab and reloads the
                    // devices, then reloads the request list it came from. When APPROVAL_KEY is
                    // absent nothing happens at all, not even an error.
                    string approvalJSON = intent.GetStringExtra(APPROVAL_KEY);

                    if (approvalJSON != null) {
                        Activity.RunOnUiThread(() => {
                            Activity.DeviceUnpairedOrTagsEdited(true);

                            if (intent.Action == ActiveIntentService.APPROVEPAIRING) {
                                Activity.RefreshPairRequests();
                            } else if (intent.Action == ActiveIntentService.APPROVEUNPAIRING) {
                                Activity.RefreshUnpairRequests();
                            }
                        });
                    }
                } else if (intent.Action == ActiveIntentService.SUPPORTREQUESTUPDATE) {
                    // The same presence test as above decides whether the support-request tab is
                    // popped and reloaded.
                    string approvalJSON = intent.GetStringExtra(APPROVAL_KEY);

                    Activity.RunOnUiThread(() => { Activity.SupportRequestEdited(approvalJSON != null); });
                }
            }
        }
        /// <summary>
        /// Returns a tab to its root by popping one entry from its child back stack. If the pop
        /// throws IllegalStateException, as the support library does once state has been saved, the
        /// request is recorded in PopToParentRequest instead. That cast assumes every tab fragment
        /// is a BaseFragment.
        /// </summary>
        void PopFragmentToParent(Android.Support.V4.App.Fragment frag) {
            if (frag != null && frag.ChildFragmentManager.BackStackEntryCount > 0) {
                try {
                    frag.ChildFragmentManager.PopBackStack();
                } catch (Java.Lang.IllegalStateException) {
                    ((BaseFragment)frag).PopToParentRequest = true;
                }
            }
        }

        /// <summary>
        /// Runs after an unpair, a tag edit or an approval. Success leaves the device detail view
        /// and reloads pairings, so the list no longer shows the old data. Failure changes nothing.
        /// </summary>
        void DeviceUnpairedOrTagsEdited(bool success) {
            if (success) {
                this.PopFragmentToParent(PagerAdapter.Frag0);
                RefreshDevices();
            }
        }

        /// <summary>
        /// On success leaves the support-request detail view and reloads that list, the same way
        /// device edits do for tab 0.
        /// </summary>
        void SupportRequestEdited(bool success) {
            if (success) {
                this.PopFragmentToParent(PagerAdapter.Frag1);
                RefreshSupportRequests();
            }
        }

        /// <summary>
        /// Reply to RemoteConnect. The dialog is closed first so the error alert or the next
        /// activity is not hidden behind it.
        /// </summary>
        void RemoteConnectReturned(string VNCURL) {
            if (Progress != null) {
                Progress.Dismiss();
            }

            // A URL opens the remote viewer with zoom turned off. Null means the service could not
            // connect.
            if (VNCURL != null) {
                LaunchRemoteView(VNCURL);
            } else {

                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Cannot remote connect to machine");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            }
        }

        /// <summary>
        /// Reply to RemoteConfig. It opens the same RemoteViewActivity as a remote connection, but
        /// with zoom enabled, and shows the same error text when the URL is null.
        /// </summary>
        void RemoteConfigReturned(string proxyURL) {
            if (Progress != null) {
                Progress.Dismiss();
            }

            if (proxyURL != null) {

                Intent i = new Intent(this, (typeof(RemoteViewActivity)));
                i.PutExtra(REMOTE_URL_KEY, proxyURL);
                i.PutExtra(ZOOM_ENABLED_KEY, true);
                this.StartActivity(i);

            } else {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Cannot remote connect to machine");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            }
        }

        /// <summary>
        /// Reply to sign-in with the converted team list. A null list gets an error dialog.
        /// Otherwise the list is kept and an account is chosen automatically when possible.
        /// </summary>
        void AccountsDownloaded(IList<AccountInfo> accountList) {
            if(Progress != null) { 
                Progress.Dismiss();
            }

            if (accountList == null) {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Sign in Error");
                builder.SetMessage("Cannot get the list of teams");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            } else {
                AccountList = accountList;


                // The signed-in user's AccountUUID picks the account to use. The comparison
                // lower-cases both sides, so "ABC" matches an Account_id of "abc".
                UserInfo info = UserInfo.FromJSON(SiteLinkClient.Instance().GetUserJSON());


                string account_id = info.AccountUUID;

                AccountInfo targetAccount = null;
                if (account_id != null) {
                    foreach (AccountInfo ac in AccountList) {
                        if (account_id.ToLower() == ac.Account_id.ToLower()) {
                            targetAccount = ac;
                            break;
                        }
                    }
                }


                // No matching account, or no AccountUUID at all, asks the user to choose from the
                // organisation picker. A match goes straight to selecting that account.
                if (targetAccount == null) {
                    Toast.MakeText(ApplicationContext, "Please select an organization", ToastLength.Short).Show();

                    LaunchOrgSelection();

                } else {
                    DidSelectAccountHandler(targetAccount);
                }
            }
        }




        /// <summary>
        /// Reply to DownloadDeskForSite. The title becomes the account name, " #" and the desk key,
        /// for example "Acme #42". A missing desk gives an error dialog and an empty title.
        /// </summary>
        void DeskDownloaded(SL2SiteInfo site, DeskInfo desk) {
            string str = "";

            if (desk != null) {
                str = SiteLinkClient.Instance().GetAccountName() + " #" + desk.Key;
            } else {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Sitelink Desk is not available, please try again later");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            }

            SetTitle(str);
            // Runs even when desk is null, so the client learns about the site together with
            // whatever desk arrived.
            SiteLinkClient.Instance().SiteSelectionChanged(site, desk);
            // The user info and a timestamp in Unix milliseconds are saved together. OnCreate
            // compares this timestamp with the current time to expire the stored user info.
            Preferences.SaveUserInfo();
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Preferences.SaveUserInfoTime(time);
        }
        /// <summary>
        /// Reply to DownloadSiteForAccount, and it closes that call's progress dialog. The first
        /// site is selected automatically. An empty list selects nothing and shows no error, while
        /// a null list counts as a failed download.
        /// </summary>
        void SiteListDownloaded(IList<SL2SiteInfo> sitelist) {
            if (Progress  != null) {
                Progress.Dismiss();
            }

            SiteList = sitelist;
            SL2SiteInfo targetSite = null;
            if(SiteList != null && SiteList.Count > 0) {
                targetSite = SiteList[0];
                DidSelectSiteHandler(targetSite);
            }

            if (SiteList == null) {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Cannot download sites from the server, please try again later");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            }
        }

        /// <summary>
        /// Each tab list has a delegate type, an event and a handler. The handler stores the list,
        /// sets the badge of its tab (0 to 3) to the count, or 0 for null, and raises the event so
        /// the subscriber redraws.
        /// </summary>
        public delegate void PairingsHandler();
        event PairingsHandler PairingsReceived;
        void PairingsDownloaded(IList<PairingValue> pairings) {
            Pairings = pairings;
            SetBadge(0, Pairings != null ? Pairings.Count : 0);
            if (PairingsReceived != null) {
                PairingsReceived();
            }
        }

        public delegate void SupportRequestsHandler();
        event SupportRequestsHandler SupportRequestReceived;
        void SupportRequestsDownloaded(IList<SupportRequestValue> supportRequests) {
            SupportRequests = supportRequests;
            SetBadge(1, SupportRequests != null ? SupportRequests.Count : 0);
            if (SupportRequestReceived != null) {
                SupportRequestReceived();
            }
        }

        public delegate void PairRequestsHandler();
        event PairRequestsHandler PairRequestReceived;
        void PairRequestsDownloaded(IList<PairRequest> pairRequests) {
            PairRequests = pairRequests;
            SetBadge(2, PairRequests != null ? PairRequests.Count : 0);
            if (PairRequestReceived != null) {
                PairRequestReceived();
            }
        }

        public delegate void UnpairRequestsHandler();
        event UnpairRequestsHandler UnpairRequestReceived;
        void UnpairRequestsDownloaded(IList<UnpairRequestValue> unpairRequests) {
            UnpairRequests = unpairRequests;
            SetBadge(3, UnpairRequests != null ? UnpairRequests.Count : 0);
            if (UnpairRequestReceived != null) {
                UnpairRequestReceived();
            }
        }

        /// <summary>
        /// Replaces rather than adds, so at most one subscriber is ever held. If two fragments
        /// register in turn, only the second is notified. The same applies to the three methods
        /// below.
        /// </summary>
        public void UpdatePairingHandler(PairingsHandler handler) {
            PairingsReceived = null;
            PairingsReceived += handler;
        }

        public void UpdateSupportRequestHandler(SupportRequestsHandler handler) {
            SupportRequestReceived = null;
            SupportRequestReceived += handler;
        }

        public void UpdatePairRequestHandler(PairRequestsHandler handler) {
            PairRequestReceived = null;
            PairRequestReceived += handler;
        }

        public void UpdateUnpairRequestHandler(UnpairRequestsHandler handler) {
            UnpairRequestReceived = null;
            UnpairRequestReceived += handler;
        }



        /// <summary>
        /// The result returns to OnActivityResult under SSO_LOGIN_RESULT_CODE, where a returned
        /// code starts the sign-in.
        /// </summary>
        public void LaunchSSOLoginActivity() {
            Intent i = new Intent(this, (typeof(LoginActivity)));
            this.StartActivityForResult(i, SSO_LOGIN_RESULT_CODE);
        }


        /// <summary>
        /// Opens a support request's detail view inside the current tab's child fragment manager.
        /// Nothing happens while the list is null, and position must be a valid index into
        /// SupportRequests.
        /// </summary>
        public void AdvanceToSupportRequestDetails(int position) {

            if (SupportRequests != null) {
                SupportRequestValue value = SupportRequests[position];
                Android.Support.V4.App.Fragment newFrag = SupportRequestDetailsFragment.NewInstance(value, SiteCache);

                Android.Support.V4.App.FragmentTransaction transaction  = PagerAdapter.CurrentFragment().ChildFragmentManager.BeginTransaction();

                // Adding to the back stack is what lets OnBackPressed and PopFragmentToParent
                // return to the list later.
                transaction.AddToBackStack(null);
                transaction.Replace(Resource.Id.fragment_container, newFrag);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Like AdvanceToSupportRequestDetails, but for Pairings. It also tags the fragment
        /// "DEVICEDETAILS" so it can be looked up by tag.
        /// </summary>
        public void AdvanceToDeviceDetails(int position) {
            if (Pairings != null) {
                PairingValue value = Pairings[position];
                Android.Support.V4.App.Fragment newFrag = DeviceDetailsFragment.NewInstance(value, SiteCache);

                Android.Support.V4.App.FragmentTransaction transaction = PagerAdapter.CurrentFragment().ChildFragmentManager.BeginTransaction();

                transaction.AddToBackStack(null);
                transaction.Replace(Resource.Id.fragment_container, newFrag, "DEVICEDETAILS");

                transaction.Commit();
            }
        }

        /// <summary>
        /// Builds the device-list column preferences. Without a site the defaults from an empty
        /// PairingValue are returned. With one, the saved desk preferences JSON is applied for this
        /// site's identifier, using metadata built from DeskCache so desk-specific fields can be
        /// matched. The other three ColumnPrefs methods do the same for their own types.
        /// </summary>
        public MetaPref ColumnPrefsForDevice() {
            MetaPref meta = new MetaPref(new PairingClientMetaData(new PairingValue(), null));

            if (SiteCache != null) {
                string prefsJSON = Preferences.GetDeskPrefJSON();
                PairingClientMetaData metafields = new PairingClientMetaData(new PairingValue(), DeskCache);
                meta.ImportMapFromJSON(prefsJSON, SiteCache.SiteIdentifier, metafields);
            }

            return meta;
        }
        public MetaPref ColumnPrefsForSupport() {
            MetaPref meta = new MetaPref(new SupportRequestMetaData(new SupportRequestValue(), null));

            if (SiteCache != null) {
                string prefsJSON = Preferences.GetDeskPrefJSON();
                SupportRequestMetaData metafields = new SupportRequestMetaData(new SupportRequestValue(), DeskCache);
                meta.ImportMapFromJSON(prefsJSON, SiteCache.SiteIdentifier, metafields);
            }
            return meta;
        }
        public MetaPref ColumnPrefsForPair() {
            MetaPref meta = new MetaPref(new PairRequestMetaData(new PairRequest(), null));

            if (SiteCache != null) {
                string prefsJSON = Preferences.GetDeskPrefJSON();
                PairRequestMetaData metafields = new PairRequestMetaData(new PairRequest(), DeskCache);
                meta.ImportMapFromJSON(prefsJSON, SiteCache.SiteIdentifier, metafields);
            }
            return meta;
        }
        public MetaPref ColumnPrefsForUnpair() {
            MetaPref meta = new MetaPref(new UnpairRequestMetaData(new UnpairRequestValue(), null));
            if (SiteCache != null) {
                string prefsJSON = Preferences.GetDeskPrefJSON();
                UnpairRequestMetaData metafields = new UnpairRequestMetaData(new UnpairRequestValue(), DeskCache);
                meta.ImportMapFromJSON(prefsJSON, SiteCache.SiteIdentifier, metafields);
            }
            return meta;
        }

        /// <summary>
        /// Saves state only for objects that exist. A null list leaves its key out and stays null
        /// after OnCreate restores. The progress details are saved only while the dialog is
        /// showing, so a closed dialog is not brought back.
        /// </summary>
        protected override void OnSaveInstanceState(Bundle outState) {
            base.OnSaveInstanceState(outState);

            if (Progress != null && Progress.IsShowing) {
                outState.PutBoolean(PROGRESS_KEY, true);
                outState.PutString(PROGRESS_TITLE_KEY, Progress.TitleStr);
                outState.PutString(PROGRESS_MESSAGE_KEY, Progress.MessageStr);
                outState.PutBoolean(PROGRESS_SHOULD_DISMISS_KEY, Progress.ShouldDismiss);
            }
            // Title holds whatever SetTitle last set, including the desk title built in
            // DeskDownloaded.
            outState.PutString(TITLE_KEY, Title);
            if (AccountList != null) {
                outState.PutString(ACCOUNTLIST_KEY, JsonConvert.SerializeObject(AccountList));
            }
            if (SiteList != null) {
                outState.PutString(SITELIST_KEY, JsonConvert.SerializeObject(SiteList));
            }
            if (DeskCache != null) {
                outState.PutString(DESKCACHE_KEY, JsonConvert.SerializeObject(DeskCache));
            }
            if (SiteCache != null) {
                outState.PutString(SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
            }
            if (Pairings != null) {
                outState.PutString(PAIRINGS_KEY, JsonConvert.SerializeObject(Pairings));
            }
            if (SupportRequests != null) {
                outState.PutString(SUPPORTREQUEST_KEY, JsonConvert.SerializeObject(SupportRequests));
            }
            if (PairRequests != null) {
                outState.PutString(PAIRREQUEST_KEY, JsonConvert.SerializeObject(PairRequests));
            }

            if (UnpairRequests != null) {
                outState.PutString(UNPAIRREQUEST_KEY, JsonConvert.SerializeObject(UnpairRequests));
            }
        }
        /// <summary>
        /// Back first unwinds the current tab's detail views. At a tab's root it asks before
        /// leaving the app, and it does nothing while the pager has no current fragment.
        /// </summary>
        public override void OnBackPressed() {
            Android.Support.V4.App.Fragment frag =  PagerAdapter.CurrentFragment();
            if (frag != null) {
                if (frag.ChildFragmentManager.BackStackEntryCount > 0) {
                    frag.ChildFragmentManager.PopBackStack();
                } else {
                    AlertDialog.Builder builder = new AlertDialog.Builder(this);

                    builder.SetTitle("");
                    builder.SetMessage("Exit Support Desk App?");
                    // The dialog cannot be cancelled, so the user must choose OK or Cancel.
                    builder.SetCancelable(false);

                    // The account name is cleared before the base back handling finishes the
                    // activity.
                    builder.SetPositiveButton("OK", delegate {
                        SiteLinkClient.Instance().SetAccountName(null);
                        base.OnBackPressed();
                    });

                    builder.SetNegativeButton("Cancel", delegate {
                        return;

                    });



                    Dialog dlg = builder.Create();
                    dlg.Show();
                }
            }
        }
        protected override void OnPause() {
            base.OnPause();
        }

        protected override void OnStop() {
            base.OnStop();
        }

        /// <summary>
        /// Clears the site handlers and unregisters the static receiver so a destroyed activity is
        /// no longer called back. When really finishing, FirstStart is reset so the next launch
        /// auto-logins again.
        /// </summary>
        protected override void OnDestroy() {
            SiteLinkClient.Instance().ClearUpdateSiteHandlers();
            this.UnregisterReceiver(DownloadReceiver);
            base.OnDestroy();

            if (this.IsFinishing) {
                FirstStart = true;
            }
        }

        /// <summary>
        /// Hides the soft keyboard for whatever view has focus. It is called whenever the pager
        /// changes tabs.
        /// </summary>
        public void HideKeyboard() {
            View view = this.CurrentFocus;

            if (view != null) {
                InputMethodManager imm = (InputMethodManager)this.GetSystemService(Context.InputMethodService);
                imm.HideSoftInputFromWindow(view.WindowToken, 0);
            }
        }

        /// <summary>
        /// The login view lives in Frag4's child fragment manager under the tag "4". It returns
        /// null when that tab fragment has not been created yet, or when no fragment has that tag.
        /// </summary>
        LoginFragment GetLoginFragment() {
            if (PagerAdapter.Frag4 != null) {
                LoginFragment loginFrag = (LoginFragment) PagerAdapter.Frag4.ChildFragmentManager
                .FindFragmentByTag("4");
                return loginFrag;
            }
            return null;
        }
        /// <summary>
        /// These label updates do nothing when the login fragment is not there, so account and site
        /// selection still work when that tab was never built.
        /// </summary>
        void UpdateLoginOrgLabel(string name) {
            LoginFragment frag = GetLoginFragment();

            if (frag != null) {
                frag.UpdateOrgLabel(name);
            }
        }

        void UpdateLoginDeskLabel(string name) {
            LoginFragment frag = GetLoginFragment();

            if (frag != null) {
                frag.UpdateDeskLabel(name);
            }
        }

        /// <summary>
        /// Registered with AuthManager in OnCreate and may be called from a background thread, so
        /// the dialog is built inside RunOnUiThread. It cannot be cancelled, and its only button
        /// opens the SSO login.
        /// </summary>
        public void JWTFailHandler() {
            RunOnUiThread(() => {
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Your credentials have expired, please sign in again");
                builder.SetCancelable(false);

                builder.SetPositiveButton("OK", delegate {
                    LaunchSSOLoginActivity();
                });

                Dialog dlg = builder.Create();
                dlg.Show();
            });
        }

        /// <summary>
        /// Subscribed to the client's DidUpdateSite event in OnCreate. A site starts all four list
        /// downloads at once, each answered separately through the receiver. No site resets the
        /// title, returns all four tabs to their lists and clears every list, which also zeroes the
        /// badges and notifies the subscribers.
        /// </summary>
        public void DidUpdateSiteHandler(SL2SiteInfo site, DeskInfo desk) {
            SiteCache = site;
            DeskCache = desk;

            if (SiteCache != null) {
                DownloadPairingsForSite(SiteCache);
                DownloadSupportRequestsForSite(SiteCache);
                DownloadPairRequestsForSite(SiteCache);
                DownloadUnpairRequestsForSite(SiteCache);
            } else {
                SetTitle(GetString(Resource.String.title_main));
                this.PopFragmentToParent(PagerAdapter.Frag0);
                this.PopFragmentToParent(PagerAdapter.Frag1);
                this.PopFragmentToParent(PagerAdapter.Frag2);
                this.PopFragmentToParent(PagerAdapter.Frag3);
                PairingsDownloaded(null);
                SupportRequestsDownloaded(null);
                PairRequestsDownloaded(null);
                UnpairRequestsDownloaded(null);
            }
        }

        /// <summary>
        /// The four Refresh methods do nothing until a site has been cached, because every download
        /// is scoped to SiteCache.
        /// </summary>
        public void RefreshDevices() {
            if (SiteCache != null) {
                DownloadPairingsForSite(SiteCache);
            }
        }

        public void RefreshSupportRequests() {
            if (SiteCache != null) {
                DownloadSupportRequestsForSite(SiteCache);
            }
        }

        public void RefreshPairRequests() {
            if (SiteCache != null) {
                DownloadPairRequestsForSite(SiteCache);
            }
        }

        public void RefreshUnpairRequests() {
            if (SiteCache != null) {
                DownloadUnpairRequestsForSite(SiteCache);
            }
        }

        /// <summary>
        /// Asks the service to unpair. The reply, under the UNPAIRDEVICE action, goes to
        /// DeviceUnpairedOrTagsEdited, which reloads the device list on success.
        /// </summary>
        public void UnpairDevice(SL2SiteInfo site, PairingValue pairing) {


            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.UNPAIRDEVICE);
            i.PutExtra(PAIRINGS_KEY, JsonConvert.SerializeObject(pairing));
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);

        }

        /// <summary>
        /// Sends the approve or reject flag with the request UUID for the cached site. A successful
        /// reply reloads both devices and pair requests, and the unpairing variant below does the
        /// same for unpair requests.
        /// </summary>
        public void ApprovePairingRequest(string pairRequestUUID, bool approved) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.APPROVEPAIRING);
            i.PutExtra(APPROVE_KEY, approved);
            i.PutExtra(UUID_KEY, pairRequestUUID);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
            this.StartService(i);
        }

        public void ApproveUnpairingRequest(string unpairRequestUUID, bool approved) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.APPROVEUNPAIRING);
            i.PutExtra(APPROVE_KEY, approved);
            i.PutExtra(UUID_KEY, unpairRequestUUID);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
            this.StartService(i);
        }


        /// <summary>
        /// The progress dialog is shown before the checks, so the early error path has to dismiss
        /// it itself. The first connection of the pairing's client supplies the UUID, so that list
        /// must not be empty. On success, RemoteConfigReturned closes the dialog when the reply
        /// arrives.
        /// </summary>
        public void RemoteConfig(SL2SiteInfo site, PairingValue pairing) {
            Progress = new CustomProgressDialog(this);
            Progress.SetTitle("Requesting remote configuration");
            Progress.SetMessage("Please wait...");
            Progress.SetCancelable(false);
            Progress.Show();
            string connectionUUID = pairing.Client.Connections[0].UUID;

            string proxyFacility = "httpproxy";
            // Only pairings that list the "httpproxy" facility can be configured remotely. Any
            // other pairing gets an error, and no request is sent.
            if (!pairing.Facilities.Contains(proxyFacility)) {
                Progress.Dismiss();
                AlertDialog.Builder builder = new AlertDialog.Builder(this);
                builder.SetTitle("Error");
                builder.SetMessage("Device does not support remote config");

                builder.SetPositiveButton("OK", delegate {
                    return;
                });

                Dialog dlg = builder.Create();
                dlg.Show();
                return;
            }

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.REMOTECONFIG);
            i.PutExtra(UUID_KEY, connectionUUID);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);
        }

        /// <summary>
        /// Requests a remote-view URL for the pairing's first connection, sending the chosen
        /// facility and the GX55 flag. The reply goes to RemoteConnectReturned, which closes this
        /// progress dialog.
        /// </summary>
        public void RemoteConnect(SL2SiteInfo site, PairingValue pairing) {
            Progress = new CustomProgressDialog(this);
            Progress.SetTitle("Requesting remote view");
            Progress.SetMessage("Please wait...");
            Progress.SetCancelable(false);
            Progress.Show();

            string connectionUUID = pairing.Client.Connections[0].UUID;

            // The flag is set only when MAC_3DMC is exactly 8 characters and each one is a letter
            // or digit. For example "A1B2C3D4" sets it, while "A1:B2:C3" or a 7-character value
            // does not.
            bool gx55 = false;
            // Look for GX55
            if (pairing.Client.External_Ids != null && pairing.Client.External_Ids.MAC_3DMC != null &&
                pairing.Client.External_Ids.MAC_3DMC.Length == 8 && pairing.Client.External_Ids.MAC_3DMC.All(char.IsLetterOrDigit)) {
                gx55 = true;
            }


            // "vnc.control" is preferred, with "vnc.view" as a fallback. With neither facility,
            // the dialog is closed, an error is shown and nothing is sent.
            string vncFacility = "vnc.control";

            if (!pairing.Facilities.Contains(vncFacility)) {
                if (pairing.Facilities.Contains("vnc.view")) {
                    vncFacility = "vnc.view";
                } else {
                    Progress.Dismiss();

                    AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetTitle("Error");
                    builder.SetMessage("Machine does not support remote viewing");

                    builder.SetPositiveButton("OK", delegate {
                        return;
                    });

                    Dialog dlg = builder.Create();
                    dlg.Show();
                    return;
                }
            }

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.REMOTECONNECT);
            i.PutExtra(UUID_KEY, connectionUUID);
            i.PutExtra(FACILITY_KEY, vncFacility);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            i.PutExtra(GX55_KEY, gx55);
            this.StartService(i);
        }

        /// <summary>
        /// Called from OnActivityResult after a tag edit. The reply under UPDATETAGS reloads the
        /// device list on success.
        /// </summary>
        void UpdateTags(string pairingUUID, Dictionary<string, string> tags) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.UPDATETAGS);
            i.PutExtra(TAG_KEY, JsonConvert.SerializeObject(tags));
            i.PutExtra(UUID_KEY, pairingUUID);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
            this.StartService(i);
        }

        /// <summary>
        /// Shows a progress dialog that stays up until SiteListDownloaded handles the reply with
        /// this account's sites.
        /// </summary>
        public void DownloadSiteForAccount(AccountInfo account) {
            Progress = new CustomProgressDialog(this);
            Progress.SetTitle("Downloading Desks");
            Progress.SetMessage("Please wait...");
            Progress.SetCancelable(false);
            Progress.Show();
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADSITES);
            i.PutExtra(ACCOUNT_KEY, JsonConvert.SerializeObject(account));
            this.StartService(i);
        }

        /// <summary>
        /// No progress dialog is shown. The reply goes to DeskDownloaded, which sets the title and
        /// passes the site and desk on to the client.
        /// </summary>
        public void DownloadDeskForSite(SL2SiteInfo site) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADDESK);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);
        }
        /// <summary>
        /// These four methods differ only in the action they send. Each reply comes back through
        /// the receiver to the matching Downloaded handler.
        /// </summary>
        void DownloadPairingsForSite(SL2SiteInfo site) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADPAIRING);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);

        }

        void DownloadSupportRequestsForSite(SL2SiteInfo site) {

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADSUPPORTREQUEST);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);
        }

        void DownloadPairRequestsForSite(SL2SiteInfo site) {

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADPAIRREQUEST);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);
        }

        void DownloadUnpairRequestsForSite(SL2SiteInfo site) {

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.DOWNLOADUNPAIRREQUEST);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(site));
            this.StartService(i);
        }

        /// <summary>
        /// The reply under SUPPORTREQUESTUPDATE goes to SupportRequestEdited, which reloads the
        /// support requests on success.
        /// </summary>
        void UpdateSupportRequest(string supportRequestUUID, SupportRequestUpdateInfo requestUpdate) {
            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.SUPPORTREQUESTUPDATE);
            i.PutExtra(SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
            i.PutExtra(UUID_KEY, supportRequestUUID);
            i.PutExtra(SUPPORTREQUESTUPDATE_KEY, JsonConvert.SerializeObject(requestUpdate));
            this.StartService(i);
        }

        /// <summary>
        /// Wiring is done in a set order: handlers and the receiver first, then restoring saved
        /// state, then loading the user. The pager and tabs are built before any badge is set, and
        /// the auto-login comes last.
        /// </summary>
        protected override void OnCreate(Bundle savedInstanceState) {
            base.OnCreate(savedInstanceState);
            // The previous handler registration is cleared first, then this instance subscribes,
            // so a recreated activity does not keep the old instance's handler.
            AuthManager.Instance().ClearJWTFailHandler();
            AuthManager.Instance().JWTDidFail += JWTFailHandler;
            // The dialog must exist before the saved state is restored, because restoring may show
            // it again.
            Progress = new CustomProgressDialog(this);

            SetContentView(Resource.Layout.MainLayout);


            SetTitle(GetString(Resource.String.title_main));

            // The filter accepts every action the service lists in SupportedAction, so each reply
            // branch in DownloadResultReceiver can receive its broadcasts.
            IntentFilter filter = new IntentFilter();
            foreach (string str in ActiveIntentService.SupportedAction) {
                filter.AddAction(str);
            }
            filter.AddCategory(Intent.CategoryDefault);
            this.RegisterReceiver(DownloadReceiver, filter);
            DownloadReceiver.Activity = this;
            if (savedInstanceState != null) {

                // The dialog is shown again only when it was showing at save time and neither copy
                // was ever dismissed.
                bool showProgress = savedInstanceState.GetBoolean(PROGRESS_KEY, false);
                if (showProgress) {
                    string progressTitle = savedInstanceState.GetString(PROGRESS_TITLE_KEY);
                    string progressMessage = savedInstanceState.GetString(PROGRESS_MESSAGE_KEY);
                    bool shouldDismiss = savedInstanceState.GetBoolean(PROGRESS_SHOULD_DISMISS_KEY, false);
                    Progress.SetTitle(progressTitle);
                    Progress.SetMessage(progressMessage);
                    Progress.SetCancelable(false);
                    if(! Progress.ShouldDismiss && ! shouldDismiss) {
                        Progress.Show();
                    }
                }

                // Each stored value is restored only when its key exists. Missing keys leave the
                // field null, just as on a fresh start.
                string title = savedInstanceState.GetString(TITLE_KEY, null);
                if (title != null) {
                    SetTitle(title);
                }
                string accountsJSON = savedInstanceState.GetString(ACCOUNTLIST_KEY, null);
                if (accountsJSON != null) {
                    AccountList = JsonConvert.DeserializeObject<IList<AccountInfo>>(accountsJSON);
                }
                string siteListJSON = savedInstanceState.GetString(SITELIST_KEY, null);
                if (siteListJSON != null) {
                    SiteList = JsonConvert.DeserializeObject<IList<SL2SiteInfo>>(siteListJSON);
                }
                string deskJSON = savedInstanceState.GetString(DESKCACHE_KEY, null);
                if (deskJSON != null) {
                    DeskCache = JsonConvert.DeserializeObject<DeskInfo>(deskJSON);
                }
                string siteJSON = savedInstanceState.GetString(SITECACHE_KEY, null);
                if (siteJSON != null) {
                    SiteCache = JsonConvert.DeserializeObject<SL2SiteInfo>(siteJSON);
                }

                string pairingsJSON = savedInstanceState.GetString(PAIRINGS_KEY, null);
                if (pairingsJSON != null) {
                    Pairings = JsonConvert.DeserializeObject<IList<PairingValue>>(pairingsJSON);
                }

                string supportRequestJSON = savedInstanceState.GetString(SUPPORTREQUEST_KEY, null);
                if (supportRequestJSON != null) {
                    SupportRequests = JsonConvert.DeserializeObject<IList<SupportRequestValue>>(supportRequestJSON);
                }

                string pairRequestJSON = savedInstanceState.GetString(PAIRREQUEST_KEY, null);
                if (pairRequestJSON != null) {
                    PairRequests = JsonConvert.DeserializeObject<IList<PairRequest>>(pairRequestJSON);
                }


                string unpairRequestJSON = savedInstanceState.GetString(UNPAIRREQUEST_KEY, null);
                if (unpairRequestJSON != null) {
                    UnpairRequests = JsonConvert.DeserializeObject<IList<UnpairRequestValue>>(unpairRequestJSON);
                }
            }
            // Other handlers are cleared before this instance subscribes, so DidUpdateSiteHandler
            // runs only for the current activity.
            SiteLinkClient.Instance().ClearUpdateSiteHandlers();
            SiteLinkClient.Instance().DidUpdateSite += DidUpdateSiteHandler;

            Preferences = new Prefs(this);

            // Clear user info if it is older than about 27 days
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Both timestamps are Unix milliseconds. The threshold of 2,333,500,000 ms divided by
            // 86,400,000 ms per day is about 27.0 days.
            var storedTime = Preferences.LoadUserInfoTime();
            var diff = time - storedTime;

            if(diff > 2333500000) {
                Preferences.ClearUserInfo();
            }
            // Stored user info is loaded only after the expiry check, so expired info is never
            // handed to the client.
            var userInfoJSON = Preferences.LoadUserInfo();
            if (userInfoJSON != null) {
                SiteLinkClient.Instance().SetUserFromJSON(userInfoJSON);
            }


            ViewPager viewPager = FindViewById<ViewPager>(Resource.Id.pager);
            viewPager.PageSelected += (sender, e) => {
                HideKeyboard();
            };
            // The adapter uses the activity's SupportFragmentManager. Each tab's detail views use
            // that tab fragment's own ChildFragmentManager.
            PagerAdapter = new TabPagerAdapter(SupportFragmentManager);
            viewPager.Adapter = PagerAdapter;



            TabLayout tabLayout = FindViewById<TabLayout>(Resource.Id.slidingtabs);
            tabLayout.SetupWithViewPager(viewPager);

            // One icon for each tab. The loop indexes this array by tab position, so the pager
            // must not have more than these five tabs.
            int[] resIds = { Resource.Mipmap.tab_one, Resource.Mipmap.tab_two, Resource.Mipmap.tab_three, Resource.Mipmap.tab_four, Resource.Mipmap.tab_five };

            for (int i = 0; i < tabLayout.TabCount; i++) {
                tabLayout.GetTabAt(i).SetIcon(resIds[i]);
                // Every tab gets the count layout as its custom view. SetBadge looks up its views
                // there, so this must happen before the first SetBadge call.
                tabLayout.GetTabAt(i).SetCustomView(Resource.Layout.CountLayout);
            }

            // Shows the counts of any lists restored from the saved state. On a fresh start all
            // four badges show 0.
            SetBadge(0, Pairings != null ? Pairings.Count : 0);
            SetBadge(1, SupportRequests != null ? SupportRequests.Count : 0);
            SetBadge(2, PairRequests != null ? PairRequests.Count : 0);
            SetBadge(3, UnpairRequests != null ? UnpairRequests.Count : 0);

            // Runs once per process start. When the stored user has a refresh token, sign-in
            // happens without the login screen.
            if (FirstStart) {
                FirstStart = false;
                UserInfo user = UserInfo.FromJSON(SiteLinkClient.Instance().GetUserJSON());
                if (user.RefreshToken != null) {
                    AutoLoginWithRefreshToken(user.RefreshToken);
                }
            }
        }

        /// <summary>
        /// Tab indices 0 to 3 match the four lists. The count text is always updated. The indicator
        /// is Invisible rather than Gone at zero, so the tab layout keeps its space. For example, a
        /// count of 3 shows "3" with the indicator visible.
        /// </summary>
        void SetBadge(int tab, int count) {
            TabLayout slidingTabs = FindViewById<TabLayout>(Resource.Id.slidingtabs);
            TextView countView = (TextView)slidingTabs.GetTabAt(tab).
            CustomView.FindViewById(Resource.Id.count);

            if (countView != null) {
                countView.Text = count.ToString();
            }

            View countIndicator = slidingTabs.GetTabAt(tab).
            CustomView.FindViewById(Resource.Id.count_indicator);

            if (countIndicator != null) {
                if (count != 0) {
                    countIndicator.Visibility = ViewStates.Visible;
                } else {
                    countIndicator.Visibility = ViewStates.Invisible;
                }
            }
        }

        /// <summary>
        /// Updates the custom title_text view when the layout has one, and also sets the activity's
        /// Title, which OnSaveInstanceState saves.
        /// </summary>
        void SetTitle(string title) {
            TextView textView = FindViewById<TextView>(Resource.Id.title_text);
            if (textView != null) {
                textView.Text = title;
            }
            Title = title;
        }

        /// <summary>
        /// Switching accounts first updates the login label and the client's account name. It then
        /// clears the site selection, which also blanks the desk label, before downloading the new
        /// account's sites.
        /// </summary>
        public void DidSelectAccountHandler(AccountInfo account) {
            UpdateLoginOrgLabel(account.Organisation_name);
            SiteLinkClient.Instance().SetAccountName(account.Name);
            DidSelectSiteHandler(null);
            DownloadSiteForAccount(account);
        }
        /// <summary>
        /// Does nothing until a team list has arrived. The chosen UUID comes back in
        /// OnActivityResult and is matched against AccountList. The desk picker below works the
        /// same way with SiteList.
        /// </summary>
        public void LaunchOrgSelection() {
            if (AccountList != null) {
                Intent i = new Intent(this, (typeof(OrgActivity)));
                i.PutExtra(JSON_KEY, JsonConvert.SerializeObject(AccountList));
                this.StartActivityForResult(i, ORG_SELECT_RESULT_CODE);
            }
        }

        public void LaunchDeskSelection() {
            if (SiteList != null) {
                Intent i = new Intent(this, (typeof(DeskActivity)));
                i.PutExtra(JSON_KEY, JsonConvert.SerializeObject(SiteList));
                this.StartActivityForResult(i, SITE_SELECT_RESULT_CODE);
            }
        }

        /// <summary>
        /// The edited tags return to OnActivityResult, which needs both UUID_KEY and TAG_KEY before
        /// it sends UpdateTags.
        /// </summary>
        public void LaunchTagEdit(PairingValue pairing) {
            Intent i = new Intent(this, (typeof(TagActivity)));
            i.PutExtra(PAIRINGS_KEY, JsonConvert.SerializeObject(pairing));
            i.PutExtra(DESKCACHE_KEY, JsonConvert.SerializeObject(DeskCache));
            this.StartActivityForResult(i, TAG_EDIT_RESULT_CODE);
        }

        public void LaunchSupportRequestEdit(SupportRequestValue supportRequest) {
            Intent i = new Intent(this, (typeof(SupportRequestEditActivity)));
            i.PutExtra(SUPPORTREQUEST_KEY, JsonConvert.SerializeObject(supportRequest));
            this.StartActivityForResult(i, SUPPORT_REQUEST_EDIT_RESULT_CODE);
        }

        /// <summary>
        /// Used for remote-connection URLs and opens the viewer with zoom turned off. Remote config
        /// opens the same activity with zoom turned on.
        /// </summary>
        public void LaunchRemoteView(string url) {
            Intent i = new Intent(this, (typeof(RemoteViewActivity)));
            i.PutExtra(REMOTE_URL_KEY, url);
            i.PutExtra(ZOOM_ENABLED_KEY, false);

            this.StartActivity(i);
        }

        /// <summary>
        /// launchCode should be one of the PREFS codes. A Result.Ok for that code re-raises the
        /// matching list event, so the tab redraws with the new columns. The site identifier is
        /// included only when a site is cached.
        /// </summary>
        public void LaunchColumnsOrganizer(MetaPref metaPref, MetaDataBase metaFields, int launchCode) {
            Intent i = new Intent(this, (typeof(ColumnPrefsActivity)));
            i.PutExtra(COLUMNPREFS_KEY, JsonConvert.SerializeObject(metaPref));
            i.PutExtra(METAFIELDS_KEY, JsonConvert.SerializeObject(metaFields));

            if (SiteCache != null) {
                i.PutExtra(UUID_KEY, SiteCache.SiteIdentifier);

            }

            this.StartActivityForResult(i, launchCode);
        }

        /// <summary>
        /// A non-null site updates the login label and fetches its desk. Null blanks the label and
        /// tells the client that no site is selected.
        /// </summary>
        public void DidSelectSiteHandler(SL2SiteInfo site) {
            if (site != null) {
                UpdateLoginDeskLabel(site.SiteName);
                DownloadDeskForSite(site);
            } else {
                UpdateLoginDeskLabel("");
                SiteLinkClient.Instance().SiteSelectionChanged(null, null);
            }
        }
        /// <summary>
        /// Sends the stored refresh token under CODE_KEY with the AUTOAUTH action.
        /// DidReceiveSSOCode below sends a fresh SSO code the same way with the SSOAUTH action.
        /// </summary>
        public void AutoLoginWithRefreshToken(string refreshToken) {
            Progress = new CustomProgressDialog(this);
            Progress.SetTitle("Signing in Sitelink3D");
            Progress.SetMessage("Please wait...");
            Progress.SetCancelable(false);
            Progress.Show();

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.AUTOAUTH);
            i.PutExtra(CODE_KEY, refreshToken);
            this.StartService(i);
        }

        public void DidReceiveSSOCode(string code) {
            Progress = new CustomProgressDialog(this);
            Progress.SetTitle("Signing in Sitelink3D");
            Progress.SetMessage("Please wait...");
            Progress.SetCancelable(false);
            Progress.Show();

            Intent i = new Intent(this, typeof(ActiveIntentService));
            i.PutExtra(INTENT_KEY, ActiveIntentService.SSOAUTH);
            i.PutExtra(CODE_KEY, code);
            this.StartService(i);
        }

        /// <summary>
        /// Sends each finished child activity back to its follow-up step according to the request
        /// code it was launched with.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) {
            base.OnActivityResult(requestCode, resultCode, data);
            // SSO login: Ok with a "code" extra starts sign-in, Canceled is ignored, and FirstUser
            // shows an error that the sign-in page could not load.
            if (requestCode == SSO_LOGIN_RESULT_CODE) {
                if (resultCode == Result.Ok) {
                    if (data != null) {
                        string code = data.GetStringExtra("code");
                        if (code != null) {
                            DidReceiveSSOCode(code);
                        }
                    }
                } else if (resultCode == Result.Canceled) {

                } else if (resultCode == Result.FirstUser) {
                    AlertDialog.Builder builder = new AlertDialog.Builder(this);
                    builder.SetTitle("SSO Error");
                    builder.SetMessage("Error loading Selvatro sign in page, please try again later");

                    builder.SetPositiveButton("OK", delegate {
                        return;
                    });

                    Dialog dlg = builder.Create();
                    dlg.Show();

                }
            } else if (requestCode == ORG_SELECT_RESULT_CODE) {
                // The organisation and site pickers are not checked for Result.Ok. Any result that
                // carries a matching "UUID" extra is applied, and an unknown ID does nothing.
                if (data != null) {
                    string accountID = data.GetStringExtra("UUID");
                    if (accountID != null && AccountList != null) {
                        foreach (AccountInfo account in AccountList) {
                            // This comparison is exact, unlike the lower-cased match in
                            // AccountsDownloaded.
                            if (account.Account_id == accountID) {
                                // The client is told about the chosen account before
                                // DidSelectAccountHandler clears the site and downloads the
                                // account's sites.
                                SiteLinkClient.Instance().AccountSelected(accountID);
                                DidSelectAccountHandler(account);
                                return;
                            }
                        }
                    }
                }
            } else if (requestCode == SITE_SELECT_RESULT_CODE) {
                if (data != null) {
                    string siteID = data.GetStringExtra("UUID");
                    if (siteID != null && SiteList != null) {
                        foreach (SL2SiteInfo site in SiteList) {
                            if (site.SiteIdentifier == siteID) {
                                DidSelectSiteHandler(site);
                                return;
                            }
                        }
                    }
                }

            } else if (requestCode == TAG_EDIT_RESULT_CODE) {
                // Tag edits are applied whenever both extras are present, whatever the result
                // code.
                if (data != null) {
                    string pairingUUID = data.GetStringExtra(UUID_KEY);
                    string tagsJSON = data.GetStringExtra(TAG_KEY);
                    if (pairingUUID != null && tagsJSON != null) {
                        Dictionary<string, string> tags = JsonConvert.DeserializeObject<Dictionary<string, string>>(tagsJSON);
                        UpdateTags(pairingUUID, tags);
                    }
                }
            } else if (requestCode == SUPPORT_REQUEST_EDIT_RESULT_CODE) {
                // Support-request edits are sent only for Result.Ok with an update payload. The
                // UUID extra is passed on as it is, even when it is null.
                if (resultCode == Result.Ok) {
                    if (data != null) {
                        string requestUpdateJSON = data.GetStringExtra(SUPPORTREQUESTUPDATE_KEY);
                        if (requestUpdateJSON != null) {
                            SupportRequestUpdateInfo requestUpdate = JsonConvert.DeserializeObject<SupportRequestUpdateInfo>(requestUpdateJSON);
                            string supportRequestUUID = data.GetStringExtra(UUID_KEY);
                            UpdateSupportRequest(supportRequestUUID, requestUpdate);
                        }
                    }
                }
            } else if (requestCode == PREFS_DEVICE_RESULT_CODE) {
                // A column preferences change re-raises the list event without downloading again,
                // so the subscriber redraws the list it already holds.
                if(resultCode == Result.Ok) {
                    if (PairingsReceived != null) {
                        PairingsReceived();
                    }
                }
            } else if (requestCode == PREFS_SUPPORT_RESULT_CODE) {
                if (resultCode == Result.Ok) {
                    if (SupportRequestReceived != null) {
                        SupportRequestReceived();
                    }
                }
            } else if (requestCode == PREFS_PAIR_RESULT_CODE) {
                if (resultCode == Result.Ok) {
                    if (PairRequestReceived != null) {
                        PairRequestReceived();
                    }
                }
            } else if (requestCode == PREFS_UNPAIR_RESULT_CODE) {
                if (resultCode == Result.Ok) {
                    if (UnpairRequestReceived != null) {
                        UnpairRequestReceived();
                    }
                }
            }

        }

    }
}
