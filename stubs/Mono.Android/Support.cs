// Stand-in of the Xamarin.Android.Support v4, v7 RecyclerView and Design packages (not the real
// libraries): support fragments, ViewPager, RecyclerView and TabLayout, run by the device stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidDevice;

namespace Android.Support.V4.App
{
	using View = Android.Views.View;

	public class FragmentActivity : Activity
	{
		public FragmentManager SupportFragmentManager => new FragmentManager(SupportFm);

		public override void OnBackPressed()
		{
			if (SupportFm.BackStack.Count > 0) SupportFm.PopLater(); else base.OnBackPressed();
		}
	}

	public class Fragment : Java.Lang.Object, IFrag
	{
		internal readonly FragCore Core = new FragCore();
		FragCore IFrag.Core => Core;

		public FragmentActivity Activity => (FragmentActivity)Core.Activity;
		public Bundle Arguments { get; set; }
		public FragmentManager ChildFragmentManager => Core.Child != null ? new FragmentManager(Core.Child) : throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " has not been attached yet.");
		public FragmentActivity RequireActivity() { return Activity ?? throw new Java.Lang.IllegalStateException("Fragment " + GetType().Name + " not attached to an activity."); }

		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnResume() { }
		public virtual void OnPause() { }
		public virtual void OnDestroy() { }
		public virtual void OnSaveInstanceState(Bundle outState) { }

		internal virtual View CreateViewHook(LayoutInflater i, ViewGroup c, Bundle b) { return OnCreateView(i, c, b); }
		internal virtual void ViewCreatedHook(View v, Bundle b) { OnViewCreated(v, b); }
		internal virtual void ResumeHook() { OnResume(); }
		internal virtual void DestroyViewHook() { }

		void IFrag.Create(Bundle b) { OnCreate(b); }
		View IFrag.CreateView(LayoutInflater i, ViewGroup c, Bundle b) { return CreateViewHook(i, c, b); }
		void IFrag.ViewCreated(View v, Bundle b) { ViewCreatedHook(v, b); }
		void IFrag.ActivityCreated(Bundle b) { OnActivityCreated(b); }
		void IFrag.Resume() { ResumeHook(); }
		void IFrag.Pause() { OnPause(); }
		void IFrag.DestroyView() { DestroyViewHook(); }
		void IFrag.Destroy() { OnDestroy(); }
		void IFrag.Save(Bundle b) { OnSaveInstanceState(b); }
	}

	/// <summary>Uses the ListView @android:id/list of its own layout, or a plain ListView.</summary>
	public class ListFragment : Fragment
	{
		ListView list;
		BaseAdapter adapter;

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return new ListView(inflater.Context) { Id = Android.Resource.Id.List };
		}

		public ListView ListView { get { Ensure(); return list; } }

		public BaseAdapter ListAdapter
		{
			get { return adapter; }
			set { adapter = value; list?.SetAdapter(value); }
		}

		public virtual void OnListItemClick(ListView l, View v, int position, long id) { }

		void Ensure()
		{
			if (list != null) return;
			var root = Core.View ?? throw new Java.Lang.IllegalStateException("Content view not yet created");
			list = root as ListView ?? root.FindViewById(Android.Resource.Id.List) as ListView
				?? throw new Java.Lang.IllegalStateException("Your content must have a ListView whose id attribute is 'android.R.id.list'");
			var l = list;
			l.ItemClicked = (pos, v) => OnListItemClick(l, v, pos, adapter?.GetItemId(pos) ?? pos);
			if (adapter != null) l.SetAdapter(adapter);
		}

		internal override void ViewCreatedHook(View v, Bundle b) { Ensure(); base.ViewCreatedHook(v, b); }
		internal override void DestroyViewHook() { list = null; }
	}

	/// <summary>Shows OnCreateDialog's dialog while resumed; dismissing the dialog removes the fragment.</summary>
	public class DialogFragment : Fragment
	{
		bool dismissed;
		public Dialog Dialog { get; private set; }
		public virtual Dialog OnCreateDialog(Bundle savedInstanceState) { return new Dialog(Activity); }

		public void Show(FragmentManager manager, string tag)
		{
			dismissed = false;
			new FragmentTransaction(manager.M).AddNoView(this, tag).Commit();
		}

		public void Dismiss()
		{
			if (dismissed) return;
			dismissed = true;
			Dialog?.Dismiss();
			Core.Host?.RemoveNow(this);
		}

		internal override View CreateViewHook(LayoutInflater i, ViewGroup c, Bundle b)
		{
			Dialog = OnCreateDialog(b);
			Dialog.Dismissed = Dismiss;
			return OnCreateView(i, null, b);
		}

		internal override void ResumeHook() { base.ResumeHook(); if (!dismissed) Dialog?.Show(); }

		internal override void DestroyViewHook()
		{
			if (Dialog == null) return;
			Dialog.Dismissed = null;
			Dialog.Dismiss();
		}
	}

	public class FragmentManager : Java.Lang.Object
	{
		internal readonly FragMgr M;
		internal FragmentManager(FragMgr m) { M = m; }
		public FragmentTransaction BeginTransaction() { return new FragmentTransaction(M); }
		public Fragment FindFragmentByTag(string tag) { return M.Find(tag) as Fragment; }
		public int BackStackEntryCount => M.BackStack.Count;
		public void PopBackStack() { M.PopLater(); }
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		internal readonly Txn T;
		internal FragmentTransaction(FragMgr m) { T = new Txn(m); }
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { T.Op('a', containerViewId, fragment, tag); return this; }
		internal FragmentTransaction AddNoView(Fragment fragment, string tag) { T.Op('a', 0, fragment, tag); return this; }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment) { return Replace(containerViewId, fragment, null); }
		public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag) { T.Op('r', containerViewId, fragment, tag); return this; }
		/// <summary>
		/// The name is ignored in this stub; Android records it on the back stack entry so
		/// PopBackStack can pop back to that name.
		/// </summary>
		public FragmentTransaction AddToBackStack(string name) { T.Back = true; return this; }
		public int Commit() { return T.Commit(); }
	}

	/// <summary>Tags each page "android:switcher:&lt;pager id&gt;:&lt;position&gt;" and reuses a page found under it.</summary>
	public abstract class FragmentPagerAdapter : Android.Support.V4.View.PagerAdapter
	{
		readonly FragmentManager fm;
		Txn pending;
		public FragmentPagerAdapter(FragmentManager fm) { this.fm = fm; }
		public abstract Fragment GetItem(int position);

		public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
		{
			var name = "android:switcher:" + container.Id + ":" + position;
			var f = fm.M.Find(name) as Fragment;
			if (f == null) {
				f = GetItem(position);
				(pending ?? (pending = new Txn(fm.M))).Op('a', container.Id, f, name);
			}
			return f;
		}

		/// <summary>
		/// Empty here; Android's FragmentPagerAdapter marks the given fragment as the visible one,
		/// setting its menu visibility and user-visible hint.
		/// </summary>
		public override void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }
		public override void FinishUpdate(ViewGroup container) { pending?.Run(); pending = null; }
		internal override View PageView(Java.Lang.Object page) { return (page as Fragment)?.Core.View; }
	}
}

