// Stand-in of Android as Xamarin binds it (not the real platform): Android.Views, its InputMethods
// and Android.Widget; a view tree the device stand-in lays out and shows as text.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Text;

namespace Android.Views
{
	public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }
	public enum DragAction { Started = 1, Location = 2, Drop = 3, Ended = 4, Entered = 5, Exited = 6 }
	public enum WindowFeatures { NoTitle = 1 }
	public enum LayerType { None = 0, Software = 1, Hardware = 2 }

	public class View : Java.Lang.Object
	{
		public const int NoId = -1;
		internal ViewGroup Parent;
		IOnLongClickListener longClick;
		IOnTouchListener touch;

		public View(Context context) { Context = context; }
		public Context Context { get; }
		public int Id { get; set; } = NoId;
		public ViewStates Visibility { get; set; }
		public bool Enabled { get; set; } = true;
		public Java.Lang.Object Tag { get; set; }
		/// <summary>
		/// Width and Height are fixed values here, whatever the content or parent; on Android they
		/// give the size from the last layout, which is 0 before any layout.
		/// </summary>
		public int Width => 1080;
		public int Height => 100;
		/// <summary>
		/// This is always null here, even for a view that is shown; on Android an attached view
		/// gives its window's token.
		/// </summary>
		public Java.Lang.Object WindowToken => null;
		public event EventHandler Click;
		public event EventHandler<DragEventArgs> Drag;

		public View FindViewById(int id) { return Find(id); }
		public T FindViewById<T>(int id) where T : View { return (T)Find(id); }
		public bool PerformClick() { Click?.Invoke(this, EventArgs.Empty); return Click != null; }
		public void ClearFocus() { }
		public void SetBackgroundColor(Color color) { }
		public void SetLayerType(LayerType layerType, object paint) { }
		public void SetOnLongClickListener(IOnLongClickListener l) { longClick = l; }
		public void SetOnTouchListener(IOnTouchListener l) { touch = l; }

		/// <summary>
		/// No drag runs here: only the local state is stored on the phone and true is always
		/// returned, and no Started or other drag events reach any view; Android starts a system
		/// drag and sends DragAction.Started to the views.
		/// </summary>
		public bool StartDragAndDrop(ClipData data, DragShadowBuilder shadowBuilder, Java.Lang.Object myLocalState, int flags)
		{
			shadowBuilder?.OnProvideShadowMetrics(new Point(), new Point());
			Context.Phone.DragState = myLocalState;
			return true;
		}

		[Obsolete("deprecated in API level 24: use StartDragAndDrop")]
		public bool StartDrag(ClipData data, DragShadowBuilder shadowBuilder, Java.Lang.Object myLocalState, int flags) { return StartDragAndDrop(data, shadowBuilder, myLocalState, flags); }

		internal virtual View Find(int id) { return Id == id ? this : null; }
		/// <summary>The children the screen shows (all of them for most groups).</summary>
		internal virtual IEnumerable<View> Kids => Enumerable.Empty<View>();
		internal bool Touch(MotionEvent e) { return touch != null && touch.OnTouch(this, e); }
		internal bool LongClick() { return longClick != null && longClick.OnLongClick(this); }
		internal bool FireDrag(DragEvent e) { var a = new DragEventArgs(true, e); Drag?.Invoke(this, a); return a.Handled; }

		internal static void Each(View v, Action<View> action)
		{
			action(v);
			if (v is ViewGroup g) foreach (var c in g.Children.ToList()) Each(c, action);
		}

		public class DragEventArgs : EventArgs
		{
			public DragEventArgs(bool handled, DragEvent e) { Handled = handled; Event = e; }
			public bool Handled { get; set; }
			public DragEvent Event { get; }
		}

		public class DragShadowBuilder : Java.Lang.Object
		{
			public DragShadowBuilder(View view) { }
			public virtual void OnProvideShadowMetrics(Point outShadowSize, Point outShadowTouchPoint) { }
		}

		public interface IOnLongClickListener : Android.Runtime.IJavaObject { bool OnLongClick(View v); }
		public interface IOnTouchListener : Android.Runtime.IJavaObject { bool OnTouch(View v, MotionEvent e); }
	}

	public abstract class ViewGroup : View
	{
		internal readonly List<View> Children = new List<View>();
		protected ViewGroup(Context context) : base(context) { }

		/// <summary>
		/// A child that already has a parent is moved here from its old group, where Android throws
		/// an IllegalStateException instead.
		/// </summary>
		public void AddView(View child)
		{
			child.Parent?.RemoveView(child);
			Children.Add(child);
			child.Parent = this;
		}

		public void RemoveView(View child) { if (Children.Remove(child)) child.Parent = null; }

		internal override View Find(int id)
		{
			if (Id == id) return this;
			foreach (var c in Children) { var f = c.Find(id); if (f != null) return f; }
			return null;
		}

		internal override IEnumerable<View> Kids => Children;
	}

	public sealed class DragEvent : Java.Lang.Object
	{
		readonly float x, y;
		internal DragEvent(DragAction action, float x, float y, Java.Lang.Object localState) { Action = action; this.x = x; this.y = y; LocalState = localState; }
		public DragAction Action { get; }
		public Java.Lang.Object LocalState { get; }
		public float GetX() { return x; }
		public float GetY() { return y; }
	}

	public sealed class MotionEvent : Java.Lang.Object
	{
		readonly float x, y;
		internal MotionEvent(float x, float y) { this.x = x; this.y = y; }
		public float GetX() { return x; }
		public float GetY() { return y; }
	}

	public class Window : Java.Lang.Object
	{
		internal Window() { }
		/// <summary>
		/// This always returns true with no check, where Android answers whether the feature is
		/// supported and throws once content has been added.
		/// </summary>
		public bool RequestFeature(WindowFeatures featureId) { return true; }
	}

	public class LayoutInflater : Java.Lang.Object
	{
		internal LayoutInflater(Context context) { Context = context; }
		public Context Context { get; }
		public static LayoutInflater From(Context context) { return new LayoutInflater(context); }
		public View Inflate(int resource, ViewGroup root) { return Inflate(resource, root, root != null); }

		public View Inflate(int resource, ViewGroup root, bool attachToRoot)
		{
			var v = Context.Phone.Res.Inflate(Context, resource);
			if (!attachToRoot || root == null) return v;
			root.AddView(v);
			return root;
		}
	}
}

