// The device stand-in (not Android): one fragment manager for both fragment kinds (support v4 and
// Android.App) and child managers: add/replace/remove, back stack, lifecycle, save and restore
// (with the checked row of each ListView in a fragment's view).
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace AndroidDevice
{
	/// <summary>What the manager calls on a fragment of either kind.</summary>
	internal interface IFrag
	{
		FragCore Core { get; }
		Bundle Arguments { get; set; }
		void Create(Bundle b);
		View CreateView(LayoutInflater i, ViewGroup c, Bundle b);
		void ViewCreated(View v, Bundle b);
		void ActivityCreated(Bundle b);
		void Resume();
		void Pause();
		void DestroyView();
		void Destroy();
		void Save(Bundle b);
	}

	/// <summary>A fragment's place: State 0 none, 1 created, 2 view and activity created, 3 resumed.</summary>
	internal sealed class FragCore
	{
		public string Tag;
		public int ContainerId;
		public View View;
		public Activity Activity;
		public FragMgr Host, Child;
		public int State;
		public Bundle Saved;
	}

	internal sealed class SavedFragments
	{
		public readonly List<Tuple<Type, string, int, Bundle, Bundle, bool>> Frags = new List<Tuple<Type, string, int, Bundle, Bundle, bool>>();
		public readonly List<List<Tuple<char, int>>> Stack = new List<List<Tuple<char, int>>>();
	}

	internal sealed class Txn
	{
		readonly FragMgr m;
		readonly List<Tuple<char, int, IFrag, string>> ops = new List<Tuple<char, int, IFrag, string>>();
		public bool Back;
		public Txn(FragMgr m) { this.m = m; }
		public void Op(char op, int containerId, IFrag f, string tag) { ops.Add(Tuple.Create(op, containerId, f, tag)); }
		/// <summary>
		/// Always returns 0, unlike Android, whose commit gives the back stack entry's id after
		/// addToBackStack and a negative number otherwise.
		/// </summary>
		public int Commit() { m.Later(Run); return 0; }
		public void Run() { m.Execute(ops, Back); }
	}

	internal sealed class FragMgr
	{
		readonly Activity act;
		readonly IFrag parent;
		public int State;
		public readonly List<IFrag> Active = new List<IFrag>(), Added = new List<IFrag>();
		public readonly List<List<Tuple<char, IFrag>>> BackStack = new List<List<Tuple<char, IFrag>>>();

		public FragMgr(Activity act, IFrag parent) { this.act = act; this.parent = parent; }

		public void Later(Action a) { act.Phone.Post(a); }
		public IFrag Find(string tag) { return Added.FindLast(f => f.Core.Tag == tag) ?? Active.FindLast(f => f.Core.Tag == tag); }

		/// <summary>The host reached a state: added fragments follow it, those on the back stack stay created.</summary>
		public void Dispatch(int state)
		{
			State = state;
			foreach (var f in Active.ToList()) if (Active.Contains(f)) MoveTo(f, Added.Contains(f) ? state : Math.Min(state, 1));
		}

		/// <summary>
		/// This manager has no start or stop step between activity created and resumed, unlike
		/// Android, which calls a fragment's onStart and onStop there.
		/// </summary>
		void MoveTo(IFrag f, int target)
		{
			var c = f.Core;
			while (c.State < target) {
				if (c.State == 0) {
					c.Activity = act;
					c.Host = this;
					c.Child = new FragMgr(act, f);
					if (c.Saved?.Get(Activity.SupportFragmentsKey) is SavedFragments s) c.Child.Restore(s);
					f.Create(c.Saved);
					c.State = 1;
					c.Child.Dispatch(1);
				} else if (c.State == 1) {
					var container = c.ContainerId == 0 ? null : (parent != null ? parent.Core.View?.FindViewById(c.ContainerId) : act.FindViewById(c.ContainerId)) as ViewGroup;
					if (c.ContainerId != 0 && container == null) throw new ArgumentException("No view found for id 0x" + c.ContainerId.ToString("x") + " (" + act.Phone.Res.IdName(c.ContainerId) + ") for fragment " + f.GetType().Name);
					c.View = f.CreateView(act.LayoutInflater, container, c.Saved);
					if (c.View != null) {
						container?.AddView(c.View);
						f.ViewCreated(c.View, c.Saved);
					}
					f.ActivityCreated(c.Saved);
					if (c.View != null && c.Saved?.Get(Activity.ViewsKey) is Dictionary<int, int> lists)
						foreach (var kv in lists) if (c.View.FindViewById(kv.Key) is ListView l) l.SetItemChecked(kv.Value, true);
					c.Saved = null;
					c.State = 2;
					c.Child.Dispatch(2);
				} else {
					f.Resume();
					c.State = 3;
					c.Child.Dispatch(3);
				}
			}
			while (c.State > target) {
				if (c.State == 3) {
					c.Child.Dispatch(2);
					f.Pause();
					c.State = 2;
				} else if (c.State == 2) {
					c.Child.Dispatch(1);
					f.DestroyView();
					c.View?.Parent?.RemoveView(c.View);
					c.View = null;
					c.State = 1;
				} else {
					c.Child.Dispatch(0);
					f.Destroy();
					c.State = 0;
					c.Activity = null;
				}
			}
		}

		public void Execute(List<Tuple<char, int, IFrag, string>> ops, bool back)
		{
			var record = new List<Tuple<char, IFrag>>();
			foreach (var o in ops) {
				if (o.Item1 == 'r') {
					foreach (var g in Added.Where(g => g.Core.ContainerId == o.Item2).ToList()) {
						Remove(g, back);
						record.Add(Tuple.Create('d', g));
					}
				}
				if (o.Item1 == 'd') {
					Remove(o.Item3, back);
					record.Add(Tuple.Create('d', o.Item3));
				} else {
					var c = o.Item3.Core;
					if (o.Item4 != null) c.Tag = o.Item4;
					c.ContainerId = o.Item2;
					if (!Active.Contains(o.Item3)) Active.Add(o.Item3);
					if (!Added.Contains(o.Item3)) Added.Add(o.Item3);
					MoveTo(o.Item3, State);
					record.Add(Tuple.Create('a', o.Item3));
				}
			}
			if (back) BackStack.Add(record);
		}

		void Remove(IFrag f, bool keep)
		{
			Added.Remove(f);
			if (keep) {
				MoveTo(f, Math.Min(f.Core.State, 1));
			} else {
				MoveTo(f, 0);
				Active.Remove(f);
			}
		}

		public void RemoveNow(IFrag f) { if (Active.Contains(f)) Remove(f, false); }

		public void PopLater() { Later(Pop); }

		void Pop()
		{
			if (BackStack.Count == 0) return;
			var record = BackStack[BackStack.Count - 1];
			BackStack.RemoveAt(BackStack.Count - 1);
			for (int i = record.Count - 1; i >= 0; i--) {
				var f = record[i].Item2;
				if (record[i].Item1 == 'a') {
					Remove(f, false);
				} else {
					Added.Add(f);
					MoveTo(f, State);
				}
			}
		}

		/// <summary>Type, tag, container, arguments, the fragment's own saved state (with its child manager's and its
		/// lists' checked rows), back stack.</summary>
		public SavedFragments Save()
		{
			var s = new SavedFragments();
			foreach (var f in Active) {
				var c = f.Core;
				var b = c.Saved;
				if (b == null) {
					b = new Bundle();
					f.Save(b);
					if (c.Child != null && c.Child.Active.Count > 0) b.Put(Activity.SupportFragmentsKey, c.Child.Save());
					// Only each ListView's checked row is kept from the view tree, unlike Android,
					// which saves the state of every view that has an id.
					var lists = new Dictionary<int, int>();
					if (c.View != null) View.Each(c.View, v => { if (v is ListView l && l.Id != View.NoId && l.CheckedItemPosition >= 0) lists[l.Id] = l.CheckedItemPosition; });
					if (lists.Count > 0) b.Put(Activity.ViewsKey, lists);
				}
				s.Frags.Add(Tuple.Create(f.GetType(), c.Tag, c.ContainerId, f.Arguments, b, Added.Contains(f)));
			}
			foreach (var r in BackStack) s.Stack.Add(r.Select(o => Tuple.Create(o.Item1, Active.IndexOf(o.Item2))).ToList());
			return s;
		}

		public void Restore(SavedFragments s)
		{
			var made = new List<IFrag>();
			foreach (var x in s.Frags) {
				var f = (IFrag)Activator.CreateInstance(x.Item1);
				f.Arguments = x.Item4;
				f.Core.Tag = x.Item2;
				f.Core.ContainerId = x.Item3;
				f.Core.Saved = x.Item5;
				Active.Add(f);
				if (x.Item6) Added.Add(f);
				made.Add(f);
			}
			foreach (var r in s.Stack) BackStack.Add(r.Select(o => Tuple.Create(o.Item1, made[o.Item2])).ToList());
		}
	}
}
