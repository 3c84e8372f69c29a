/*
 * Lists site names from a JSON array of SL2SiteInfo passed in Arguments. When a row is tapped, it
 * raises DataPass with that site's identifier. The hosting activity subscribes to DataPass. The
 * list uses single-choice mode, so only one row is shown as checked at a time.
 */
using Android.Runtime;
using Android.Support.V4.App;
using Android.OS;
using Android.Widget;
using Android.Views;
using Android.Content;
using System.Collections.Generic;

using SiteLinkPCL;
using Newtonsoft.Json;

namespace RemoteSupport.Droid
{
	public class DeskFragment : ListFragment
	{
		public delegate void DataPassHandler(string uuid);
		public event DataPassHandler DataPass;

		IList<SL2SiteInfo> SiteList;

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);

			IList<string> deskNames = new List<string>();
			Bundle args = Arguments;
			// Without arguments, SiteList stays null and the list is empty, so taps raise no
			// event.
			if (args != null) {
				string siteListJSON = args.GetString (MainActivity.JSON_KEY);
                SiteList = JsonConvert.DeserializeObject<List<SL2SiteInfo>>(siteListJSON);
				// deskNames keeps the order of SiteList, so list positions index straight into
				// SiteList.
				foreach (SL2SiteInfo site in SiteList) {
					deskNames.Add (site.SiteName);
				}
			}

			ListView.ChoiceMode = ChoiceMode.Single;

			ArrayAdapter<string> adapter = new ArrayAdapter<string> (Activity,
				Android.Resource.Layout.SimpleListItemChecked, deskNames);
			ListAdapter = adapter;
		}

		public override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
		}

		public override void OnListItemClick (ListView l, View v, int position, long id)
		{
			// A tap before anyone has subscribed is dropped rather than queued.
			if ((DataPass!=null) && (SiteList!=null)) {
				// For example, a tap on position 2 sends SiteList[2].SiteIdentifier.
				DataPass (SiteList [position].SiteIdentifier);
			}
			ShowDetails (position);
		}

		void ShowDetails (int pos)
		{
			System.Console.WriteLine (pos.ToString ());
		}


		public static DeskFragment NewInstance(string json)
		{
			var deskFrag = new DeskFragment ();
			Bundle args = new Bundle ();
			args.PutString (MainActivity.JSON_KEY, json);
			deskFrag.Arguments = args;
			return deskFrag;
		}


	}
}
