/*
 * Shows one tab's content by hosting a single child fragment inside a holder layout. NewInstance
 * stores the tab number in Arguments, and OnCreate reads it back. OnActivityCreated then turns
 * that number into one of five child fragments and tags the child with the same number.
 * PopToParentRequest is a flag another class can set, and it survives recreation through saved
 * state. When the flag is set, the next OnResume clears it and pops one entry off the child back
 * stack.
 */
using Android.OS;
using Android.Support.V4.App;
using Android.Runtime;
using Android.Views;

namespace RemoteSupport.Droid
{
	public class BaseFragment : Android.Support.V4.App.Fragment
	{
		private static string TabKey = "TabKey";
		static string POPREQUESTKEY = "POPREQUESTKEY";

		/// <summary>
		/// Read from Arguments in OnCreate, so the fragment must be built through NewInstance or
		/// Arguments is null when it is read.
		/// </summary>
		int TabID;

		public bool PopToParentRequest = false;

		public override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			if (savedInstanceState != null)
			{
				PopToParentRequest = savedInstanceState.GetBoolean (POPREQUESTKEY);
			}
			TabID = Arguments.GetInt (TabKey);
		}

		public override void OnResume ()
		{
			base.OnResume ();
			// The flag is cleared before popping, so a later resume does not pop a second time.
			if (PopToParentRequest) {
				PopToParentRequest = false;
				if (ChildFragmentManager.BackStackEntryCount >= 1) {
					ChildFragmentManager.PopBackStack ();
				}
			}
		}

		public override void OnSaveInstanceState (Bundle outState)
		{
			base.OnSaveInstanceState (outState);
			outState.PutBoolean (POPREQUESTKEY, PopToParentRequest);
		}

		public override void OnPause ()
		{
			base.OnPause ();

		}

		public override View OnCreateView (LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate (Resource.Layout.FragmentHolder, container, false);
		}

		public override void OnActivityCreated (Bundle savedInstanceState)
		{
			base.OnActivityCreated (savedInstanceState);
			// The child is tagged with the tab number, so after recreation the restored child is
			// found here and no duplicate is added.
			if (ChildFragmentManager.FindFragmentByTag (TabID.ToString ()) == null) {
				
				Android.Support.V4.App.Fragment newFragment = null;
				if (TabID == 0) {
					newFragment = DeviceFragment.NewInstance();
				} else if (TabID==1) {
					newFragment = SupportRequestFragment.NewInstance();
				} else if (TabID == 2) {
					newFragment = PairRequestFragment.NewInstance();
				} else if (TabID==3) {
					newFragment = UnpairRequestFragment.NewInstance();
				} else if (TabID==4) {
					newFragment = LoginFragment.NewInstance();
				}

				// A tab number outside 0 to 4 leaves the holder empty.
				if (newFragment != null) {
					FragmentTransaction ft = ChildFragmentManager.BeginTransaction ();
					ft.Add (Resource.Id.detailsFragmentLayout, newFragment, TabID.ToString ()); 
					ft.Commit ();
				}
			}
		}

		public static BaseFragment NewInstance(int i)
		{
			var frag = new BaseFragment ();
			var args = new Bundle ();
			args.PutInt (TabKey, i);
			frag.Arguments = args;
			return frag;
		}


	}


}
