// Stand-in of Android as Xamarin binds it (not the real platform): Android.Content (contexts,
// intents, broadcasts, shared preferences), Android.Content.PM and Android.Preferences.
using System;
using System.Collections.Generic;
using System.IO;
using AndroidDevice;
using Newtonsoft.Json;

namespace Android.Content
{
	/// <summary>What activities, services and the application share; each belongs to one Phone.</summary>
	public class Context : Java.Lang.Object
	{
		public const string InputMethodService = "input_method";
		internal Phone Phone;

		public Context ApplicationContext => Phone.AppContext;
		public string PackageName => Phone.Package;
		public string GetString(int resId) { return Phone.Res.String(resId); }

		public Java.Lang.Object GetSystemService(string name)
		{
			// Every name but input_method gives null here, while Android returns the matching
			// system service.
			return name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;
		}

		public void StartActivity(Intent intent) { Phone.Post(() => Phone.Launch(intent, this as Android.App.Activity, -1, null)); }

		public void StartService(Intent intent) { Phone.PostWork(() => Phone.RunService(intent)); }

		public void SendBroadcast(Intent intent) { Phone.Broadcast(intent); }

		public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
		{
			lock (Phone.Gate) Phone.Receivers.Add(Tuple.Create(receiver, filter, this));
			return null;
		}

		public void UnregisterReceiver(BroadcastReceiver receiver)
		{
			lock (Phone.Gate) Phone.Receivers.RemoveAll(r => r.Item1 == receiver && r.Item3 == this);
		}
	}

	public abstract class BroadcastReceiver : Java.Lang.Object
	{
		public abstract void OnReceive(Context context, Intent intent);
	}

	public class Intent : Java.Lang.Object
	{
		public const string CategoryDefault = "android.intent.category.DEFAULT";
		internal Type Component;
		internal string Package;
		internal readonly List<string> Categories = new List<string>();
		readonly Dictionary<string, object> extras = new Dictionary<string, object>();

		public Intent() { }
		public Intent(Context packageContext, Type type) { Component = type; }

		public string Action { get; set; }
		public Intent SetAction(string action) { Action = action; return this; }
		public Intent AddCategory(string category) { Categories.Add(category); return this; }
		public Intent SetPackage(string packageName) { Package = packageName; return this; }
		public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
		public Intent PutExtra(string name, bool value) { extras[name] = value; return this; }
		public string GetStringExtra(string name) { object v; return extras.TryGetValue(name, out v) ? v as string : null; }
		public bool GetBooleanExtra(string name, bool defaultValue) { object v; return extras.TryGetValue(name, out v) && v is bool b ? b : defaultValue; }
	}

	public class IntentFilter : Java.Lang.Object
	{
		internal readonly List<string> Actions = new List<string>(), Categories = new List<string>();
		public void AddAction(string action) { Actions.Add(action); }
		public void AddCategory(string category) { Categories.Add(category); }
		internal bool Matches(Intent i) { return Actions.Contains(i.Action) && i.Categories.TrueForAll(Categories.Contains); }
	}

	public class DialogClickEventArgs : EventArgs
	{
		public DialogClickEventArgs(int which) { Which = which; }
		public int Which { get; }
	}

	public sealed class ClipData : Java.Lang.Object
	{
		/// <summary>
		/// Label and text are dropped in this stub, so the returned ClipData holds nothing;
		/// Android's ClipData keeps both.
		/// </summary>
		public static ClipData NewPlainText(string label, string text) { return new ClipData(); }
	}

	public interface ISharedPreferences : Android.Runtime.IJavaObject
	{
		string GetString(string key, string defValue);
		long GetLong(string key, long defValue);
		ISharedPreferencesEditor Edit();
	}

	public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
	{
		ISharedPreferencesEditor PutString(string key, string value);
		ISharedPreferencesEditor PutLong(string key, long value);
		ISharedPreferencesEditor Remove(string key);
		bool Commit();
	}

	/// <summary>One named store, kept as a JSON file in the phone's data folder.</summary>
	internal sealed class SharedPrefs : Java.Lang.Object, ISharedPreferences
	{
		readonly string file;
		internal readonly Dictionary<string, object> Map;

		internal SharedPrefs(string file)
		{
			this.file = file;
			Map = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)) : new Dictionary<string, object>();
		}

		/// <summary>
		/// A stored value of another type yields the default here and in GetLong, whereas Android's
		/// getters throw a ClassCastException.
		/// </summary>
		public string GetString(string key, string defValue) { lock (Map) return Map.TryGetValue(key, out var v) && v is string s ? s : defValue; }
		public long GetLong(string key, long defValue) { lock (Map) return Map.TryGetValue(key, out var v) && v is long l ? l : defValue; }
		public ISharedPreferencesEditor Edit() { return new Editor(this); }

		sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
		{
			readonly SharedPrefs prefs;
			readonly List<Action<Dictionary<string, object>>> edits = new List<Action<Dictionary<string, object>>>();
			public Editor(SharedPrefs p) { prefs = p; }
			public ISharedPreferencesEditor PutString(string key, string value) { edits.Add(m => m[key] = value); return this; }
			public ISharedPreferencesEditor PutLong(string key, long value) { edits.Add(m => m[key] = value); return this; }
			public ISharedPreferencesEditor Remove(string key) { edits.Add(m => m.Remove(key)); return this; }
			public bool Commit()
			{
				lock (prefs.Map) {
					edits.ForEach(e => e(prefs.Map));
					edits.Clear();
					File.WriteAllText(prefs.file, JsonConvert.SerializeObject(prefs.Map, Formatting.Indented));
				}
				return true;
			}
		}
	}
}

namespace Android.Content.PM
{
	public enum LaunchMode { Multiple = 0, SingleTop = 1, SingleTask = 2, SingleInstance = 3 }
}

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context)
		{
			return context.Phone.Prefs(context.PackageName + "_preferences");
		}
	}
}
