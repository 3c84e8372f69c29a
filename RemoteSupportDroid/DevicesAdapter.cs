/*
 * Turns MainActivity's pairings into device rows. Each pairing becomes one metadata record.
 * ColumnPrefs picks which fields go in the two text lines of a row, and a status dot shows whether
 * the device is connected. The constructor registers PairingsUpdated with the activity. On each
 * update it reloads the column preferences and rebuilds MetaList, and UpdateData tells the list to
 * redraw.
 */
using System;
using System.Collections.Generic;

using Android.Widget;

using SiteLinkPCL;

namespace RemoteSupport.Droid
{
	/// <summary>
	/// adapts pairing list to a list view of devices
	/// </summary>
	public class DevicesAdapter : BaseAdapter
	{

		public MetaPref ColumnPrefs;
		/// <summary>
		/// Null until the first UpdateData, and Count is 0 while it is null.
		/// </summary>
		IList<MetaDataBase> MetaList;
		MainActivity ActiveActivity;

		public DevicesAdapter(MainActivity activity)
		{
			ActiveActivity = activity;
			ActiveActivity.UpdatePairingHandler (PairingsUpdated);

			ColumnPrefs = ActiveActivity.ColumnPrefsForDevice ();
		}

		/// <summary>
		/// Column preferences are reread here as well, so a changed column choice takes effect when
		/// the next update arrives.
		/// </summary>
		void PairingsUpdated() 
		{
			ColumnPrefs = ActiveActivity.ColumnPrefsForDevice ();
			UpdateData ();
		}


		public void UpdateData ()
		{
			MetaList = PairingClientMetaData.ConvertPairingListToMetaList (ActiveActivity.Pairings, ActiveActivity.DeskCache);
			NotifyDataSetChanged ();
		}

		string MetaDataForRowAndField(int row, int field)
		{
			MetaData md = MetaList [row].GetMeta (field);
			// Missing data shows as an empty string.
			if (md.Data != null) {
				if (md.IsDate) {
					// A date field holds milliseconds since the Unix epoch as text: "1000" is one
					// second after the epoch, shown in local short date-time ("g") format.
					DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds (long.Parse (md.Data));
					return dt.ToLocalTime ().DateTime.ToString ("g");
				} else {
					return md.Data;
				}

			}
			return "";
		}


		public override int Count {
			get {
				if (MetaList == null)
					return 0;
				return MetaList.Count;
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
			var view = convertView ?? ActiveActivity.LayoutInflater.Inflate (Resource.Layout.ListRowDevices, parent, false);

			TextView primaryLabel = view.FindViewById<TextView> (Resource.Id.DeviceDetails_PrimaryLabel);
			TextView secondaryLabel = view.FindViewById<TextView> (Resource.Id.DeviceDetails_SecondaryLabel);
			int fieldKey;
			// Display column 0 picks the field for the top label and column 1 the field for the
			// bottom label.
			ColumnPrefs.GetColumnMetaIndex (0, out fieldKey);
			primaryLabel.Text = MetaDataForRowAndField (position, fieldKey);
			ColumnPrefs.GetColumnMetaIndex (1, out fieldKey);
			secondaryLabel.Text = MetaDataForRowAndField (position, fieldKey);

			ImageView img = view.FindViewById<ImageView> (Resource.Id.ListRowDevices_StatusImage);
			// The cast assumes every record from ConvertPairingListToMetaList is a
			// PairingClientMetaData.
			PairingClientMetaData pclientMd = (PairingClientMetaData)MetaList [position];
			if (pclientMd.IsConnected ()) {
				img.SetImageResource (Resource.Drawable.green_circle);
			} else {
				img.SetImageResource (Resource.Drawable.grey_circle);
			}

			return view;
		}
	}
}
