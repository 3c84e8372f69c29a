// The device stand-in (not Android): a phone that runs the app's launcher activity in a process of
// its own, takes touch commands and shows its screen as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Loader;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace AndroidDevice
{
	/// <summary>
	/// A phone: <see cref="Start"/> is a new Android process (the app's assemblies load afresh, so its
	/// static state starts empty) that starts the <c>[Activity(MainLauncher = true)]</c>; <see cref="Do"/>
	/// runs one command. Both run until idle (UI queue empty, no service work, no page loading; at most
	/// 30 s) and return the screen. The caller's thread is the UI thread.
	///
	/// Commands (<c>&lt;id&gt;</c> is a resource id name, <c>&lt;id&gt;#N</c> its N-th match on the screen
	/// from 0): screen · tap &lt;id&gt; · row &lt;N&gt; · tab &lt;N&gt; · type &lt;id&gt; &lt;text&gt; · check &lt;id&gt; ·
	/// press &lt;button text&gt; · drag &lt;from&gt; &lt;to&gt; · back · rotate · quit.
	///
	/// The screen, one item a line, in this order:
	/// <code>
	/// activity: MainActivity               the top activity's class
	/// title: Support Desk                  its title
	/// title_text: Support Desk             a text view: id: text (" [x]" / " [ ]" after a radio button)
	/// Some label                           a text view without id: its text
	/// FragmentDevices_Refresh image=reload a image view: id image=name
	/// bottom_selection                     any other view with an id (layouts, lists, spaces)
	/// tab 0 Devices [3]*                   after a TabLayout: each tab, [badge] (its custom view's "count"), * if selected
	/// row 0: Client A | Machine A | green_circle [x]   after a list: each row's texts then images, [x] if checked
	/// web: http://… title=Machine A        a WebView: its URL and its page's title
	/// dialog: Title / Message [OK] [Cancel]   a dialog (empty parts left out), then its views indented by two spaces
	/// progress: Title / Message            a progress dialog
	/// toast: text                          a toast (on the next screen only)
	/// error: …  or  crash: …               a command without target, or an exception the app let through
	/// ended                                no activity is left
	/// </code>
	/// Views follow in tree order; hidden views, pages other than the current one and all but the last
	/// visible child of a FrameLayout are left out; a disabled view ends with " disabled"; line breaks in
	/// texts become spaces.
	/// </summary>
	public sealed class Phone
	{
		readonly string dataDir;
		internal readonly object Gate = new object();
		readonly Queue<Action> ui = new Queue<Action>(), work = new Queue<Action>();
		int workBusy, loading;
		Thread uiThread;
		internal readonly List<Activity> Stack = new List<Activity>();
		internal readonly List<Dialog> Dialogs = new List<Dialog>();
		internal readonly List<Tuple<BroadcastReceiver, IntentFilter, Context>> Receivers = new List<Tuple<BroadcastReceiver, IntentFilter, Context>>();
		readonly List<string> toasts = new List<string>(), notes = new List<string>();
		readonly Dictionary<string, SharedPrefs> prefs = new Dictionary<string, SharedPrefs>();
		readonly Dictionary<Type, IntentService> services = new Dictionary<Type, IntentService>();
		internal Context AppContext;
		internal string Package;
		internal Res Res;
		internal Java.Lang.Object DragState;

		/// <param name="dataDir">where shared preferences are kept (default: ~/.android-device)</param>
		public Phone(string dataDir = null)
		{
			this.dataDir = dataDir ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android-device");
			Directory.CreateDirectory(this.dataDir);
		}

		/// <summary>True once no activity is left (or after quit).</summary>
		public bool Ended { get; private set; }

		Activity Top => Stack.Count > 0 ? Stack[Stack.Count - 1] : null;

		public string Start()
		{
			uiThread = Thread.CurrentThread;
			var dir = System.AppContext.BaseDirectory;
			var file = Directory.GetFiles(dir, "*.dll").FirstOrDefault(IsApp) ?? throw new FileNotFoundException("no app assembly (one using [Activity]) in " + dir);
			var app = new AppLoadContext(dir).LoadFromAssemblyPath(file);
			var types = app.GetTypes();
			var launcher = types.First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
			Res = new Res(types.First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null), Path.Combine(dir, "Resources"));
			var manifest = Path.Combine(dir, "Properties", "AndroidManifest.xml");
			Package = (File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute("package") : null) ?? launcher.Namespace;
			AppContext = new Context { Phone = this };
			new Thread(WorkLoop) { IsBackground = true, Name = "IntentService" }.Start();
			Run(() => Launch(new Intent(AppContext, launcher), null, -1, null));
			return Settle();
		}

		public string Do(string command)
		{
			if (Ended) return "ended" + Environment.NewLine;
			uiThread = Thread.CurrentThread;
			Run(() => Command(command.Trim()));
			return Settle();
		}

		static bool IsApp(string file)
		{
			try {
				using (var pe = new PEReader(File.OpenRead(file))) {
					if (!pe.HasMetadata) return false;
					var md = pe.GetMetadataReader();
					return md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "Mono.Android")
						&& md.TypeReferences.Any(h => md.GetString(md.GetTypeReference(h).Name) == "ActivityAttribute");
				}
			} catch (BadImageFormatException) {
				return false;
			}
		}

		/// <summary>The app and what it brings along load afresh; Mono.Android and Newtonsoft.Json are the host's.</summary>
		sealed class AppLoadContext : AssemblyLoadContext
		{
			readonly string dir;
			public AppLoadContext(string dir) : base("phone") { this.dir = dir; }

			protected override Assembly Load(AssemblyName name)
			{
				if (name.Name == "Mono.Android") return typeof(Phone).Assembly;
				if (name.Name == "Newtonsoft.Json") return typeof(Newtonsoft.Json.JsonConvert).Assembly;
				var f = Path.Combine(dir, name.Name + ".dll");
				return File.Exists(f) ? LoadFromAssemblyPath(f) : null;
			}
		}

		// ---- threads ----

		internal void Post(Action a) { lock (Gate) { ui.Enqueue(a); Monitor.PulseAll(Gate); } }
		internal void PostWork(Action a) { lock (Gate) { work.Enqueue(a); Monitor.PulseAll(Gate); } }
		internal void RunOnUi(Action a) { if (Thread.CurrentThread == uiThread) a(); else Post(a); }
		internal void Loading(int change) { lock (Gate) { loading += change; Monitor.PulseAll(Gate); } }
		internal void Toast(string text) { lock (Gate) toasts.Add(text); }
		void Note(string line) { lock (Gate) notes.Add(line); }

		void Run(Action a)
		{
			try {
				a();
			} catch (Exception e) {
				Crash(e);
			}
		}

		void Crash(Exception e)
		{
			while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
			Console.Error.WriteLine(e);
			var at = (e.StackTrace ?? "").Split('\n').FirstOrDefault()?.Trim();
			Note("crash: " + e.GetType().Name + ": " + One(e.Message) + (at != null ? " " + at : ""));
		}

		/// <summary>The service thread: intents in turn. As on Android, it has no SynchronizationContext, so
		/// the continuations of async work run on the thread pool and only work done before
		/// OnHandleIntent returns counts as the service's.</summary>
		void WorkLoop()
		{
			while (true) {
				Action a;
				lock (Gate) {
					while (work.Count == 0) {
						if (Ended) return;
						Monitor.Wait(Gate);
					}
					a = work.Dequeue();
					workBusy++;
				}
				Run(a);
				lock (Gate) { workBusy--; Monitor.PulseAll(Gate); }
			}
		}

		string Settle()
		{
			var end = DateTime.UtcNow.AddSeconds(30);
			while (true) {
				Action a = null;
				lock (Gate) {
					if (ui.Count > 0) {
						a = ui.Dequeue();
					} else if (Ended || work.Count == 0 && workBusy == 0 && loading == 0) {
						break;
					} else {
						var left = end - DateTime.UtcNow;
						if (left <= TimeSpan.Zero) { notes.Add("error: still busy after 30 s"); break; }
						Monitor.Wait(Gate, left);
					}
				}
				if (a != null) Run(a);
			}
			return Screen();
		}

		// ---- processes, activities, services, broadcasts ----

		internal void Launch(Intent intent, Activity caller, int requestCode, Bundle saved)
		{
			if (Ended) return;
			var prev = Top;
			prev?.PerformPause();
			Create(intent.Component, intent, caller, requestCode, saved);
			prev?.PerformStop();
		}

		void Create(Type type, Intent intent, Activity caller, int requestCode, Bundle saved)
		{
			var a = (Activity)Activator.CreateInstance(type);
			a.Phone = this;
			a.Intent = intent;
			a.Caller = caller;
			a.RequestCode = requestCode;
			Stack.Add(a);
			a.PerformCreate(saved);
			a.PerformStart(saved);
			a.PerformResume();
		}

		/// <summary>Ends a finishing activity; its caller gets SetResult's code and intent first.</summary>
		internal void Finish(Activity a)
		{
			if (!Stack.Contains(a)) return;
			bool top = Top == a;
			if (top) a.PerformPause();
			Stack.Remove(a);
			if (a.RequestCode >= 0 && a.Caller != null && Stack.Contains(a.Caller)) a.Caller.PerformResult(a.RequestCode, a.ResultCode, a.ResultData);
			if (top) {
				Top?.PerformRestart();
				a.PerformStop();
			}
			Destroy(a);
			if (Stack.Count == 0) End();
		}

		void Destroy(Activity a)
		{
			a.PerformDestroy();
			foreach (var d in Dialogs.Where(d => d.Owner == a).ToList()) { d.IsShowing = false; Dialogs.Remove(d); }
			lock (Gate) Receivers.RemoveAll(r => r.Item3 == a);
		}

		void Rotate()
		{
			var a = Top;
			var saved = new Bundle();
			a.PerformPause();
			a.PerformSave(saved);
			a.PerformStop();
			Destroy(a);
			Stack.Remove(a);
			Create(a.GetType(), a.Intent, a.Caller, a.RequestCode, saved);
		}

		void End()
		{
			lock (Gate) { Ended = true; Monitor.PulseAll(Gate); }
		}

		internal void RunService(Intent intent)
		{
			IntentService s;
			if (!services.TryGetValue(intent.Component, out s)) {
				services[intent.Component] = s = (IntentService)Activator.CreateInstance(intent.Component);
				s.Phone = this;
				s.OnCreate();
			}
			s.Handle(intent);
		}

		/// <summary>Queues the intent to the UI thread for every registered receiver whose filter has its action.</summary>
		internal void Broadcast(Intent intent)
		{
			lock (Gate) {
				foreach (var r in Receivers.ToList()) {
					if (intent.Package != null && intent.Package != Package || !r.Item2.Matches(intent)) continue;
					ui.Enqueue(() => { bool still; lock (Gate) still = Receivers.Contains(r); if (still) r.Item1.OnReceive(r.Item3, intent); });
				}
				Monitor.PulseAll(Gate);
			}
		}

		internal ISharedPreferences Prefs(string name)
		{
			lock (prefs) {
				SharedPrefs p;
				if (!prefs.TryGetValue(name, out p)) prefs[name] = p = new SharedPrefs(Path.Combine(dataDir, name + ".json"));
				return p;
			}
		}

		// ---- commands ----

		IEnumerable<Dialog> ShownDialogs => Dialogs.Where(d => d.Owner == Top || !(d.Owner is Activity)).ToList();

		void Command(string line)
		{
			var parts = line.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length == 0) return;
			var arg = parts.Length > 1 ? parts[1].Trim() : "";
			int n;
			switch (parts[0]) {
				case "screen":
					break;
				case "quit":
					End();
					break;
				case "back":
					var open = ShownDialogs.LastOrDefault();
					if (open == null) Top.OnBackPressed();
					else if (open.Cancelable) open.Cancel();
					break;
				case "rotate":
					Rotate();
					break;
				case "tap":
				case "check":
					var v = Find(arg);
					if (v == null) break;
					if (!v.Enabled) Note("error: " + arg + " is disabled");
					else if (v is RadioButton rb) Check(rb);
					else if (parts[0] == "check") Note("error: " + arg + " is not a radio button");
					else v.PerformClick();
					break;
				case "type":
					var words = arg.Split(new[] { ' ' }, 2);
					var t = Find(words[0]);
					if (t is TextView tv) tv.Text = words.Length > 1 ? words[1] : "";
					else if (t != null) Note("error: " + words[0] + " takes no text");
					break;
				case "row":
					var list = Visible().OfType<ListView>().FirstOrDefault();
					if (list == null) Note("error: no list on the screen");
					else if (!int.TryParse(arg, out n) || n < 0 || n >= list.Rows.Count) Note("error: no row " + arg + " (the list has " + list.Rows.Count + ")");
					else list.Tap(n);
					break;
				case "tab":
					var tabs = Visible().OfType<TabLayout>().FirstOrDefault();
					if (tabs?.Pager == null) Note("error: no tabs on the screen");
					else if (!int.TryParse(arg, out n) || n < 0 || n >= tabs.TabCount) Note("error: no tab " + arg);
					else tabs.Pager.Select(n);
					break;
				case "press":
					var dialog = ShownDialogs.OfType<AlertDialog>().LastOrDefault(d => d.Buttons.Any(b => b.Item1 == arg));
					if (dialog == null) Note("error: no dialog button " + arg);
					else dialog.Press(arg);
					break;
				case "drag":
					Drag(arg);
					break;
				default:
					Note("error: unknown command " + parts[0]);
					break;
			}
		}

		static void Check(RadioButton r)
		{
			View g = r;
			while (g != null && !(g is RadioGroup)) g = g.Parent;
			if (g is RadioGroup group) group.Check(r.Id); else r.Checked = true;
		}

		/// <summary>Long click on row "from" of the RecyclerView, a drag event per row to "to", then drop and end.</summary>
		void Drag(string arg)
		{
			var p = arg.Split(' ');
			int from, to;
			var rv = Visible().OfType<RecyclerView>().FirstOrDefault();
			if (rv == null) { Note("error: no recycler view on the screen"); return; }
			var rows = rv.Rows;
			if (p.Length != 2 || !int.TryParse(p[0], out from) || !int.TryParse(p[1], out to) || from < 0 || to < 0 || from >= rows.Count || to >= rows.Count) {
				Note("error: drag needs two rows below " + rows.Count);
				return;
			}
			var row = rows[from];
			DragState = null;
			row.Touch(new MotionEvent(50, 50));
			if (!row.LongClick() || DragState == null) { Note("error: row " + from + " starts no drag"); return; }
			var state = DragState;
			rv.FireDrag(new DragEvent(DragAction.Started, 540, from * 100 + 50, state));
			for (int r = from; ; r += Math.Sign(to - from)) {
				rv.FireDrag(new DragEvent(DragAction.Location, 540, r * 100 + 50, state));
				if (r == to) break;
			}
			rv.FireDrag(new DragEvent(DragAction.Drop, 540, to * 100 + 50, state));
			rv.FireDrag(new DragEvent(DragAction.Ended, 540, to * 100 + 50, state));
			DragState = null;
		}

		/// <summary>The views on the screen in screen order: the activity's, then the dialogs'.</summary>
		List<View> Visible()
		{
			var all = new List<View>();
			if (Top?.Content != null) Collect(Top.Content, all);
			foreach (var d in ShownDialogs.OfType<AlertDialog>()) if (d.CustomView != null) Collect(d.CustomView, all);
			return all;
		}

		static void Collect(View v, List<View> all)
		{
			if (v.Visibility != ViewStates.Visible) return;
			all.Add(v);
			foreach (var k in v.Kids.ToList()) Collect(k, all);
		}

		View Find(string spec)
		{
			var p = spec.Split('#');
			int n = 0;
			if (p[0] == "" || p.Length > 1 && !int.TryParse(p[1], out n)) { Note("error: bad view name " + spec); return null; }
			var found = Visible().Where(v => v.Id != View.NoId && Res.IdName(v.Id) == p[0]).ToList();
			if (n < found.Count) return found[n];
			Note("error: no view " + spec + " on the screen (" + found.Count + " found)");
			return null;
		}

		// ---- the screen ----

		static string One(string s) { return (s ?? "").Replace("\r", "").Replace('\n', ' '); }
		static string Join(params string[] parts) { return string.Join(" / ", parts.Where(s => !string.IsNullOrEmpty(s)).Select(One)); }

		string Screen()
		{
			var sb = new StringBuilder();
			var a = Top;
			if (Ended || a == null) {
				sb.AppendLine("ended");
			} else {
				sb.AppendLine("activity: " + a.GetType().Name);
				sb.AppendLine("title: " + One(a.Title));
				if (a.Content != null) Render(a.Content, sb, "");
				foreach (var d in ShownDialogs) {
					if (d is ProgressDialog p) {
						sb.AppendLine("progress: " + Join(p.TitleText, p.Message));
					} else if (d is AlertDialog ad) {
						sb.AppendLine(("dialog: " + Join(ad.TitleText, ad.Message)).TrimEnd() + string.Concat(ad.Buttons.Select(b => " [" + b.Item1 + "]")));
						if (ad.CustomView != null) Render(ad.CustomView, sb, "  ");
					} else {
						sb.AppendLine("dialog: " + One(d.TitleText));
					}
				}
			}
			lock (Gate) {
				foreach (var t in toasts) sb.AppendLine("toast: " + One(t));
				foreach (var note in notes) sb.AppendLine(note);
				toasts.Clear();
				notes.Clear();
			}
			return sb.ToString();
		}

		void Render(View v, StringBuilder sb, string indent)
		{
			if (v.Visibility != ViewStates.Visible) return;
			try {
				var line = v is WebView w ? "web: " + w.Url + " title=" + One(w.PageTitle) : Describe(v);
				if (line != null) sb.AppendLine(indent + line);
				if (v is TabLayout tl) {
					for (int i = 0; i < tl.TabCount; i++) {
						var count = tl.Tabs[i].CustomView?.Find(Res.IdOf("count")) as TextView;
						sb.AppendLine(indent + "tab " + i + " " + tl.Tabs[i].Text + (count != null && count.Text != "" ? " [" + count.Text + "]" : "") + (tl.Pager?.CurrentItem == i ? "*" : ""));
					}
				}
				if (v is ListView || v is RecyclerView) {
					var rows = (v as ListView)?.Rows ?? ((RecyclerView)v).Rows;
					int check = (v as ListView)?.CheckedItemPosition ?? -1;
					for (int i = 0; i < rows.Count; i++) {
						if (rows[i].Visibility != ViewStates.Visible) continue;
						var cells = new List<View>();
						Collect(rows[i], cells);
						var parts = cells.OfType<TextView>().Select(c => c.Text).Concat(cells.OfType<ImageView>().Select(c => c.Image)).Where(s => !string.IsNullOrEmpty(s));
						sb.AppendLine(indent + "row " + i + ": " + string.Join(" | ", parts.Select(One)) + (i == check ? " [x]" : ""));
					}
					return;
				}
				foreach (var k in v.Kids.ToList()) Render(k, sb, indent);
			} catch (Exception e) {
				Crash(e);
			}
		}

		string Describe(View v)
		{
			var name = v.Id == View.NoId ? null : Res.IdName(v.Id);
			string s;
			if (v is TextView t) {
				if (name == null && t.Text == "") return null;
				s = name == null ? One(t.Text) : name + ": " + One(t.Text);
				if (v is RadioButton r) s += r.Checked ? " [x]" : " [ ]";
			} else if (v is ImageView i) {
				if (name == null && i.Image == null) return null;
				s = (name + (i.Image != null ? " image=" + i.Image : "")).Trim();
			} else {
				if (name == null) return null;
				s = name;
			}
			return v.Enabled ? s : s + " disabled";
		}
	}
}
