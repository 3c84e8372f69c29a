/*
 * Edits the tag values of one pairing. The activity passes pairing JSON and desk cache JSON to a
 * list fragment. The fragment's adapter shows one row for each tag key defined in the desk cache's
 * Pairing_Tag_Metadata, and each row has a label and an editable value. Edits write straight into
 * the adapter's Tags dictionary. Save raises DataPass, and the activity finishes Ok with the
 * pairing UUID and the tags as JSON.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Support.Design.Widget;
using System;
using SiteLinkPCL;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace RemoteSupport.Droid
{
	[Activity(Label = "Edit Tags")]
	public class TagActivity : FragmentActivity
	{
		/// <summary>
		/// Result handler for the fragment's Save; returns the pairing UUID and the serialized
		/// tags.
		/// </summary>
		void DidDataPass(string pairingUUID, Dictionary<string, string> tags)
		{
			Intent intent = new Intent();
			intent.PutExtra(MainActivity.UUID_KEY, pairingUUID);
			intent.PutExtra(MainActivity.TAG_KEY, JsonConvert.SerializeObject(tags));
			SetResult(Result.Ok, intent);
			Finish();
		}

		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			SetTitle(Resource.String.label_TagTitle);
			SetContentView(Resource.Layout.activity_tagfragment);

			String pairingJSON = Intent.GetStringExtra(MainActivity.PAIRINGS_KEY);
			String deskCacheJSON = Intent.GetStringExtra(MainActivity.DESKCACHE_KEY);

			var tagFragmentTag = "TagFragmentTag";
			// A restored fragment keeps no event handlers from the old activity instance, so the
			// handler is attached in both branches; without it Save would do nothing.
			TagFragment tagFragment = (TagFragment)SupportFragmentManager.FindFragmentByTag(tagFragmentTag);
			if (tagFragment == null)
			{
				tagFragment = TagFragment.NewInstance(pairingJSON, deskCacheJSON);
				tagFragment.DataPass += DidDataPass;
				var fragmentTransaction = SupportFragmentManager.BeginTransaction();
				fragmentTransaction.Add(Resource.Id.tagArea, tagFragment, tagFragmentTag);
				fragmentTransaction.Commit();
			}
			else
			{
				tagFragment.DataPass += DidDataPass;
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();
		}

		protected override void OnResume()
		{
			base.OnResume();
		}

		protected override void OnRestart()
		{
			base.OnRestart();
		}

		protected override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
		}

		public override void OnBackPressed()
		{
			base.OnBackPressed();
		}

	}



	public class TagFragment : Android.Support.V4.App.ListFragment
	{
		PairingValue Pairing;

		public delegate void DataPassHandler(String pairingUUID, Dictionary<string, string> tags);
		public event DataPassHandler DataPass;
		static String TAG_KEY = "TAG_KEY";

		// inflate the layout file displayed on this fragment
		public override Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			View view = inflater.Inflate(Resource.Layout.tagfragment, container, false);
			var saveButton = view.FindViewById<Button>(Resource.Id.Save_Button);
			saveButton.Text = "Save";
			saveButton.Click += delegate
			{
				// With no subscriber, Save does nothing.
				if (DataPass != null)
				{
					var adapter = (TagAdapter)this.ListAdapter;
					DataPass(Pairing.UUID, adapter.Tags);
				}

			};
			return view;
		}

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			string pairingJSON = Arguments.GetString(MainActivity.PAIRINGS_KEY);
			Pairing = JsonConvert.DeserializeObject<PairingValue>(pairingJSON);
		}

		public override void OnActivityCreated(Bundle savedInstanceState)
		{
			base.OnActivityCreated(savedInstanceState);
			string deskCacheJSON = Arguments.GetString(MainActivity.DESKCACHE_KEY);

			// Starts from an empty dictionary when the pairing has no tags, so the adapter never
			// gets a null Tags dictionary.
			if (Pairing.Tags == null)
			{
				Pairing.Tags = new Dictionary<string, string>();
			}

			String tagJSON = null;
			// Tags saved before recreation take priority over the pairing's original tags.
			if (savedInstanceState != null)
			{
				tagJSON = savedInstanceState.GetString(TAG_KEY);
			}
			if(tagJSON == null)
			{
				tagJSON = JsonConvert.SerializeObject(Pairing.Tags);
			}

			ListView.ChoiceMode = ChoiceMode.None;
			// The adapter needs a TagActivity host for its layout inflater.
			var adapter = new TagAdapter((TagActivity)this.Activity, tagJSON, deskCacheJSON);
			ListAdapter = adapter;
		}

		public override void OnSaveInstanceState(Bundle outState)
		{
			base.OnSaveInstanceState(outState);
			var adapter = (TagAdapter)this.ListAdapter;
			string tagJSON = JsonConvert.SerializeObject(adapter.Tags);
			outState.PutString(TAG_KEY, tagJSON);
		}

		public static TagFragment NewInstance(string pairingJSON, string deskCacheJSON)
		{
			var f = new TagFragment { Arguments = new Bundle() };
			f.Arguments.PutString(MainActivity.PAIRINGS_KEY, pairingJSON);
			f.Arguments.PutString(MainActivity.DESKCACHE_KEY, deskCacheJSON);
			return f;
		}
	}


	public class TagAdapter : BaseAdapter
	{
		/// <summary>
		/// PositionRef is reset on each bind, so the single text listener of a recycled row writes
		/// to the key of the row currently shown.
		/// </summary>
		private class ViewHolder : Java.Lang.Object
		{
			public TextView Label { get; set; }
			public EditText Edit { get; set; }
			public int PositionRef { get; set; }
		}

		IList<String> KeyArray;
		DeskInfo DeskCache;
		public Dictionary<String, String> Tags;
		private TagActivity _activity;

		public TagAdapter(TagActivity activity, String tagsJSON, String deskCacheJSON) : base()
		{
			_activity = activity;
			Tags = JsonConvert.DeserializeObject<Dictionary<String, String>>(tagsJSON);
			DeskCache = JsonConvert.DeserializeObject<DeskInfo>(deskCacheJSON);

			KeyArray = new List<String>();
			// Row order follows the order of the tag metadata, not the keys in Tags.
			foreach (SLMetaData meta in DeskCache.Pairing_Tag_Metadata)
			{
				KeyArray.Add(meta.Key);
			}
		}

		public override int Count
		{
			get {
				if(KeyArray == null)
				{
					return 0;
				}
				return KeyArray.Count; 
			}
		}

		public override Java.Lang.Object GetItem(int position)
		{
			// could wrap an item in a java object and return it
			return null;
		}

		public override long GetItemId(int position)
		{
			return position;
		}

		/// <summary>
		/// Returns the Display of the first metadata entry with the given key, or null when none
		/// matches.
		/// </summary>
		String FindMetaDisplay(String key)
		{
			String ans = null;
			foreach(SLMetaData meta in DeskCache.Pairing_Tag_Metadata)
			{
				if(meta.Key == key)
				{
					ans = meta.Display;
					break;
				}
			}
			return ans;
		}

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			ViewHolder holder = null;
			View view = convertView;

			if (view != null)
			{
				holder = view.Tag as ViewHolder;
			}
			

			// New or untagged views get a fresh holder, and the text listener is attached only
			// once per holder.
			if (holder == null)
			{

				holder = new ViewHolder();
				view = _activity.LayoutInflater.Inflate(Resource.Layout.listitem_tag, parent, false);
				holder.Label = view.FindViewById<TextView>(Resource.Id.tagLabel);
				holder.Edit = view.FindViewById<EditText>(Resource.Id.tagEdit);
				holder.Edit.AfterTextChanged += (object sender, Android.Text.AfterTextChangedEventArgs e) =>
				{
						var key = KeyArray[holder.PositionRef];
						Tags[key] = e.Editable.ToString();

				};
				view.Tag = holder;
			}

			// Set before Edit.Text is assigned below, because that assignment fires
			// AfterTextChanged, which writes the shown text into Tags under the key at
			// PositionRef.
			holder.PositionRef = position;


			var tagKey = KeyArray[position];
			var display = FindMetaDisplay(tagKey);
			if(display != null)
			{
				holder.Label.Text = display;
			} else
			{
				holder.Label.Text = "";
			}

			String tag = "";
			// TryGetValue leaves tag null when the key has no stored value.
			Tags.TryGetValue(tagKey, out tag);
			holder.Edit.Text = tag;
			return view;
		}
	}
}
