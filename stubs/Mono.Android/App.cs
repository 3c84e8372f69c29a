// Stand-in of Android as Xamarin binds it (not the real platform): Android.App (activities,
// dialogs, the intent service, platform fragments), run by the device stand-in (AndroidDevice.Phone).
using System;
using System.Collections.Generic;
using System.Reflection;
using Android.Content;
using Android.OS;
using Android.Views;
using AndroidDevice;

namespace Android.App
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ActivityAttribute : Attribute
	{
		public string Label { get; set; }
		public string Icon { get; set; }
		public bool MainLauncher { get; set; }
		public bool NoHistory { get; set; }
		public Android.Content.PM.LaunchMode LaunchMode { get; set; }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ServiceAttribute : Attribute { public bool Exported { get; set; } }

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class IntentFilterAttribute : Attribute
	{
		public IntentFilterAttribute(string[] actions) { Actions = actions; }
		public string[] Actions { get; }
	}

	public enum Result { Canceled = 0, FirstUser = 1, Ok = -1 }

	public class Activity : Context
	{
		internal const string FragmentsKey = "android:fragments", SupportFragmentsKey = "android:support:fragments", ViewsKey = "android:views";
		internal Activity Caller;
		internal int RequestCode = -1;
		internal Result ResultCode = Result.Canceled;
		internal Intent ResultData;
		internal View Content;
		internal readonly FragMgr Fm, SupportFm;
		string title;
		LayoutInflater inflater;

		public Activity()
		{
			Fm = new FragMgr(this, null);
			SupportFm = new FragMgr(this, null);
		}

		public Intent Intent { get; set; }
		public string Title
		{
			get { return title ?? GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? GetType().Name; }
			set { title = value; }
		}
		public void SetTitle(int titleId) { Title = GetString(titleId); }
		public bool IsFinishing { get; private set; }
		public bool IsDestroyed { get; private set; }
		public LayoutInflater LayoutInflater => inflater ?? (inflater = new LayoutInflater(this));
		/// <summary>
		/// Always null in this stub; Android gives the view that has focus, or null when none does.
		/// </summary>
		public View CurrentFocus => null;
		public Window Window { get; } = new Window();
		public FragmentManager FragmentManager => new FragmentManager(Fm);

		public void SetContentView(int layoutResID) { Content = Phone.Res.Inflate(this, layoutResID); }
		public void SetContentView(View view) { Content = view; }
		public View FindViewById(int id) { return Content?.FindViewById(id); }
		public T FindViewById<T>(int id) where T : View { return (T)FindViewById(id); }
		public void RunOnUiThread(Action action) { Phone.RunOnUi(action); }
		public void StartActivityForResult(Intent intent, int requestCode) { Phone.Post(() => Phone.Launch(intent, this, requestCode, null)); }
		public void SetResult(Result resultCode) { SetResult(resultCode, null); }
		public void SetResult(Result resultCode, Intent data) { ResultCode = resultCode; ResultData = data; }

		public void Finish()
		{
			if (IsFinishing) return;
			IsFinishing = true;
			Phone.Post(() => Phone.Finish(this));
		}

		protected virtual void OnCreate(Bundle savedInstanceState)
		{
			if (savedInstanceState?.Get(FragmentsKey) is SavedFragments s) Fm.Restore(s);
			if (savedInstanceState?.Get(SupportFragmentsKey) is SavedFragments t) SupportFm.Restore(t);
			Fm.Dispatch(1);
			SupportFm.Dispatch(1);
		}
		protected virtual void OnStart() { }
		protected virtual void OnRestart() { }
		protected virtual void OnResume() { }
		protected virtual void OnPause() { }
		protected virtual void OnStop() { }
		protected virtual void OnDestroy() { }
		protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

		/// <summary>Saves the fragments and which page each ViewPager shows (other views keep nothing).</summary>
		protected virtual void OnSaveInstanceState(Bundle outState)
		{
			outState.Put(FragmentsKey, Fm.Save());
			outState.Put(SupportFragmentsKey, SupportFm.Save());
			var pages = new Dictionary<int, int>();
			if (Content != null) View.Each(Content, v => { if (v is Android.Support.V4.View.ViewPager p && p.Id != View.NoId) pages[p.Id] = p.CurrentItem; });
			outState.Put(ViewsKey, pages);
		}

		public virtual void OnBackPressed()
		{
			if (Fm.BackStack.Count > 0) Fm.PopLater(); else Finish();
		}

		internal void PerformCreate(Bundle saved) { OnCreate(saved); }
		internal void PerformStart(Bundle saved)
		{
			OnStart();
			Fm.Dispatch(2);
			SupportFm.Dispatch(2);
			if (saved?.Get(ViewsKey) is Dictionary<int, int> pages)
				foreach (var kv in pages) if (FindViewById(kv.Key) is Android.Support.V4.View.ViewPager p) p.RestoreItem(kv.Value);
		}
		internal void PerformResume() { OnResume(); Fm.Dispatch(3); SupportFm.Dispatch(3); }
		internal void PerformRestart() { OnRestart(); OnStart(); PerformResume(); }
		internal void PerformPause() { Fm.Dispatch(2); SupportFm.Dispatch(2); OnPause(); }
		internal void PerformStop() { OnStop(); }
		internal void PerformSave(Bundle outState) { OnSaveInstanceState(outState); }
		internal void PerformResult(int requestCode, Result resultCode, Intent data) { OnActivityResult(requestCode, resultCode, data); }
		internal void PerformDestroy() { Fm.Dispatch(0); SupportFm.Dispatch(0); OnDestroy(); IsDestroyed = true; }
	}

	public class Dialog : Java.Lang.Object
	{
		internal readonly Context Owner;
		internal string TitleText;
		internal bool Cancelable = true;
		internal Action Dismissed;

		public Dialog(Context context) { Owner = context; }
		public bool IsShowing { get; internal set; }
		public virtual void SetTitle(Java.Lang.ICharSequence title) { TitleText = title?.ToString(); }
		public void SetTitle(string title) { SetTitle(new Java.Lang.String(title)); }
		public void SetCancelable(bool flag) { Cancelable = flag; }
		/// <summary>
		/// Ignored here; on Android it sets whether a touch outside the dialog cancels it.
		/// </summary>
		public void SetCanceledOnTouchOutside(bool cancel) { }

		public void Show()
		{
			// Showing after the owning activity is destroyed is silently skipped here, whereas
			// Android throws a WindowManager.BadTokenException.
			if (IsShowing || (Owner as Activity)?.IsDestroyed == true) return;
			IsShowing = true;
			Owner.Phone.Dialogs.Add(this);
		}

		public virtual void Dismiss()
		{
			if (!IsShowing) return;
			IsShowing = false;
			Owner.Phone.Dialogs.Remove(this);
			Dismissed?.Invoke();
		}

		public void Cancel() { Dismiss(); }
	}

	public class AlertDialog : Dialog
	{
		internal string Message;
		internal View CustomView;
		internal readonly List<Tuple<string, EventHandler<DialogClickEventArgs>, int>> Buttons = new List<Tuple<string, EventHandler<DialogClickEventArgs>, int>>();

		protected internal AlertDialog(Context context) : base(context) { }
		public virtual void SetMessage(Java.Lang.ICharSequence message) { Message = message?.ToString(); }
		public void SetMessage(string message) { SetMessage(new Java.Lang.String(message)); }

		internal bool Press(string text)
		{
			var b = Buttons.Find(x => x.Item1 == text);
			if (b == null) return false;
			b.Item2?.Invoke(this, new DialogClickEventArgs(b.Item3));
			Dismiss();
			return true;
		}

		public class Builder : Java.Lang.Object
		{
			readonly AlertDialog d;
			public Builder(Context context) { d = new AlertDialog(context); }
			public Builder SetTitle(string title) { d.SetTitle(title); return this; }
			public Builder SetMessage(string message) { d.SetMessage(message); return this; }
			public Builder SetView(View view) { d.CustomView = view; return this; }
			public Builder SetCancelable(bool cancelable) { d.Cancelable = cancelable; return this; }
			public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) { d.Buttons.Add(Tuple.Create(text, handler, -1)); return this; }
			public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) { d.Buttons.Add(Tuple.Create(text, handler, -2)); return this; }
			/// <summary>
			/// Each call returns the same dialog in this stub; Android's Builder.Create builds a
			/// new AlertDialog every time.
			/// </summary>
			public AlertDialog Create() { return d; }
		}
	}

	public class ProgressDialog : AlertDialog
	{
		public ProgressDialog(Context context) : base(context) { }
	}

	public abstract class Service : Context
	{
		public virtual void OnCreate() { }
	}

	public abstract class IntentService : Service
	{
		protected IntentService() { }
		protected abstract void OnHandleIntent(Intent intent);
		internal void Handle(Intent intent) { OnHandleIntent(intent); }
	}

	/// <summary>A platform fragment (the app's column organiser uses one).</summary>
	public class Fragment : Java.Lang.Object, IFrag
	{
		readonly FragCore core = new FragCore();
		FragCore IFrag.Core => core;
		public Activity Activity => core.Activity;
		public Bundle Arguments { get; set; }

		public virtual void OnCreate(Bundle savedInstanceState) { }
		public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) { return null; }
		public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
		public virtual void OnActivityCreated(Bundle savedInstanceState) { }
		public virtual void OnSaveInstanceState(Bundle outState) { }

		void IFrag.Create(Bundle b) { OnCreate(b); }
		View IFrag.CreateView(LayoutInflater i, ViewGroup c, Bundle b) { return OnCreateView(i, c, b); }
		void IFrag.ViewCreated(View v, Bundle b) { OnViewCreated(v, b); }
		void IFrag.ActivityCreated(Bundle b) { OnActivityCreated(b); }
		/// <summary>
		/// These reach no callback in this stub, unlike the platform Fragment, which calls
		/// OnResume, OnPause, OnDestroyView and OnDestroy.
		/// </summary>
		void IFrag.Resume() { }
		void IFrag.Pause() { }
		void IFrag.DestroyView() { }
		void IFrag.Destroy() { }
		void IFrag.Save(Bundle b) { OnSaveInstanceState(b); }
	}

	public class FragmentManager : Java.Lang.Object
	{
		readonly FragMgr m;
		internal FragmentManager(FragMgr m) { this.m = m; }
		public FragmentTransaction BeginTransaction() { return new FragmentTransaction(m); }
		public Fragment FindFragmentByTag(string tag) { return m.Find(tag) as Fragment; }
	}

	public class FragmentTransaction : Java.Lang.Object
	{
		readonly Txn t;
		internal FragmentTransaction(FragMgr m) { t = new Txn(m); }
		public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag) { t.Op('a', containerViewId, fragment, tag); return this; }
		public int Commit() { return t.Commit(); }
	}
}
