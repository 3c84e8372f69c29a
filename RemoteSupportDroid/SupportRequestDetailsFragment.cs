/*
 * Shows one support request as a list of label and value rows, with buttons to edit it, connect to
 * the client, and start a second remote action. NewInstance hands in the request and the site
 * info. Both are saved to the instance-state bundle as JSON and read back in OnCreate, so they
 * survive fragment recreation. OnCreateView dereferences SupportRequest, so the field must be set
 * through NewInstance or restored before the view is built. The adapter lists eight fixed rows
 * first, then one row per pairing tag described in the activity's DeskCache.
 */
using Android.Content;
using Android.Widget;
using SiteLinkPCL;
using System;

namespace RemoteSupport.Droid
{
    public class SupportRequestDetailsFragment : Android.Support.V4.App.ListFragment
    {
        private SupportRequestDetailAdapter DetailAdapter;
        public SupportRequestValue SupportRequest;
        public PairingValue Pairing;
        public SL2SiteInfo SiteCache;
        /// <summary>
        /// Bundle keys under which the request and the site info are stored as JSON strings.
        /// </summary>
        private static String SUPPORT_REQUEST_KEY = "PAIRING_KEY";
        private static String SITECACHE_KEY = "SITECACHE_KEY";

        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // On first creation the bundle is null, and the fields keep the values NewInstance
            // set. On recreation, each key that is present replaces its field.
            if (savedInstanceState != null)
            {
                var value = savedInstanceState.GetString(SUPPORT_REQUEST_KEY, null);
                if (value != null)
                {
                    SupportRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<SupportRequestValue>(value);
                }
                value = savedInstanceState.GetString(SITECACHE_KEY, null);
                if (value != null)
                {
                    SiteCache = Newtonsoft.Json.JsonConvert.DeserializeObject<SL2SiteInfo>(value);
                }
            }
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_list3, container, false);
            LinearLayout bottomButtons = view.FindViewById<LinearLayout>(Resource.Id.bottom_selection);
            bottomButtons.Visibility = Android.Views.ViewStates.Gone;
            ImageButton editButton = view.FindViewById<ImageButton>(Resource.Id.support_details_config);
            editButton.SetImageResource(Resource.Drawable.settings);
            // The edit handler reads SupportRequest at click time, so it sees the restored value
            // as well.
            editButton.Click += delegate {
                ((MainActivity)Activity).LaunchSupportRequestEdit(SupportRequest);
            };
            ImageButton replay = view.FindViewById<ImageButton>(Resource.Id.support_details_replay);
            replay.SetImageResource(Resource.Drawable.replay_session);
            replay.Visibility = Android.Views.ViewStates.Gone;
            ImageButton connect = view.FindViewById<ImageButton>(Resource.Id.support_details_connect);
            connect.SetImageResource(Resource.Drawable.new_connect_session);
            // The connect button appears only when the client has at least one connection and is
            // flagged Connected; otherwise it is made Invisible and keeps its space. The replay
            // button stays Gone unless the client is connected and the pairing's facilities
            // contain "httpproxy", in which case it triggers RemoteConfig.
            if (SupportRequest.Pairing.Client.Connections != null && SupportRequest.Pairing.Client.Connections.Count > 0 && SupportRequest.Pairing.Client.Connected)
            {
                connect.Visibility = Android.Views.ViewStates.Visible;
                connect.Click += delegate {
                    ((MainActivity)Activity).RemoteConnect(SiteCache, SupportRequest.Pairing);
                };
                if (SupportRequest.Pairing.Facilities.Contains("httpproxy"))
                {
                    replay.Visibility = Android.Views.ViewStates.Visible;
                    replay.Click += delegate {
                        ((MainActivity)Activity).RemoteConfig(SiteCache, SupportRequest.Pairing);
                    };
                }
                else
                {
                    replay.Visibility = Android.Views.ViewStates.Gone;
                }
            }
            else
            {
                connect.Visibility = Android.Views.ViewStates.Invisible;
            }
            return view;
        }

        public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // The order of these eight labels must match switch cases 0 to 7 in the adapter's
            // GetView. Adding a label needs a matching case, or its row shows an empty value.
            String[] textLabels = new String[8] { "Connected", "Status", "Priority", "Client Name", "Machine", "Conn. Start", "Conn. End", "Message" };
            DetailAdapter = new SupportRequestDetailAdapter((MainActivity)Activity, SupportRequest, textLabels);
            ListAdapter = DetailAdapter;
        }

        /// <summary>
        /// Json.NET writes a null field as "null", which reads back as null in OnCreate.
        /// </summary>
        public override void OnSaveInstanceState(Android.OS.Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            outState.PutString(SUPPORT_REQUEST_KEY, Newtonsoft.Json.JsonConvert.SerializeObject(SupportRequest));
            outState.PutString(SITECACHE_KEY, Newtonsoft.Json.JsonConvert.SerializeObject(SiteCache));
        }

        /// <summary>
        /// The arguments are stored only in fields, not in Arguments; they survive recreation
        /// solely through OnSaveInstanceState.
        /// </summary>
        public static SupportRequestDetailsFragment NewInstance(SupportRequestValue supportRequest,SL2SiteInfo siteCache)
        {
            var frag = new SupportRequestDetailsFragment();
            frag.SupportRequest = supportRequest;
            frag.SiteCache = siteCache;
            return frag;
        }
    }
    /// <summary>
    /// Supplies the details rows: one per title, then one per DeskCache pairing tag metadata entry.
    /// Each row has a label and a value drawn from the support request.
    /// </summary>
    public class SupportRequestDetailAdapter : BaseAdapter
    {
        private String[] Titles;
        private MainActivity _activity;
        /// <summary>
        /// Captured once at construction, so later replacement of the activity's DeskCache is not
        /// seen by this adapter.
        /// </summary>
        private DeskInfo DeskCache;
        private SupportRequestValue SupportRequest;

        public SupportRequestDetailAdapter(MainActivity activity, SupportRequestValue supportRequest, String[] titles)
        {
            _activity = activity;
            DeskCache = activity.DeskCache;
            SupportRequest = supportRequest;
            Titles = titles;
        }

        public override int Count
        {
            get
            {
                // Example: eight titles and three tag metadata entries give 11 rows. A null
                // DeskCache or a null tag list adds none.
                int tagMetadataCount = DeskCache == null || DeskCache.Pairing_Tag_Metadata == null ? 0 : DeskCache.Pairing_Tag_Metadata.Count;
                return Titles.Length + tagMetadataCount;
            }
        }

        public override Java.Lang.Object GetItem(int position)
        {
            return null;
        }

        public override long GetItemId(int position)
        {
            return position;
        }
        public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            // There is no view holder; the two labels are looked up again on every call.
            var view = convertView ?? this._activity.LayoutInflater.Inflate(Resource.Layout.row_connected_lastsession, parent, false);
            var primaryLabel = view.FindViewById<TextView>(Resource.Id.row_connection_11);
            var secondaryLabel = view.FindViewById<TextView>(Resource.Id.row_connection_14);

            // Fixed rows take their label from Titles. Tag rows set their label in the default
            // case instead, so every row's label is overwritten and reused views show no stale
            // text.
            if (position < Titles.Length)
            {
                primaryLabel.Text = Titles[position];
            }
            String valueText = "";
            switch (position)
            {
                case 0:
                    valueText = SupportRequest.Pairing.Client.Connected ? "Yes" : "No";
                    break;
                case 1:
                    valueText = SupportRequest.Status;
                    break;
                case 2:
                    valueText = SupportRequest.Priority;
                    break;
                case 3:
                    if (SupportRequest.Pairing.Client.Client_Name != null) valueText = SupportRequest.Pairing.Client.Client_Name;
                    break;
                case 4:
                    if (SupportRequest.Pairing.Client.Machine_Name != null) valueText = SupportRequest.Pairing.Client.Machine_Name;
                    break;
                case 5:
                    // A timestamp of 0 means no value and leaves the text empty. Any other value
                    // is read as Unix milliseconds and shown in local time with the "g" pattern.
                    if (SupportRequest.Pairing.Client.Last_Connection_Up_TS != 0)
                    {
                        DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(SupportRequest.Pairing.Client.Last_Connection_Up_TS);
                        valueText = dt.ToLocalTime().DateTime.ToString("g");
                    }
                    break;
                case 6:
                    if (SupportRequest.Pairing.Client.Last_Connection_Down_TS != 0)
                    {
                        DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(SupportRequest.Pairing.Client.Last_Connection_Down_TS);
                        valueText = dt.ToLocalTime().DateTime.ToString("g");
                    }
                    break;
                case 7:
                    valueText = SupportRequest.Message;
                    break;
                // Positions 8 and up map to tag metadata: position 8 reads entry 0, position 9
                // reads entry 1, and so on. A key missing from Pairing.Tags, or a null Tags,
                // leaves the value empty.
                default:
                    {
                        if (position >= Titles.Length)
                        {
                            // DeskCache is non-null here, because Count adds tag rows only when
                            // DeskCache and its tag list exist.
                            String key = DeskCache.Pairing_Tag_Metadata[position - Titles.Length].Key;
                            String display = DeskCache.Pairing_Tag_Metadata[position - Titles.Length].Display;
                            primaryLabel.Text = display;
                            if (SupportRequest.Pairing.Tags != null)
                            {
                                String tagValue;
                                if (SupportRequest.Pairing.Tags.TryGetValue(key, out tagValue))
                                {
                                    valueText = tagValue;
                                }
                                else
                                {
                                    valueText = "";
                                }
                            }
                        }
                        break;
                    }
            }
            // valueText starts empty and is always written, so a recycled row never keeps a
            // previous value.
            secondaryLabel.Text = valueText;
            return view;
        }
    }
}
