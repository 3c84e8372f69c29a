/*
 * Shows the list of paired devices with a columns button and a refresh button. OnActivityCreated
 * creates the DevicesAdapter, which reads pairings and column preferences from MainActivity. The
 * button handlers use that adapter, so they rely on OnActivityCreated having run before any click.
 * A tapped row sends its position to MainActivity, which opens the details.
 */
using Android.Runtime;
using Android.Support.V4.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Content;

using SiteLinkPCL;

namespace RemoteSupport.Droid
{
	public class DeviceFragment : ListFragment
	{

		DevicesAdapter DevAdapter;

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
		}

		public override void OnDestroy ()
		{
			base.OnDestroy ();
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.FragmentDevices, container, false);

			ImageButton columnsButton = view.FindViewById<ImageButton> (Resource.Id.FragmentDevices_Columns);
			columnsButton.SetImageResource (Resource.Drawable.material_draggebutton);
			columnsButton.Click += delegate {
				// An empty PairingValue together with the desk cache supplies just the list of
				// available fields for the column organizer; the result comes back under
				// PREFS_DEVICE_RESULT_CODE.
				PairingClientMetaData cd = new PairingClientMetaData (new PairingValue(), ((MainActivity)Activity).DeskCache);
				((MainActivity)Activity).LaunchColumnsOrganizer(DevAdapter.ColumnPrefs, cd, MainActivity.PREFS_DEVICE_RESULT_CODE);
			};

			ImageButton refreshButton = view.FindViewById<ImageButton> (Resource.Id.FragmentDevices_Refresh);
			refreshButton.SetImageResource (Resource.Drawable.material_refreshbutton);
			refreshButton.Click += delegate {
				// First redraws from the pairings already cached, then asks the activity to fetch
				// fresh ones; the adapter's update handler redraws again when they arrive.
				DevAdapter.UpdateData();
				((MainActivity)Activity).RefreshDevices();
			};

			return view;
		}

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
			// The adapter registers itself with the activity for pairing updates, so it must be
			// built once the activity is attached.
			DevAdapter = new DevicesAdapter ((MainActivity)Activity);
			ListAdapter = DevAdapter;
			DevAdapter.UpdateData ();
		}

		public override void OnListItemClick (Android.Widget.ListView l, View v, int position, long id)
		{
			((MainActivity)Activity).AdvanceToDeviceDetails (position);
		}

		public static DeviceFragment NewInstance ()
		{
			return new DeviceFragment ();
		}
	}
}
