// Stand-in of Android as Xamarin binds it (not the real platform): Java.Lang and the small
// namespaces the app imports (Runtime, Util, Annotation, Graphics, Net, Text, OS), only what it uses.
using System;
using System.Collections.Generic;

namespace Java.Lang
{
	public class Object : Android.Runtime.IJavaObject { }

	public interface ICharSequence : Android.Runtime.IJavaObject { }

	public sealed class String : Object, ICharSequence
	{
		readonly string s;
		public String(string s) { this.s = s; }
		public override string ToString() { return s; }
	}

	public class IllegalStateException : Exception
	{
		public IllegalStateException(string message) : base(message) { }
	}
}

namespace Android.Runtime
{
	/// <summary>What every bound Java type is (a marker here).</summary>
	public interface IJavaObject { }
}

namespace Android.Util
{
	// The app imports this namespace; writes to standard error.
	public static class Log
	{
		/// <summary>
		/// Returns 0 here; Android's Log.d returns the number of bytes written.
		/// </summary>
		public static int Debug(string tag, string msg) { Console.Error.WriteLine(tag + ": " + msg); return 0; }
	}
}

namespace Android.Annotation
{
	[AttributeUsage(AttributeTargets.All)]
	public sealed class TargetApiAttribute : Attribute { public int Value { get; set; } }
}

namespace Android.Graphics
{
	public struct Color
	{
		public int Argb;
		public Color(int argb) { Argb = argb; }
		public static Color White => new Color(unchecked((int)0xFFFFFFFF));
		public static Color Gray => new Color(unchecked((int)0xFF888888));
		/// <summary>
		/// Alpha is always forced to FF and only hex digits are accepted here, while Android's
		/// ParseColor keeps the alpha of an #AARRGGBB value and also accepts colour names such as
		/// red.
		/// </summary>
		public static Color ParseColor(string s) { return new Color(unchecked((int)(0xFF000000 | Convert.ToUInt32(s.TrimStart('#'), 16)))); }
	}

	public class Point : Java.Lang.Object
	{
		public int X { get; set; }
		public int Y { get; set; }
		public Point() { }
		public Point(int x, int y) { X = x; Y = y; }
		public void Set(int x, int y) { X = x; Y = y; }
	}

	public sealed class Bitmap : Java.Lang.Object { }
}

namespace Android.Graphics.Drawables
{
	// The app imports this namespace.
	public abstract class Drawable : Java.Lang.Object { }
}

namespace Android.Views.Animations
{
	// The app imports this namespace.
	public abstract class Animation : Java.Lang.Object { }
}

namespace Android.Net
{
	public sealed class Uri : Java.Lang.Object
	{
		readonly string text;
		readonly System.Uri u;
		Uri(string s) { text = s; System.Uri.TryCreate(s, UriKind.Absolute, out u); }
		public static Uri Parse(string s) { return new Uri(s); }
		public string Scheme => u?.Scheme;
		public string Host => u?.Host;
		public string Path => u?.AbsolutePath;
		public int Port => u == null || u.IsDefaultPort && !text.Contains(u.Host + ":") ? -1 : u.Port;
		public string Query => u == null || u.Query.Length == 0 ? null : System.Uri.UnescapeDataString(u.Query.Substring(1));
		public string GetQueryParameter(string key)
		{
			if (u == null || u.Query.Length < 2) return null;
			foreach (var p in u.Query.Substring(1).Split('&')) {
				var kv = p.Split(new[] { '=' }, 2);
				if (System.Uri.UnescapeDataString(kv[0]) == key) return kv.Length > 1 ? System.Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : "";
			}
			return null;
		}
		public override string ToString() { return text; }
	}
}

namespace Android.Text
{
	public class AfterTextChangedEventArgs : EventArgs
	{
		public AfterTextChangedEventArgs(Java.Lang.ICharSequence editable) { Editable = editable; }
		/// <summary>The text after the change (an IEditable on the platform).</summary>
		public Java.Lang.ICharSequence Editable { get; }
	}
}

namespace Android.OS
{
	public enum BuildVersionCodes { Lollipop = 21, N = 24, P = 28 }

	public static class Build
	{
		/// <summary>
		/// Fixed at P in this stub; on a device it gives that device's API level.
		/// </summary>
		public static class VERSION { public static BuildVersionCodes SdkInt => BuildVersionCodes.P; }
	}

	/// <summary>Key/value state; held in memory only (the stand-in never parcels it).</summary>
	public sealed class Bundle : Java.Lang.Object
	{
		internal readonly Dictionary<string, object> Map = new Dictionary<string, object>();
		internal object Get(string key) { object v; return Map.TryGetValue(key, out v) ? v : null; }
		internal void Put(string key, object value) { Map[key] = value; }
		public void PutString(string key, string value) { Map[key] = value; }
		public string GetString(string key) { return Get(key) as string; }
		public string GetString(string key, string defaultValue) { return Get(key) as string ?? defaultValue; }
		public void PutInt(string key, int value) { Map[key] = value; }
		public int GetInt(string key) { return Get(key) is int i ? i : 0; }
		public void PutBoolean(string key, bool value) { Map[key] = value; }
		public bool GetBoolean(string key) { return GetBoolean(key, false); }
		public bool GetBoolean(string key, bool defaultValue) { return Get(key) is bool b ? b : defaultValue; }
	}
}

namespace Android
{
	/// <summary>The platform's own resource ids (android.R).</summary>
	public sealed class Resource
	{
		public sealed class Id { public const int List = 16908298; }
		public sealed class Layout { public const int SimpleListItemChecked = 17367045; }
	}
}
