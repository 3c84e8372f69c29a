/*
 * Supplies the five tabs of the pager. Each page is a BaseFragment whose tab number equals the
 * page position, and BaseFragment turns that number into the real content. The adapter also keeps
 * the fragment for each position and the page currently shown, so other code can reach them.
 */
using Android.Support.V4.App;
using Android.Content;

namespace RemoteSupport.Droid
{
	public class TabPagerAdapter : FragmentPagerAdapter
	{

		string[] Titles = new string[]{ "Devices", "Support", "Pair", "Unpair", "Setup" };

		public TabPagerAdapter (FragmentManager fm) : base (fm)
		{
		}

		public override int Count {
			get { return Titles.Length; }
		}

		/// <summary>
		/// Called only when the fragment manager has no fragment for this page yet, so the position
		/// passed here becomes the BaseFragment's tab number.
		/// </summary>
		public override Fragment GetItem (int position)
		{
			BaseFragment frag = BaseFragment.NewInstance (position);
			return frag;
		}

		public override Java.Lang.Object InstantiateItem (Android.Views.ViewGroup container, int position)
		{
			// The base may return a fragment restored by the fragment manager without calling
			// GetItem, so references are captured here rather than in GetItem.
			var fragment = (Fragment)base.InstantiateItem (container, position);
			switch (position) {
			case 0:
				Frag0 = fragment;
				break;
			case 1:
				Frag1 = fragment;
				break;
			case 2:
				Frag2 = fragment;
				break;
			case 3:
				Frag3 = fragment;
				break;
			case 4:
				Frag4 = fragment;
				break;
			default:
				break;
			}
			return fragment;
		}

		public override Java.Lang.ICharSequence GetPageTitleFormatted (int position)
		{
			return new Java.Lang.String (Titles[position]);
		}

		public Fragment Frag0;
		public Fragment Frag1;
		public Fragment Frag2;
		public Fragment Frag3;
		public Fragment Frag4;

		private Fragment mCurrentFragment;

		public Fragment CurrentFragment()
		{
			return mCurrentFragment;
		}

		/// <summary>
		/// The pager calls this with the page it has made current, which keeps CurrentFragment in
		/// step with the visible tab.
		/// </summary>
		public override void SetPrimaryItem (Android.Views.ViewGroup container, int position, Java.Lang.Object @object)
		{
			if (CurrentFragment ()!=@object) {
				mCurrentFragment = (Fragment)@object;
			}
			base.SetPrimaryItem (container, position, @object);
		}
	}
}
