// The device stand-in (not Android): the app's resources. Ids and names come from the app's
// Resource class; layouts and strings are read from Resources/ beside the app's assembly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace AndroidDevice
{
	internal sealed class Res
	{
		static readonly XNamespace A = "http://schemas.android.com/apk/res/android";
		readonly string dir;
		readonly Dictionary<string, Dictionary<string, int>> ids = new Dictionary<string, Dictionary<string, int>>();
		readonly Dictionary<string, Dictionary<int, string>> names = new Dictionary<string, Dictionary<int, string>>();
		readonly Dictionary<string, string> strings = new Dictionary<string, string>();
		readonly Dictionary<string, XElement> layouts = new Dictionary<string, XElement>();
		int nextId = 0x7f7f0000;

		/// <param name="resource">the app's Resource class (nested Id, Layout, String, Drawable, Mipmap)</param>
		public Res(Type resource, string dir)
		{
			this.dir = dir;
			foreach (var kind in new[] { "Id", "Layout", "String", "Drawable", "Mipmap" }) {
				ids[kind] = new Dictionary<string, int>();
				names[kind] = new Dictionary<int, string>();
				foreach (var f in resource.GetNestedType(kind)?.GetFields(BindingFlags.Public | BindingFlags.Static) ?? new FieldInfo[0]) {
					int v = (int)f.GetValue(null);
					ids[kind][f.Name] = v;
					names[kind][v] = f.Name;
				}
			}
			names["Id"][Android.Resource.Id.List] = "list";
			var file = Path.Combine(dir, "values", "strings.xml");
			if (File.Exists(file))
				foreach (var e in XDocument.Load(file).Root.Elements("string")) strings[(string)e.Attribute("name")] = Unescape(e.Value);
		}

		static string Unescape(string s) { return s.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n"); }

		string Name(string kind, int id) { string n; return names[kind].TryGetValue(id, out n) ? n : null; }
		public string IdName(int id) { return Name("Id", id) ?? "0x" + id.ToString("x"); }
		public string ImageName(int id) { return Name("Drawable", id) ?? Name("Mipmap", id) ?? "0x" + id.ToString("x"); }

		public string String(int id)
		{
			// A string id or name that cannot be found throws ArgumentException in this stub,
			// whereas Android throws Resources.NotFoundException.
			var n = Name("String", id) ?? throw new ArgumentException("String resource ID #0x" + id.ToString("x") + " not found");
			string v;
			return strings.TryGetValue(n, out v) ? v : throw new ArgumentException("no string named " + n + " in values/strings.xml");
		}

		/// <summary>An id by name; a name the Resource class lacks gets an id of its own so the screen can still use it.</summary>
		public int IdOf(string name)
		{
			int v;
			if (ids["Id"].TryGetValue(name, out v)) return v;
			v = nextId++;
			ids["Id"][name] = v;
			names["Id"][v] = name;
			return v;
		}

		public View Inflate(Context c, int layout)
		{
			var name = Name("Layout", layout) ?? throw new ArgumentException("Layout resource ID #0x" + layout.ToString("x") + " not found");
			XElement root;
			if (!layouts.TryGetValue(name, out root)) {
				var file = Directory.GetFiles(Path.Combine(dir, "layout")).FirstOrDefault(f => string.Equals(Path.GetFileName(f), name + ".xml", StringComparison.OrdinalIgnoreCase))
					?? throw new FileNotFoundException("no Resources/layout/" + name + ".xml");
				layouts[name] = root = XDocument.Load(file).Root;
			}
			return Make(c, root);
		}

		View Make(Context c, XElement e)
		{
			View v;
			switch (e.Name.LocalName) {
				case "LinearLayout": v = new LinearLayout(c); break;
				case "FrameLayout": v = new FrameLayout(c); break;
				case "TextView": v = new TextView(c); break;
				case "Button": v = new Button(c); break;
				case "ImageButton": v = new ImageButton(c); break;
				case "ImageView": v = new ImageView(c); break;
				case "EditText": v = new EditText(c); break;
				case "ListView": v = new ListView(c); break;
				case "Space": v = new Space(c); break;
				case "RadioGroup": v = new RadioGroup(c); break;
				case "RadioButton": v = new RadioButton(c); break;
				case "WebView": v = new WebView(c); break;
				case "android.support.v4.view.ViewPager": v = new ViewPager(c); break;
				case "android.support.design.widget.TabLayout": v = new TabLayout(c); break;
				case "android.support.v7.widget.RecyclerView": v = new RecyclerView(c); break;
				// An unknown tag becomes a LinearLayout if it has children, else a plain View,
				// whereas Android's inflater throws an InflateException for a class it cannot
				// find.
				default: v = e.HasElements ? new LinearLayout(c) : new View(c); break;
			}
			foreach (var a in e.Attributes().Where(a => a.Name.Namespace == A)) {
				var s = a.Value;
				switch (a.Name.LocalName) {
					case "id":
						v.Id = s.StartsWith("@android:id/") ? (s == "@android:id/list" ? Android.Resource.Id.List : IdOf("android:" + s.Substring(12))) : IdOf(s.Substring(s.IndexOf('/') + 1));
						break;
					case "text":
						// A @string/ reference that strings.xml lacks shows the reference text
						// itself here; on Android such a layout fails to build.
						if (v is TextView t) t.Text = s.StartsWith("@string/") && strings.ContainsKey(s.Substring(8)) ? strings[s.Substring(8)] : s;
						break;
					case "visibility":
						v.Visibility = s == "gone" ? ViewStates.Gone : s == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
						break;
					case "src":
						if (v is ImageView i) i.Image = s.Substring(s.IndexOf('/') + 1);
						break;
				}
			}
			foreach (var child in e.Elements()) (v as ViewGroup)?.AddView(Make(c, child));
			return v;
		}
	}
}
