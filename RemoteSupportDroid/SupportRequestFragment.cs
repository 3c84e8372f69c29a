/*
 * Lists the support requests held by MainActivity with three configurable columns and a connected
 * or disconnected icon. Tapping a row passes its position to the activity to open the details
 * screen. The adapter registers a callback with the activity; on each update it reloads the column
 * preferences and rebuilds its metadata from the activity's current list. The reload button
 * redraws from the current list and asks the activity to refresh.
 */
using Android.Content;
using Android.Widget;
using SiteLinkPCL;
using System;

namespace RemoteSupport.Droid
{
    /// <summary>
    /// List of support requests; the rows come from the activity's SupportRequests list, and the
    /// columns come from the support column preferences.
    /// </summary>
    public class SupportRequestFragment : Android.Support.V4.App.ListFragment
    {
        /// <summary>
        /// Assigned in OnActivityCreated; the button handlers in OnCreateView read it only when
        /// clicked.
        /// </summary>
        private SupportRequestsAdapter SupReqAdapter;

        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_list, container, false);
            ImageButton columnsEdit = view.FindViewById<ImageButton>(Resource.Id.top_selection_3);
            columnsEdit.SetImageResource(Resource.Drawable.check);
            columnsEdit.Click += delegate {
                // The column organizer gets metadata wrapping an empty SupportRequestValue, and
                // the result code marks the result as belonging to the support column set.
                SupportRequestMetaData dummyMeta = new SupportRequestMetaData(new SupportRequestValue(), ((MainActivity)Activity).DeskCache);
                ((MainActivity)Activity).LaunchColumnsOrganizer(SupReqAdapter.ColumnPrefs, dummyMeta, MainActivity.PREFS_SUPPORT_RESULT_CODE);
            };
            ImageButton reloadButton = view.FindViewById<ImageButton>(Resource.Id.top_selection_4);
            reloadButton.SetImageResource(Resource.Drawable.reload);
            reloadButton.Click += delegate {
                // UpdateData runs before the refresh request, so this redraw uses the list as it
                // stood before the refresh.
                SupReqAdapter.UpdateData();
                ((MainActivity)Activity).RefreshSupportRequests();
            };
            return view;
        }

        public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            SupReqAdapter = new SupportRequestsAdapter((MainActivity)Activity);
            ListAdapter = SupReqAdapter;
            // The first fill uses whatever SupportRequests the activity already holds.
            SupReqAdapter.UpdateData();
        }

        /// <summary>
        /// The row position is passed unchanged; it matches an index in the activity's
        /// SupportRequests only while the metadata list mirrors that list.
        /// </summary>
        public override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {
            ((MainActivity)Activity).AdvanceToSupportRequestDetails(position);
        }

        public static SupportRequestFragment NewInstance()
        {
            return new SupportRequestFragment();
        }
    }

    /// <summary>
    /// Turns the activity's support requests into metadata rows. It shows three fields chosen by
    /// ColumnPrefs and a connection icon per row.
    /// </summary>
    public class SupportRequestsAdapter : BaseAdapter
    {
        public MetaPref ColumnPrefs;
        private System.Collections.Generic.IList<MetaDataBase> MetaList;
        private MainActivity _activity;

        public SupportRequestsAdapter(MainActivity activity)
        {
            _activity = activity;
            // After registration, each update from the activity reloads the column preferences and
            // then rebuilds the rows.
            _activity.UpdateSupportRequestHandler(SupportRequestsUpdated);
            ColumnPrefs = _activity.ColumnPrefsForSupport();
        }

        private void SupportRequestsUpdated()
        {
            ColumnPrefs = _activity.ColumnPrefsForSupport();
            UpdateData();
        }

        public void UpdateData()
        {
            MetaList = SupportRequestMetaData.ConvertSupportRequestListToMetaList(_activity.SupportRequests, _activity.DeskCache);
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Null data becomes an empty string. Date fields hold Unix milliseconds as text and are
        /// formatted in local time with "g"; text that is not an integer makes Int64.Parse throw.
        /// </summary>
        private string MetaDataForRowAndField(int row, int field)
        {
            MetaData result = MetaList[row].GetMeta(field);
            if (result.Data != null)
            {
                if (result.IsDate)
                {
                    DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(Int64.Parse(result.Data));
                    return dt.ToLocalTime().DateTime.ToString("g");
                }
                else
                {
                    return result.Data;
                }
            }
            else
            {
                return "";
            }
        }

        public override int Count
        {
            get
            {
                // Null before the first UpdateData, which counts as zero rows.
                return MetaList == null ? 0 : MetaList.Count;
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
            // No view holder here: a recycled row is reused as is, and its TextViews are looked up
            // again on every call.
            var view = convertView ?? _activity.LayoutInflater.Inflate(Resource.Layout.row_connected_lastsupport, parent, false);
            var leftText = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c01);
            var middleText = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c02);
            var rightText = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c03);

            int index;
            // Slot 0, 1 and 2 map to the left, middle and right TextView; ColumnPrefs supplies the
            // metadata field index for each.
            ColumnPrefs.GetColumnMetaIndex(0, out index);
            leftText.Text = MetaDataForRowAndField(position, index);
            ColumnPrefs.GetColumnMetaIndex(1, out index);
            middleText.Text = MetaDataForRowAndField(position, index);
            ColumnPrefs.GetColumnMetaIndex(2, out index);
            rightText.Text = MetaDataForRowAndField(position, index);

            var imageView = view.FindViewById<ImageView>(Resource.Id.row_connected_lastsupport_connected);
            // The cast requires every entry from ConvertSupportRequestListToMetaList to be a
            // SupportRequestMetaData; any other type throws InvalidCastException.
            SupportRequestMetaData requestMeta = (SupportRequestMetaData)MetaList[position];
            // The icon is set on both branches, so a recycled row never keeps the previous row's
            // icon.
            if (requestMeta.IsConnected())
            {
                imageView.SetImageResource(Resource.Drawable.remote_connected);
            }
            else
            {
                imageView.SetImageResource(Resource.Drawable.disconnected);
            }
            return view;
        }
    }
}