namespace Android.Views.InputMethods
{
	public sealed class InputMethodManager : Java.Lang.Object
	{
		internal InputMethodManager() { }
		public bool HideSoftInputFromWindow(Java.Lang.Object windowToken, int flags) { return true; }
	}
}

namespace Android.Widget
{
	using Android.Views;

	public enum ToastLength { Short = 0, Long = 1 }
	public enum ChoiceMode { None = 0, Single = 1, Multiple = 2 }

	public class LinearLayout : ViewGroup { public LinearLayout(Context context) : base(context) { } }

	/// <summary>Shows only its last visible child (the one on top).</summary>
	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }
		internal override IEnumerable<View> Kids => Children.Where(c => c.Visibility == ViewStates.Visible).Reverse().Take(1);
	}

	public class Space : View { public Space(Context context) : base(context) { } }

	public class TextView : View
	{
		string text = "";
		public TextView(Context context) : base(context) { }
		public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;
		public void SetTextColor(Color color) { }

		/// <summary>Setting the text tells the AfterTextChanged listeners, as on the platform.</summary>
		public string Text
		{
			get { return text; }
			set { text = value ?? ""; AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Java.Lang.String(text))); }
		}
	}

	public class EditText : TextView { public EditText(Context context) : base(context) { } }
	public class Button : TextView { public Button(Context context) : base(context) { } }

	public class RadioButton : Button
	{
		internal bool Checked;
		public RadioButton(Context context) : base(context) { }
	}

	public class RadioGroup : LinearLayout
	{
		int checkedId = NoId;
		public RadioGroup(Context context) : base(context) { }
		public event EventHandler<CheckedChangeEventArgs> CheckedChange;

		public void Check(int id)
		{
			if (id == checkedId) return;
			checkedId = id;
			Each(this, v => { if (v is RadioButton r) r.Checked = r.Id == id; });
			CheckedChange?.Invoke(this, new CheckedChangeEventArgs(this, id));
		}

		public class CheckedChangeEventArgs : EventArgs
		{
			/// <summary>
			/// The group argument is dropped and the args have no Group property, unlike the
			/// Xamarin binding's args.
			/// </summary>
			public CheckedChangeEventArgs(RadioGroup group, int checkedId) { CheckedId = checkedId; }
			public int CheckedId { get; }
		}
	}

	public class ImageView : View
	{
		internal string Image;
		public ImageView(Context context) : base(context) { }
		public void SetImageResource(int resId) { Image = Context.Phone.Res.ImageName(resId); }
	}

	public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }

	public abstract class BaseAdapter : Java.Lang.Object
	{
		internal event Action Changed;
		public abstract int Count { get; }
		public abstract Java.Lang.Object GetItem(int position);
		public abstract long GetItemId(int position);
		public abstract View GetView(int position, View convertView, ViewGroup parent);
		public void NotifyDataSetChanged() { Changed?.Invoke(); }
	}

	public class ArrayAdapter<T> : BaseAdapter
	{
		readonly Context context;
		readonly IList<T> items;
		/// <summary>
		/// textViewResourceId is ignored here: each row is a bare TextView, where Android inflates
		/// that layout for the row.
		/// </summary>
		public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) { this.context = context; items = objects; }
		public override int Count => items.Count;
		/// <summary>
		/// This always gives null here, where Android returns the item at that position.
		/// </summary>
		public override Java.Lang.Object GetItem(int position) { return null; }
		public override long GetItemId(int position) { return position; }

		public override View GetView(int position, View convertView, ViewGroup parent)
		{
			var t = convertView as TextView ?? new TextView(context);
			t.Text = items[position]?.ToString();
			return t;
		}
	}

	/// <summary>Asks its adapter for every row; rows are laid out again after a data change.</summary>
	public class ListView : ViewGroup
	{
		BaseAdapter adapter;
		List<View> rows = new List<View>();
		bool dirty;
		int checkedPos = -1;
		internal Action<int, View> ItemClicked;

		public ListView(Context context) : base(context) { }
		public ChoiceMode ChoiceMode { get; set; }
		public int CheckedItemPosition => ChoiceMode == ChoiceMode.Single ? checkedPos : -1;
		public void SetItemChecked(int position, bool value) { if (value) checkedPos = position; else if (checkedPos == position) checkedPos = -1; }
		public void ClearChoices() { checkedPos = -1; }

		internal void SetAdapter(BaseAdapter a)
		{
			if (adapter != null) adapter.Changed -= Invalidate;
			adapter = a;
			if (a != null) a.Changed += Invalidate;
			checkedPos = -1;
			dirty = true;
		}

		void Invalidate() { dirty = true; }

		internal List<View> Rows
		{
			get
			{
				if (!dirty) return rows;
				dirty = false;
				var old = rows;
				rows = new List<View>();
				for (int i = 0; i < (adapter?.Count ?? 0); i++) rows.Add(adapter.GetView(i, i < old.Count ? old[i] : null, this));
				return rows;
			}
		}

		internal override IEnumerable<View> Kids => Rows;

		internal void Tap(int position)
		{
			if (ChoiceMode == ChoiceMode.Single) checkedPos = position;
			ItemClicked?.Invoke(position, Rows[position]);
		}
	}

	public class Toast : Java.Lang.Object
	{
		readonly Context context;
		readonly string text;
		Toast(Context context, string text) { this.context = context; this.text = text; }
		/// <summary>
		/// The duration is ignored here; Show only hands the text to the phone.
		/// </summary>
		public static Toast MakeText(Context context, string text, ToastLength duration) { return new Toast(context, text); }
		public void Show() { context.Phone.Toast(text); }
	}
}