namespace Android.Support.V4.View
{
	using Android.Views;

	public abstract class PagerAdapter : Java.Lang.Object
	{
		public abstract int Count { get; }
		public virtual Java.Lang.Object InstantiateItem(ViewGroup container, int position) { throw new NotSupportedException("Required method InstantiateItem was not overridden"); }
		public virtual void SetPrimaryItem(ViewGroup container, int position, Java.Lang.Object @object) { }
		public virtual void FinishUpdate(ViewGroup container) { }
		public virtual Java.Lang.ICharSequence GetPageTitleFormatted(int position) { return null; }
		internal virtual View PageView(Java.Lang.Object page) { return page as View; }
	}

	/// <summary>Instantiates every page at its first layout and shows the current one.</summary>
	public class ViewPager : ViewGroup
	{
		PagerAdapter adapter;
		readonly Dictionary<int, Java.Lang.Object> pages = new Dictionary<int, Java.Lang.Object>();
		internal int CurrentItem;

		public ViewPager(Context context) : base(context) { }
		public event EventHandler<PageSelectedEventArgs> PageSelected;

		public PagerAdapter Adapter
		{
			get { return adapter; }
			set { adapter = value; pages.Clear(); CurrentItem = 0; Context.Phone.Post(Populate); }
		}

		internal void RestoreItem(int item) { CurrentItem = item; }

		void Populate()
		{
			if (adapter == null) return;
			for (int i = 0; i < adapter.Count; i++) if (!pages.ContainsKey(i)) pages[i] = adapter.InstantiateItem(this, i);
			if (pages.TryGetValue(CurrentItem, out var page)) adapter.SetPrimaryItem(this, CurrentItem, page);
			adapter.FinishUpdate(this);
		}

		internal void Select(int item)
		{
			if (adapter == null || item < 0 || item >= adapter.Count || item == CurrentItem) return;
			CurrentItem = item;
			PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
			Populate();
		}

		internal override IEnumerable<View> Kids
		{
			get
			{
				var v = adapter != null && pages.TryGetValue(CurrentItem, out var page) ? adapter.PageView(page) : null;
				return v == null ? Enumerable.Empty<View>() : new[] { v };
			}
		}

		public class PageSelectedEventArgs : EventArgs
		{
			public PageSelectedEventArgs(int position) { Position = position; }
			public int Position { get; }
		}
	}
}

namespace Android.Support.V7.Widget
{
	using Android.Views;

	/// <summary>Binds a holder for every item; row N stands at y = 100 N (nothing scrolls).</summary>
	public class RecyclerView : ViewGroup
	{
		Adapter adapter;
		LayoutManager manager;
		internal readonly List<ViewHolder> Holders = new List<ViewHolder>();
		internal bool Dirty;

		public RecyclerView(Context context) : base(context) { }
		public bool HasFixedSize { get; set; }
		public void SetLayoutManager(LayoutManager layout) { manager = layout; layout.Owner = this; }
		public LayoutManager GetLayoutManager() { return manager; }
		public Adapter GetAdapter() { return adapter; }

