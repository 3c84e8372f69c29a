/*
 * Lets the user pick an organization and hands the choice back to the activity that started it. A
 * JSON payload arrives in the intent and goes to an OrgFragment. The fragment raises DataPass with
 * the chosen identifier, and DidDataPass stores it in SelectedUUID. SelectedUUID is kept across
 * recreation under "AccountID". On back, it is returned as the "UUID" extra with Result.Ok.
 */
using System;

using Android.Support.V4.App;
using Android.OS;
using Android.App;

using SiteLinkPCL;

namespace RemoteSupport.Droid {
	[Activity (Label="Organization")]
	public class OrgActivity : FragmentActivity {
		string SelectedUUID;


		void DidDataPass(string UUID)
		{
			SelectedUUID = UUID;
		}

		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null)
			{
				SelectedUUID = savedInstanceState.GetString ("AccountID");
			}
			SetTitle (Resource.String.org_title);
			SetContentView (Resource.Layout.Layout1);
			string orgInfoJSON = Intent.GetStringExtra (MainActivity.JSON_KEY);
			string tag = "OrgFragmentTag";
			var orgFrag = (OrgFragment)SupportFragmentManager.FindFragmentByTag (tag);
			// Only the first creation adds the fragment; after recreation the fragment manager
			// restores it under the same tag.
			if (orgFrag == null) {

				OrgFragment orgFragNew = OrgFragment.NewInstance (orgInfoJSON);
				orgFragNew.DataPass += DidDataPass;
				Android.Support.V4.App.FragmentTransaction ft = SupportFragmentManager.BeginTransaction ();
				ft.Add (Resource.Id.TopLayout, orgFragNew, tag);
				ft.Commit ();
			} else {
				// A restored fragment is a new instance with no subscribers, so the handler has to
				// be attached again.
				orgFrag.DataPass += DidDataPass;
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
				outState.PutString ("AccountID", SelectedUUID);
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
