/*
 * Shows the unpairing requests held by MainActivity as a single-choice list with three
 * configurable columns, and lets the user approve or reject the checked one. The fragment creates
 * its adapter in OnActivityCreated. The adapter registers a callback with the activity, and on
 * each update it reloads the unpair column preferences and rebuilds its rows. An answer goes
 * through ApproveUnpairingRequest, and then the request at the same index is removed from the
 * activity's UnpairRequests list so that row positions stay aligned. The bottom bar is shown when
 * a row is clicked, or when a checked row survives a resume, and is hidden after an answer or a
 * reload.
 */
using Android.Content;
using Android.Widget;
using SiteLinkPCL;
using System;

namespace RemoteSupport.Droid
{
    public class UnpairRequestFragment : Android.Support.V4.App.ListFragment
    {
        /// <summary>
        /// Null until OnActivityCreated; ApproveRequest checks it so that an early click does
        /// nothing.
        /// </summary>
        private UnpairRequestsAdapter UnpairReqAdapter;
        /// <summary>
        /// Holds the approve and reject buttons; it is assigned in OnCreateView.
        /// </summary>
        private LinearLayout BottomButtons;

        /// <summary>
        /// Reads the ListView's checked position and uses it as an index into the activity's
        /// UnpairRequests. Nothing happens when no row is checked, because the position is then
        /// negative.
        /// </summary>
        public void ApproveRequest(bool approved)
        {
            if (UnpairReqAdapter != null)
            {
                int index = ListView.CheckedItemPosition;
                if (index >= 0)
                {
                    try
                    {
                        // The row is unchecked first, so that after removal the checked state does
                        // not land on the row that moves up.
                        ListView.SetItemChecked(index, false);
                        // Example: with row 1 checked, UnpairRequests[1] is answered and removed,
                        // and the former row 2 becomes row 1 after UpdateData.
                        SiteLinkPCL.UnpairRequestValue unpairRequest = ((MainActivity)Activity).UnpairRequests[index];
                        ((MainActivity)Activity).ApproveUnpairingRequest(unpairRequest.UUID, approved);
                        ((MainActivity)Activity).UnpairRequests.RemoveAt(index);
                        // Rebuilds the metadata from the shortened list and notifies the ListView.
                        UnpairReqAdapter.UpdateData();
                        BottomButtons.Visibility = Android.Views.ViewStates.Gone;
                    }
                    catch (Exception e)
                    {
                        // Any exception hides the bar and shows its message in a toast. If
                        // ApproveUnpairingRequest throws, RemoveAt is skipped and the request
                        // stays listed.
                        BottomButtons.Visibility = Android.Views.ViewStates.Gone;
                        Toast.MakeText(Activity, "Cannot answer the request: " + e.Message, ToastLength.Short).Show();
                    }
                }
            }
        }

        public override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
        }