		public void SetAdapter(Adapter a)
		{
			adapter?.Views.Remove(this);
			adapter = a;
			a?.Views.Add(this);
			Holders.Clear();
			Dirty = true;
		}

		public View FindChildViewUnder(float x, float y)
		{
			var rows = Rows;
			int i = (int)Math.Floor(y / 100);
			return i >= 0 && i < rows.Count ? rows[i] : null;
		}

		public int GetChildAdapterPosition(View child) { return child == null ? -1 : Holders.FindIndex(h => h.ItemView == child); }
		/// <summary>
		/// Does nothing in this stub; Android scrolls the list so the position is shown.
		/// </summary>
		public void ScrollToPosition(int position) { }

		internal List<View> Rows
		{
			get
			{
				if (Dirty) {
					Dirty = false;
					int n = adapter?.ItemCount ?? 0;
					if (Holders.Count > n) Holders.RemoveRange(n, Holders.Count - n);
					for (int i = 0; i < n; i++) {
						if (i == Holders.Count) Holders.Add(adapter.OnCreateViewHolder(this, 0));
						adapter.OnBindViewHolder(Holders[i], i);
					}
				}
				return Holders.Select(h => h.ItemView).ToList();
			}
		}

		internal override IEnumerable<View> Kids => Rows;

		public abstract class Adapter : Java.Lang.Object
		{
			internal readonly List<RecyclerView> Views = new List<RecyclerView>();
			public abstract int ItemCount { get; }
			public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);
			public abstract void OnBindViewHolder(ViewHolder holder, int position);
			public void NotifyDataSetChanged() { foreach (var v in Views) v.Dirty = true; }

			/// <summary>The row's view moves with its item, without a new bind.</summary>
			public void NotifyItemMoved(int fromPosition, int toPosition)
			{
				foreach (var v in Views) {
					if (v.Dirty || fromPosition >= v.Holders.Count || toPosition >= v.Holders.Count) continue;
					var h = v.Holders[fromPosition];
					v.Holders.RemoveAt(fromPosition);
					v.Holders.Insert(toPosition, h);
				}
			}
		}

		public abstract class ViewHolder : Java.Lang.Object
		{
			public ViewHolder(View itemView) { ItemView = itemView; }
			public View ItemView { get; }
		}

		public abstract class LayoutManager : Java.Lang.Object { internal RecyclerView Owner; }
	}

	public class LinearLayoutManager : RecyclerView.LayoutManager
	{
		public const int Vertical = 1;
		/// <summary>
		/// Orientation and reverseLayout are ignored here; Android lays rows out in the given
		/// direction and order.
		/// </summary>
		public LinearLayoutManager(Context context, int orientation, bool reverseLayout) { }
		/// <summary>
		/// Returns 0 whenever any holder exists, since this stub treats every row as visible;
		/// Android gives the first row that is fully on screen.
		/// </summary>
		public int FindFirstCompletelyVisibleItemPosition() { return Owner != null && Owner.Holders.Count > 0 ? 0 : -1; }
		/// <summary>
		/// Every bound row counts as visible here, so this is the last holder's index, or -1 with
		/// none; Android counts only rows on screen.
		/// </summary>
		public int FindLastVisibleItemPosition() { return (Owner?.Holders.Count ?? 0) - 1; }
		/// <summary>
		/// Does nothing in this stub; Android scrolls to the position with the given offset.
		/// </summary>
		public void ScrollToPositionWithOffset(int position, int offset) { }
	}
}

namespace Android.Support.Design.Widget
{
	using Android.Support.V4.View;
	using Android.Views;

	public class TabLayout : ViewGroup
	{
		readonly List<Tab> tabs = new List<Tab>();
		internal ViewPager Pager;

		public TabLayout(Context context) : base(context) { }
		public int TabCount => tabs.Count;
		public Tab GetTabAt(int index) { return index >= 0 && index < tabs.Count ? tabs[index] : null; }
		internal IReadOnlyList<Tab> Tabs => tabs;

		public void SetupWithViewPager(ViewPager viewPager)
		{
			Pager = viewPager;
			tabs.Clear();
			// Tabs are read from the adapter once, at this call, and a missing adapter leaves
			// none; Android's TabLayout also follows later adapter changes and keeps the selected
			// tab in step with the pager.
			for (int i = 0; i < (viewPager.Adapter?.Count ?? 0); i++) tabs.Add(new Tab(this, viewPager.Adapter.GetPageTitleFormatted(i)?.ToString()));
		}

		public sealed class Tab : Java.Lang.Object
		{
			readonly TabLayout parent;
			internal readonly string Text;
			internal string Icon;
			internal Tab(TabLayout parent, string text) { this.parent = parent; Text = text; }
			public View CustomView { get; private set; }
			public Tab SetIcon(int resId) { Icon = parent.Context.Phone.Res.ImageName(resId); return this; }
			public Tab SetCustomView(int layoutResId) { CustomView = parent.Context.Phone.Res.Inflate(parent.Context, layoutResId); return this; }
		}
	}
}
