/*
 * Lets the user pick a desk and hands the choice back to the activity that started it. A JSON list
 * of sites arrives in the intent and goes to a DeskFragment. The fragment raises DataPass with the
 * chosen site identifier, and DidDataPass stores it in SelectedUUID. SelectedUUID is kept across
 * recreation under "SiteID". On back, it is returned as the "UUID" extra with Result.Ok.
 */
using System;

using Android.Support.V4.App;
using Android.OS;

using SiteLinkPCL;

namespace RemoteSupport.Droid
{
	using Android.App;
	[Activity (Label = "Desk")]			
	public class DeskActivity : FragmentActivity
	{

		string SelectedUUID;

		void DidDataPass(string UUID)
		{
			SelectedUUID = UUID;
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null) {
				SelectedUUID = savedInstanceState.GetString("SiteID");
			}

			SetTitle (Resource.String.desk_title);
			SetContentView (Resource.Layout.Layout1);
			string siteListJSON = Intent.GetStringExtra (MainActivity.JSON_KEY);
			string tag = "DeskFragmentTag";
			var deskFrag = (DeskFragment)SupportFragmentManager.FindFragmentByTag (tag);
			// Only the first creation adds the fragment; after recreation the fragment manager
			// restores it under the same tag.
			if (deskFrag == null) {

				DeskFragment deskFragNew = DeskFragment.NewInstance (siteListJSON);
				deskFragNew.DataPass += DidDataPass;
				Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction ();
				ft.Add (Resource.Id.TopLayout, deskFragNew, tag);
				ft.Commit ();
			} else {
				// A restored fragment is a new instance with no subscribers, so the handler has to
				// be attached again.
				deskFrag.DataPass += DidDataPass;
			}
		}

		protected override void OnPause ()
		{
			base.OnPause ();
		}

		protected override void OnStop ()
		{
			base.OnStop ();
		}

		protected override void OnDestroy ()
		{
			base.OnDestroy ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
		}

		protected override void OnRestart ()
		{
			base.OnRestart ();
		}

		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			if (SelectedUUID != null) {
				outState.PutString ("SiteID", SelectedUUID);
			}
		}

		public override void OnBackPressed ()
		{
			// If nothing was picked, no result is set and the caller gets the default result.
			if (SelectedUUID != null) {
				Android.Content.Intent intent = new Android.Content.Intent ();
				intent.PutExtra ("UUID", SelectedUUID);
				SetResult (Result.Ok, intent);
			}
			base.OnBackPressed ();
		}
	}
}