        /// <summary>
        /// Inflates the three-column list layout and wires the column-editor and reload buttons at
        /// the top and the approve and reject buttons at the bottom. The handlers read the adapter
        /// and the ListView only when clicked.
        /// </summary>
        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_list3, container, false);
            ImageButton columnsEdit = view.FindViewById<ImageButton>(Resource.Id.top_selection_3);
            columnsEdit.SetImageResource(Resource.Drawable.check);
            columnsEdit.Click += delegate {
                // The organizer gets metadata wrapping an empty UnpairRequestValue, and
                // PREFS_UNPAIR_RESULT_CODE marks which column set the result updates.
                UnpairRequestMetaData dummyMeta = new UnpairRequestMetaData(new UnpairRequestValue(), ((MainActivity)Activity).DeskCache);
                ((MainActivity)Activity).LaunchColumnsOrganizer(UnpairReqAdapter.ColumnPrefs, dummyMeta, MainActivity.PREFS_UNPAIR_RESULT_CODE);
            };
            ImageButton reloadButton = view.FindViewById<ImageButton>(Resource.Id.top_selection_4);
            reloadButton.SetImageResource(Resource.Drawable.reload);
            reloadButton.Click += delegate {
                // The choice is cleared before the refresh, since the checked position may point
                // at a different request once the list changes.
                ListView.ClearChoices();
                this.BottomButtons.Visibility = Android.Views.ViewStates.Gone;
                ((MainActivity)Activity).RefreshUnpairRequests();
                        };
            BottomButtons = view.FindViewById<LinearLayout>(Resource.Id.bottom_selection);
            ImageButton activate = view.FindViewById<ImageButton>(Resource.Id.support_details_config);
            activate.SetImageResource(Resource.Drawable.ok);
            activate.Click += delegate {
                ApproveRequest(true);
            };
            ImageButton replay = view.FindViewById<ImageButton>(Resource.Id.support_details_replay);
            // The replay button has no role here. Invisible keeps its slot in the layout, whereas
            // Gone would collapse it.
            replay.Visibility = Android.Views.ViewStates.Invisible;
            ImageButton deactivate = view.FindViewById<ImageButton>(Resource.Id.support_details_connect);
            deactivate.SetImageResource(Resource.Drawable.not_ok);
            deactivate.Click += delegate {
                ApproveRequest(false);
            };
            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            // On resume, the bar's visibility follows whether the ListView still reports a checked
            // row.
            if (ListView.CheckedItemPosition >= 0)
            {
                this.BottomButtons.Visibility = Android.Views.ViewStates.Visible;
            }
            else
            {
                this.BottomButtons.Visibility = Android.Views.ViewStates.Gone;
            }
        }

        public override void OnActivityCreated(Android.OS.Bundle savedInstanceState)
        {
            base.OnActivityCreated(savedInstanceState);
            // Single choice mode makes a clicked row the checked item, which ApproveRequest then
            // reads.
            ListView.ChoiceMode = Android.Widget.ChoiceMode.Single;
            UnpairReqAdapter = new UnpairRequestsAdapter((MainActivity)Activity);
            ListAdapter = UnpairReqAdapter;
            UnpairReqAdapter.UpdateData();
        }

        /// <summary>
        /// The ListView checks the row itself; this handler only reveals the approve and reject
        /// buttons.
        /// </summary>
        public override void OnListItemClick(ListView l, Android.Views.View v, int position, long id)
        {
            this.BottomButtons.Visibility = Android.Views.ViewStates.Visible;
        }

        public static UnpairRequestFragment NewInstance()
        {
            return new UnpairRequestFragment();
        }
    }

    /// <summary>
    /// Turns the activity's unpair requests into metadata rows and shows three fields per row,
    /// chosen by ColumnPrefs.
    /// </summary>
    public class UnpairRequestsAdapter : BaseAdapter
    {
        public MetaPref ColumnPrefs;
        private System.Collections.Generic.IList<MetaDataBase> MetaList;
        private MainActivity _activity;

        public UnpairRequestsAdapter(MainActivity activity)
        {
            _activity = activity;
            _activity.UpdateUnpairRequestHandler(UnpairRequestsUpdated);
            ColumnPrefs = _activity.ColumnPrefsForUnpair();
        }

        private void UnpairRequestsUpdated()
        {
            ColumnPrefs = _activity.ColumnPrefsForUnpair();
            UpdateData();
        }

        public void UpdateData()
        {
            // Rebuilds all rows from the activity's current UnpairRequests and DeskCache, then
            // tells the ListView to redraw.
            MetaList = UnpairRequestMetaData.ConvertUnpairRequestListToMetaList(_activity.UnpairRequests, _activity.DeskCache);
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Null data becomes an empty string. Date fields hold Unix milliseconds as text and are
        /// shown in local time with "g"; text that is not an integer makes Int64.Parse throw.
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

        /// <summary>
        /// Reuses a recycled row whose Tag holds a ViewHolder; otherwise it inflates a new row and
        /// caches its three TextViews in the tag.
        /// </summary>
        public override Android.Views.View GetView(int position, Android.Views.View convertView, Android.Views.ViewGroup parent)
        {
            var holder = default(ViewHolder);
            Android.Views.View view = convertView;
            if (view != null)
                holder = view.Tag as ViewHolder;

            if (holder == null)
            {
                holder = new ViewHolder();
                view = this._activity.LayoutInflater.Inflate(Resource.Layout.row_startended_lastsession, parent, false);
                holder.Left = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c01);
                holder.Middle = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c02);
                holder.Right = view.FindViewById<TextView>(Resource.Id.row_connected_lastsupport_c03);
                view.Tag = holder;
            }
            int index;

            // Slot 0, 1 and 2 map to the left, middle and right TextView; ColumnPrefs supplies
            // each slot's field index.
            ColumnPrefs.GetColumnMetaIndex(0, out index);
            holder.Left.Text = MetaDataForRowAndField(position, index);
            ColumnPrefs.GetColumnMetaIndex(1, out index);
            holder.Middle.Text = MetaDataForRowAndField(position, index);
            ColumnPrefs.GetColumnMetaIndex(2, out index);
            holder.Right.Text = MetaDataForRowAndField(position, index);
            return view;
        }

        /// <summary>
        /// Derives from Java.Lang.Object because View.Tag stores only Java objects.
        /// </summary>
        private class ViewHolder : Java.Lang.Object
        {
            public TextView Left { get; set; }
            public TextView Middle { get; set; }
            public TextView Right { get; set; }
        }
    }
}
