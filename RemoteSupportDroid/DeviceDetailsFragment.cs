/*
 * Shows the details of one paired device, with action buttons above a list. NewInstance sets the
 * Pairing and SiteCache fields directly. They survive recreation only because OnSaveInstanceState
 * stores both as JSON and OnCreate reads them back. OnCreateView wires the edit-tags and unpair
 * buttons. It shows the remote and config buttons only for a connected client, and config needs
 * the "httpproxy" facility. Every action goes to MainActivity, so the fragment must be hosted by
 * one. OnActivityCreated binds a DeviceDetailAdapter, which shows the five fixed fields and then
 * the desk tags.
 */
using Android.App;
using Android.Runtime;
using Android.Support.V4.App;
using Android.OS;
using Android.Views;
using Android.Widget;

using SiteLinkPCL;
using Newtonsoft.Json;

namespace RemoteSupport.Droid
{
	public class DeviceDetailsFragment : Android.Support.V4.App.ListFragment
	{
		static string PAIRING_KEY = "PAIRING_KEY";
		static string SITECACHE_KEY = "SITECACHE_KEY";

		/// <summary>
		/// Must not be null by the time OnCreateView runs, because the button setup reads
		/// Pairing.Client and Pairing.Facilities.
		/// </summary>
		public PairingValue Pairing;
		public SL2SiteInfo SiteCache;

		DeviceDetailAdapter DetailAdapter;

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null)
			{
				string pairingJSON = savedInstanceState.GetString(PAIRING_KEY, null);
				// A missing key leaves the field as set by NewInstance, or null.
				if (pairingJSON != null)
				{
					Pairing = JsonConvert.DeserializeObject<PairingValue>(pairingJSON);
				}
				string sitecacheJSON = savedInstanceState.GetString (SITECACHE_KEY, null);
				if (sitecacheJSON != null) {
					SiteCache = JsonConvert.DeserializeObject<SL2SiteInfo> (sitecacheJSON);
				}
			}
		}

		/// <summary>
		/// The button and its spacer are hidden or shown together, so a hidden button does not
		/// leave a gap.
		/// </summary>
		void SetButtonVisible(ImageButton button, Space space, bool visible)
		{
			if (visible) {
				button.Visibility = ViewStates.Visible;
				space.Visibility = ViewStates.Visible;
			} else {
				button.Visibility = ViewStates.Gone;
				space.Visibility = ViewStates.Gone;
			}
		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate (Resource.Layout.FragmentDeviceDetails, container, false);

			LinearLayout unmapHolder = view.FindViewById<LinearLayout> (Resource.Id.unMappedContainer);
			// The unmapped-device container is always hidden in this view.
			unmapHolder.Visibility = ViewStates.Gone;

			ImageButton editTagsButton = view.FindViewById<ImageButton> (Resource.Id.FragmentDeviceDetails_EditTags);
			editTagsButton.SetImageResource (Resource.Drawable.material_edittag);
			editTagsButton.Click += delegate {
				((MainActivity)Activity).LaunchTagEdit(Pairing);
			};

			ImageButton configButton = view.FindViewById<ImageButton> (Resource.Id.FragmentDeviceDetails_Reboot);
			configButton.SetImageResource (Resource.Drawable.material_httpproxy);
			Space configSpace = view.FindViewById<Space> (Resource.Id.FragmentDeviceDetails_RebootSpace);
			// Config starts hidden; the connection check below shows it when both conditions hold.
			SetButtonVisible (configButton, configSpace, false);

			ImageButton remoteButton = view.FindViewById<ImageButton> (Resource.Id.FragmentDeviceDetails_Remote);
			remoteButton.SetImageResource (Resource.Drawable.material_remote);
			Space remoteSpace = view.FindViewById<Space> (Resource.Id.FragmentDeviceDetails_RemoteSpace);
			SetButtonVisible (remoteButton, remoteSpace, true);

			ImageButton unpairButton = view.FindViewById<ImageButton>(Resource.Id.FragmentDeviceDetails_Unpair);
			unpairButton.SetImageResource(Resource.Drawable.material_trash);
			unpairButton.Click += delegate {
				AlertDialog.Builder builder = new AlertDialog.Builder(Activity);

				builder.SetTitle("Unpair this device");
				builder.SetMessage("Please confirm, device will be removed");
				builder.SetNegativeButton("Cancel", delegate {
				});
				builder.SetPositiveButton("OK", delegate {
					// The button is disabled only after confirmation, so a second confirmed tap
					// cannot send another unpair request while the first is running.
					unpairButton.Enabled = false;
					((MainActivity)Activity).UnpairDevice(SiteCache, Pairing);
				});

				Dialog dialog = builder.Create();
				dialog.Show ();
			};

			// show config and remote only if connected
			if (Pairing.Client.Connections!=null && Pairing.Client.Connections.Count>0 && Pairing.Client.Connected) {

				SetButtonVisible (remoteButton, remoteSpace, true);
				remoteButton.Click += delegate {
					((MainActivity)Activity).RemoteConnect(SiteCache, Pairing);
				};

				// For example, a connected pairing whose Facilities include "httpproxy" shows both
				// buttons; without it, only remote is shown.
				if (Pairing.Facilities.Contains ("httpproxy")) {

					SetButtonVisible (configButton, configSpace, true);
					configButton.Click += delegate {
						((MainActivity)Activity).RemoteConfig(SiteCache, Pairing);
					};
				} else {
					SetButtonVisible (configButton, configSpace, false);
				}
			} else {
				SetButtonVisible (remoteButton, remoteSpace, false);
			}

			return view;
		}

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);

			// The order of these labels must match the switch cases in
			// DeviceDetailAdapter.GetView.
			string[] columnLabels = { "Client ID", "Client Name", "Machine", "Conn. Start", "Conn. End" };
			// The adapter is created here, not in OnCreateView, because it needs the attached
			// MainActivity for its desk cache and inflater.
			DetailAdapter = new DeviceDetailAdapter ((MainActivity)Activity, Pairing, columnLabels);
			ListAdapter = DetailAdapter;
		}

		public override void OnSaveInstanceState (Bundle outState)
		{

			base.OnSaveInstanceState (outState);
			outState.PutString (PAIRING_KEY, JsonConvert.SerializeObject(Pairing));
			outState.PutString (SITECACHE_KEY, JsonConvert.SerializeObject(SiteCache));
		}

		public static DeviceDetailsFragment NewInstance (PairingValue pairing, SL2SiteInfo siteCache)
		{
			var frag = new DeviceDetailsFragment ();
			frag.Pairing = pairing;
			frag.SiteCache = siteCache;
			return frag;
		}

	}
}
