/*
 * Feeds the device detail list. The first Titles.Length rows are fixed fields of the pairing's
 * client, labelled by Titles. After them comes one row per entry in the desk's
 * Pairing_Tag_Metadata, showing its Display name and the pairing's tag value for its Key. The
 * switch cases for positions 0 to 4 assume Titles lists those five fields in that order.
 */
using System;

using Android.Widget;

using SiteLinkPCL;

namespace RemoteSupport.Droid
{
	public class DeviceDetailAdapter : BaseAdapter
	{

		string[] Titles;
		MainActivity ActiveActivity;
		DeskInfo DeskCache;
		PairingValue ActiveClient;

		public DeviceDetailAdapter (MainActivity activity, PairingValue pairing, string[] titles)
		{
			ActiveActivity = activity;
			DeskCache = activity.DeskCache;
			ActiveClient = pairing;
			Titles = titles;
		}

		public override int Count {
			get {
				int tagCount = 0;
				// With no desk cache or no tag metadata, only the fixed rows are shown.
				if (DeskCache!=null && DeskCache.Pairing_Tag_Metadata!=null) {
					tagCount = DeskCache.Pairing_Tag_Metadata.Count;
				}
				// For example, 5 titles and 3 tag entries give 8 rows.
				return Titles.Length + tagCount;
			}
		}

		public override Java.Lang.Object GetItem (int position)
		{
			return null;
		}

		public override long GetItemId (int position)
		{
			return position;
		}

		public override global::Android.Views.View GetView (int position, global::Android.Views.View convertView, global::Android.Views.ViewGroup parent)
		{
			// Recycled rows are reused, so every path below sets both labels again.
			var view = convertView ?? ActiveActivity.LayoutInflater.Inflate (Resource.Layout.ListRowDeviceDetails, parent, false);
			TextView primaryLabel = view.FindViewById<TextView> (Resource.Id.DeviceDetails_PrimaryLabel);
			TextView secondaryLabel = view.FindViewById<TextView> (Resource.Id.DeviceDetails_SecondaryLabel);

			if (position < Titles.Length) {
				primaryLabel.Text = Titles [position];
			}

			string valueText = "";

			switch (position) {
			case 0:
				valueText = ActiveClient.Client.UUID;
				break;
			case 1:
				if (ActiveClient.Client.Client_Name != null) {
					valueText = ActiveClient.Client.Client_Name;
				}
				break;
			case 2:
				if (ActiveClient.Client.Machine_Name != null) {
					valueText = ActiveClient.Client.Machine_Name;
				}
				break;
			case 3:
				// A timestamp of zero means there is no value and leaves the cell blank; otherwise
				// the milliseconds since the Unix epoch are shown in local short date-time ("g")
				// format.
				if (ActiveClient.Client.Last_Connection_Up_TS != 0) {
					DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds (ActiveClient.Client.Last_Connection_Up_TS);
					valueText = dt.ToLocalTime ().DateTime.ToString ("g");
				}
				break;
			case 4:
				if (ActiveClient.Client.Last_Connection_Down_TS != 0) {
					DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds (ActiveClient.Client.Last_Connection_Down_TS);
					valueText = dt.ToLocalTime ().DateTime.ToString ("g");
				}
				break;
			default:
				// A title row beyond position 4 reaches this case but fails the test, so its value
				// cell stays blank.
				if (position>=Titles.Length) {
					// Tag rows are indexed from zero after the titles: with 5 titles, position 6
					// reads tag entry 1.
					string key = DeskCache.Pairing_Tag_Metadata[position-Titles.Length].Key;
					string display = DeskCache.Pairing_Tag_Metadata[position-Titles.Length].Display;
					primaryLabel.Text = display;

					// A pairing without tags, or without this key, shows an empty value.
					if (ActiveClient.Tags != null) {
						string tagValue;
						if (ActiveClient.Tags.TryGetValue (key, out tagValue)) {
							valueText = tagValue;
						} else {
							valueText = "";
						}
					}
				}
				break;
			}
			secondaryLabel.Text = valueText;

			return view;
		}
	}
}
