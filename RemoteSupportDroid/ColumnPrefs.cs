/*
 * Lets the user reorder a site's metadata fields by long-press dragging rows in a list, then
 * stores the chosen column order. The activity reads the preference JSON, the field JSON and the
 * site UUID from its intent and hosts a fragment built from those strings. When Back is pressed,
 * the activity asks the fragment to save and then finishes with an Ok result. The fragment
 * deserializes the JSON, builds the adapter and handles drag events by moving items in the
 * adapter's list. The adapter keeps the ordered field list and turns it back into a MetaPref that
 * maps each display position to a field index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using Newtonsoft.Json;
using SiteLinkPCL;
using Android.Support.V7.Widget;

namespace RemoteSupport.Droid
{
	[Activity(Label = "Select Fields")]
	public class ColumnPrefsActivity : Android.App.Activity
	{

		string MetaPrefsJSON;
		string MetaFieldsJSON;
		string SiteUUID;
		/// <summary>
		/// Fixed tag used to look up the hosted fragment again after the activity is recreated.
		/// </summary>
		static String Tag = "ColumnPrefsFragmentTag";

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			MetaFieldsJSON = this.Intent.GetStringExtra(MainActivity.METAFIELDS_KEY);
			MetaPrefsJSON = this.Intent.GetStringExtra(MainActivity.COLUMNPREFS_KEY);
			SiteUUID = Intent.GetStringExtra(MainActivity.UUID_KEY);
			SetContentView(Resource.Layout.activity_tagfragment);

			// After a configuration change the FragmentManager restores the earlier fragment under
			// Tag, so a new one is created and added only when none is found; otherwise a second
			// fragment would be stacked into tagArea.
			ColumnPrefsFragment columnPrefsFragment = (ColumnPrefsFragment)FragmentManager.FindFragmentByTag(Tag);
			if (columnPrefsFragment == null)
			{
				columnPrefsFragment = ColumnPrefsFragment.NewInstance(MetaPrefsJSON, MetaFieldsJSON);

				var fragmentTransaction = FragmentManager.BeginTransaction();
				fragmentTransaction.Add(Resource.Id.tagArea, columnPrefsFragment, Tag);
				fragmentTransaction.Commit();
			}
			// The hint shows only on first creation, not again after rotation.
			if (savedInstanceState == null)
			{
				Android.Widget.Toast.MakeText(this.ApplicationContext, "Press + hold and move important fields to the top", Android.Widget.ToastLength.Short).Show();
			}
		}

		public override void OnBackPressed()
		{
			ColumnPrefsFragment columnPrefsFragment = (ColumnPrefsFragment)FragmentManager.FindFragmentByTag(Tag);
			// Saving needs both the fragment and a site UUID; without either, nothing is written
			// and no Ok result is set before the activity closes.
			if (columnPrefsFragment != null && SiteUUID != null)
			{
				columnPrefsFragment.SavePrefs(SiteUUID);
				SetResult(Android.App.Result.Ok);
			}
			base.OnBackPressed();
		}
	}

	public class ColumnPrefsFragment : Android.App.Fragment
    {
		private RecyclerView recyclerView;
		private ColumnPrefsAdapter adapter;
		/// <summary>
		/// Adapter positions of the dragged row and of the row under the pointer; -1 means no
		/// position, which is what RecyclerView reports for no match.
		/// </summary>
		private int _currentFieldPosition = -1;
		private int _newFieldPosition = -1;

		MetaPref ColumnPrefs;
		MetaDataBaseInterJSON MetaFields;

		static String PREFS_KEY = "PREFS_KEY";

		/// <summary>
		/// Builds a MetaPref from the adapter's current order, turns it into JSON for the given
		/// site, merges that into the desk preference JSON already held by Prefs, and writes the
		/// merged result back. The adapter must already exist, so this works only after
		/// OnViewCreated has run.
		/// </summary>
		public void SavePrefs(String siteUUID)
		{
			MetaPref computedPrefs = adapter.ComputePrefs();
			String prefsJSON = computedPrefs.GeneratePrefsJSON(siteUUID);

			Prefs prefs = new Prefs(this.Activity);

			String deskJSON = prefs.GetDeskPrefJSON();
			String newDeskJSON = JsonUtil.MergeJSON<DeskPrefsRoot>(deskJSON, prefsJSON);
			prefs.SaveDeskPrefJSON(newDeskJSON);
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			return inflater.Inflate(Resource.Layout.listfragment_columnprefs, container, false);
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
		}

		public override void OnViewCreated(View view, Bundle savedInstanceState)
		{
			base.OnViewCreated(view, savedInstanceState);

			recyclerView = view.FindViewById<RecyclerView>(Resource.Id.recycler_view);
			recyclerView.HasFixedSize = true;
			recyclerView.SetLayoutManager(new LinearLayoutManager(this.Activity, LinearLayoutManager.Vertical, false));

			recyclerView.Drag += OnDragInsideRecyclerView;

			// Saved instance state, when present, replaces the arguments, so a reordering made
			// before rotation is kept. ColumnPrefs stays null when neither source has JSON.
			string metaPrefJSON = Arguments.GetString(MainActivity.COLUMNPREFS_KEY);
			if(savedInstanceState != null)
			{
				metaPrefJSON = savedInstanceState.GetString(PREFS_KEY);
			}
			if (metaPrefJSON != null)
			{
				ColumnPrefs = JsonConvert.DeserializeObject<MetaPref>(metaPrefJSON);
			}

			string metaFieldsJSON = Arguments.GetString(MainActivity.METAFIELDS_KEY);
			if(metaFieldsJSON != null)
			{
				MetaFields = JsonConvert.DeserializeObject<MetaDataBaseInterJSON>(metaFieldsJSON);
			}


			// The adapter is built even when ColumnPrefs is null; in that case it falls back to
			// the fields' own order.
			adapter = new ColumnPrefsAdapter(this.Activity, ColumnPrefs, MetaFields);
			recyclerView.SetAdapter(adapter);
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			// Stores the current dragged order, not the original arguments, so OnViewCreated can
			// rebuild the same list.
			MetaPref prefs = adapter.ComputePrefs();

			outState.PutString(PREFS_KEY, JsonConvert.SerializeObject(prefs));
		}

		/// <summary>
		/// The row view given as local state to StartDrag in the adapter's OnLongClick comes back
		/// in LocalState. Its adapter position is read again on every event because each move
		/// shifts it.
		/// </summary>
		private void OnDragInsideRecyclerView(object sender, View.DragEventArgs e)
		{
			var evt = e.Event;
			var fieldView = (View)evt.LocalState;
			var fieldsRecyclerView = (RecyclerView)sender;

			_currentFieldPosition = fieldsRecyclerView.GetChildAdapterPosition(fieldView);

			switch (evt.Action)
			{
				case DragAction.Location:
					var viewAtPosition = fieldsRecyclerView.FindChildViewUnder(evt.GetX(), evt.GetY());
					_newFieldPosition = fieldsRecyclerView.GetChildAdapterPosition(viewAtPosition);
					if (_newFieldPosition != -1)
					{
						var layoutManager = (LinearLayoutManager)this.recyclerView.GetLayoutManager();
						var firstVisiblePosition = layoutManager.FindFirstCompletelyVisibleItemPosition();
						var lastVisiblePosition = layoutManager.FindLastVisibleItemPosition();
						// Pointer over the last visible row or below scrolls down one row, and
						// over the first completely visible row or above scrolls up one row.
						// Example: first completely visible 3, last visible 9, pointer over row 9,
						// so row 4 is scrolled to the top.
						if (_newFieldPosition >= lastVisiblePosition)
						{
							layoutManager.ScrollToPositionWithOffset(firstVisiblePosition + 1, 0);
						}
						else if (_newFieldPosition <= firstVisiblePosition)
						{
							layoutManager.ScrollToPositionWithOffset(firstVisiblePosition - 1, 0);
						}

						// Moves the dragged item to the hovered position on each Location event,
						// so the list reorders live while dragging.
						if (_currentFieldPosition != -1)
						{
							adapter.SwapItems(_currentFieldPosition, _newFieldPosition);
						}
					}

					e.Handled = true;
					break;
				// Makes the row visible again after OnLongClick hid it. The full refresh rebinds
				// every row so the position-based text colours match the new order.
				case DragAction.Ended:
					fieldView.Visibility = ViewStates.Visible;
					this.recyclerView.GetAdapter().NotifyDataSetChanged();
					if (_newFieldPosition != -1)
					{
						this.recyclerView.ScrollToPosition(_newFieldPosition);
						_newFieldPosition = -1;
					}
					else
					{
						this.recyclerView.ScrollToPosition(0);
					}
					e.Handled = true;
					break;
				default:
					break;
			}
		}

        /// <summary>
        /// Passing the JSON through Arguments lets the framework recreate the fragment with the
        /// same data.
        /// </summary>
        public static ColumnPrefsFragment NewInstance(string metaPrefJSON, string metaFieldsJSON)
        {
			var f = new ColumnPrefsFragment { Arguments = new Bundle() };
			f.Arguments.PutString(MainActivity.COLUMNPREFS_KEY, metaPrefJSON);
			f.Arguments.PutString(MainActivity.METAFIELDS_KEY, metaFieldsJSON);
			return f;
		}
    }


	/// <summary>
	/// Holds the single text cell of a field row.
	/// </summary>
	public class ItemViewHolder : RecyclerView.ViewHolder
	{
		public TextView Title { get; private set; }

		public ItemViewHolder(View itemView) : base(itemView)
		{
			Title = itemView.FindViewById<TextView>(Resource.Id.text_cell);
		}
	}


	/// <summary>
	/// ManipulatedFields is the on-screen order of fields, and LastTouch is the last touch point
	/// inside a row, read by the drag shadow.
	/// </summary>
	public class ColumnPrefsAdapter : RecyclerView.Adapter, View.IOnLongClickListener, View.IOnTouchListener
	{

		private Android.Graphics.Point LastTouch;
		private IList<MetaData> ManipulatedFields;
		private MetaDataBase MetaFields;
		private MetaPref MetaPrefs;

		public ColumnPrefsAdapter(Android.App.Activity activity, MetaPref metaPrefs, MetaDataBase metaFields) : base()
		{
			MetaPrefs = metaPrefs;
			MetaFields = metaFields;
			ManipulatedFields = new List<MetaData>();

			// Without preferences, or when they don't validate against the fields, the fields are
			// shown in their given order. Otherwise each position i takes the field index the
			// preferences assign to it, falling back to i. Example: three fields and a mapping of
			// positions 0, 1, 2 to indices 2, 0, 1 give the list F2, F0, F1.
			bool isValid = MetaPrefs != null && MetaPrefs.IsValidAgainst(MetaFields);
			if (!isValid)
			{
				for (int i = 0; i < MetaFields.Count(); i++)
				{
					ManipulatedFields.Add(MetaFields.GetMeta(i));
				}
			} else
			{
				for (int i = 0; i < MetaFields.Count(); i++)
				{
					int metaDataIndex;
					if (MetaPrefs.GetColumnMetaIndex(i, out metaDataIndex))
					{
						ManipulatedFields.Add(MetaFields.GetMeta(metaDataIndex));
					} else
					{
						ManipulatedFields.Add(MetaFields.GetMeta(i));
					}
				}
			}

		}

		/// <summary>
		/// Inverse of the constructor: each position records the index of its field in MetaFields.
		/// Continuing the example, F2, F0, F1 gives positions 0, 1, 2 the indices 2, 0, 1.
		/// </summary>
		public MetaPref ComputePrefs()
		{
			MetaPref newPrefs = new MetaPref(MetaFields);
			for (int i = 0; i < ManipulatedFields.Count; i++)
			{
				var metaData = ManipulatedFields[i];
				int metaDataIndexInAllFields = MetaFields.IndexOf(metaData);
				newPrefs.SetColumnMetaIndex(i, metaDataIndexInAllFields);
			}
			return newPrefs;
		}

		/// <summary>
		/// Removes and reinserts rather than exchanging, so the items in between shift by one.
		/// Example: A, B, C, D with 0 to 2 becomes B, C, A, D.
		/// </summary>
		public void SwapItems(int fromPosition, int toPosition)
		{
			var item = ManipulatedFields[fromPosition];
			ManipulatedFields.RemoveAt(fromPosition);
			ManipulatedFields.Insert(toPosition, item);
			NotifyItemMoved(fromPosition, toPosition);
		}


		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_singlelinetext, parent, false);


			// The adapter itself handles long click and touch for every row.
			view.SetOnLongClickListener(this);
			view.SetOnTouchListener(this);

			return new ItemViewHolder(view);
		}

		/// <summary>
		/// Returning false leaves the touch unconsumed, so the long click that starts the drag
		/// still fires.
		/// </summary>
		public bool OnTouch(View view, MotionEvent e)
		{
			//This is a bad kludge that is necesary because storing the UIDragShadowBuild didn't work
			this.LastTouch = new Android.Graphics.Point((int)(e.GetX()), (int)(e.GetY()));
			return false;
		}


		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			var colInfo = this.ManipulatedFields[position].Description;
			var myHolder = holder as ItemViewHolder;
			myHolder.Title.Text = colInfo;
			// The first two positions are drawn white and the rest gray; since the colour depends
			// on position, moved rows need the rebind done when the drag ends.
			if (position == 0 || position == 1)
			{
				myHolder.Title.SetTextColor(Android.Graphics.Color.White);
			} else
			{
				myHolder.Title.SetTextColor(Android.Graphics.Color.Gray);
			}
		}

		public override int ItemCount
		{
			get
			{
				return ManipulatedFields.Count;
			}
		}

		/// <summary>
		/// Starts a drag with empty clip data and the row view as local state, using
		/// StartDragAndDrop on API 24 and later and StartDrag before that. The row is hidden so
		/// only the shadow shows, and true consumes the long click.
		/// </summary>
		public bool OnLongClick(View view)
		{
			ClipData data = Android.Content.ClipData.NewPlainText("", "");
			View.DragShadowBuilder shadowBuilder = new CustomDragShadowBuilder(view, this);

			if (Build.VERSION.SdkInt >= BuildVersionCodes.N)
			{
				view.StartDragAndDrop(data, shadowBuilder, view, 0);
			}
			else
			{
				view.StartDrag(data, shadowBuilder, view, 0);
			}

			view.Visibility = ViewStates.Invisible;
			return true;
		}

		public class CustomDragShadowBuilder : View.DragShadowBuilder
		{
			private View v;
			private ColumnPrefsAdapter Adapter;
			public CustomDragShadowBuilder(View v, ColumnPrefsAdapter adapter) : base(v)
			{
				this.v = v;
				Adapter = adapter;
			}

			/// <summary>
			/// The shadow has the row's size, and its touch point is placed where the finger
			/// touched the row. With no recorded touch the point is left to the base default.
			/// </summary>
			public override void OnProvideShadowMetrics(
				Android.Graphics.Point outShadowSize,
				Android.Graphics.Point outShadowTouchPoint)
			{
				outShadowSize.Set(v.Width, v.Height);
				if (Adapter.LastTouch != null)
				{
					outShadowTouchPoint.Set(Adapter.LastTouch.X, Adapter.LastTouch.Y);
				}
			}
		}
	}
}
