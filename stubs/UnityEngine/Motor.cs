// Stand-in for the engine's player loop: the frame driver that the host (stubs/Wirt) and the
// tests call. It loads scenes from a table, runs frames (Update, coroutines, scheduled items,
// layout) and sends input events to elements as the engine would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>The frame driver: scenes, frames, input and what the game did to the outside.</summary>
    public static class Motor
    {
        static readonly List<GameObject> SceneObjects = new List<GameObject>();
        static readonly List<GameObject> KeptObjects = new List<GameObject>();
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly Dictionary<(System.Type, string), MethodInfo> Messages = new Dictionary<(System.Type, string), MethodInfo>();
        static string _pendingScene;
        static string _prefsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galsanix", "playerprefs.json");
        static VisualElement _focused, _hovered;
        static int _pendingRequests;

        /// <summary>Scene name → type of the scene's behaviour (null: the scene is not there yet).</summary>
        public static Dictionary<string, System.Type> Scenes { get; } = new Dictionary<string, System.Type>();

        /// <summary>Name of the live scene.</summary>
        public static string Scene { get; private set; }

        /// <summary>The live scene's behaviour; null when its type is not in the table.</summary>
        public static MonoBehaviour SceneBehaviour { get; private set; }

        /// <summary>The live scene's root element (1920 x 1080, on a panel).</summary>
        public static VisualElement Root { get; private set; }

        /// <summary>Seconds since start, advanced by Frame; Time reads it.</summary>
        public static double Clock { get; private set; }

        internal static long NowMs => (long)(Clock * 1000.0);

        /// <summary>The PlayerPrefs file; setting it drops the values read from the old one.</summary>
        public static string PrefsPath
        {
            get => _prefsPath;
            set { _prefsPath = value; PlayerPrefs.Reload(); }
        }

        /// <summary>Where Resources.Load looks for files (the game's blank sounds are copied there).</summary>
        public static string ResourcesFolder { get; set; } = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Every URL Application.OpenURL was given.</summary>
        public static List<string> OpenedUrls { get; } = new List<string>();

        /// <summary>Every clip played, with its volume.</summary>
        public static List<(string Clip, float Volume)> PlayedClips { get; } = new List<(string, float)>();

        /// <summary>Exceptions thrown by game code during frames and events (also written to stderr).</summary>
        public static List<string> Errors { get; } = new List<string>();

        /// <summary>Web requests sent and not yet answered.</summary>
        public static int PendingRequests => Volatile.Read(ref _pendingRequests);

        /// <summary>Ends the live scene and builds the named one at once.</summary>
        public static void LoadScene(string name)
        {
            _pendingScene = null;
            EndScene();
            Scene = name;
            var obj = new GameObject(name);
            Root = obj.AddComponent<UIDocument>().rootVisualElement;
            Scenes.TryGetValue(name, out var type);
            SceneBehaviour = type == null ? null : (MonoBehaviour)obj.AddComponent(type);
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt)
        {
            Clock += dt;
            foreach (var b in LiveBehaviours()) if (b.alive) Call(b, "Update");
            foreach (var r in Routines.ToList())
            {
                if (r.done || (r.waitFor != null && !r.waitFor.isDone) || Clock < r.waitUntil) continue;
                r.waitFor = null;
                Step(r);
            }
            Routines.RemoveAll(r => r.done);
            if (Root != null)
            {
                var due = new List<ScheduledItem>();
                Walk(Root, e => due.AddRange(e.items.Where(i => i.due <= NowMs)));
                foreach (var item in due)
                {
                    if (!item.owner.items.Contains(item)) continue;
                    if (item.every > 0) item.due = NowMs + item.every; else item.owner.items.Remove(item);
                    Guard(item.action);
                }
                var changed = new List<VisualElement>();
                Walk(Root, e =>
                {
                    var box = e.Box();
                    if (e.laidOut == null || !e.laidOut.Value.Equals(box)) { e.laidOut = box; changed.Add(e); }
                });
                foreach (var e in changed) Send(new GeometryChangedEvent { newRect = e.contentRect }, e, false);
            }
            if (_pendingScene != null) LoadScene(_pendingScene);
        }

        /// <summary>Ends the live scene (as when the game quits).</summary>
        public static void Quit()
        {
            EndScene();
            Scene = null;
            Root = null;
            SceneBehaviour = null;
        }

        // ── Input, as the engine sends it ───────────────────────────────────

        /// <summary>A click: picks the nearest pickable element, focuses it, sends ClickEvent, runs the control.</summary>
        public static void Click(VisualElement element)
        {
            var target = element;
            while (target != null && target.pickingMode == PickingMode.Ignore) target = target.parent;
            if (target == null) return;
            SetFocus(Focusable(target) ? target : null);
            Send(new ClickEvent(), target, true);
            if (!target.enabledInHierarchy) return;
            switch (target)
            {
                case Button b: Guard(b.clicked); break;
                case Toggle t: t.value = !t.value; break;
                case DropdownField d when d.choices.Count > 0:
                    d.value = d.choices[(d.choices.IndexOf(d.value) + 1) % d.choices.Count]; break;
            }
        }

        /// <summary>Typing into a field: focuses it and sets its value (a number for a slider, a choice for a dropdown).</summary>
        public static void TypeText(VisualElement field, string text)
        {
            if (!field.enabledInHierarchy) return;
            SetFocus(field);
            switch (field)
            {
                case TextField t: t.value = text; break;
                case Slider s when float.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var f): s.value = f; break;
                case Toggle t when bool.TryParse(text, out var on): t.value = on; break;
                case DropdownField d when d.choices.Contains(text): d.value = text; break;
            }
        }

        /// <summary>A key pressed in the element (focused first); Tab then moves the focus on.</summary>
        public static void Key(VisualElement element, KeyCode key)
        {
            SetFocus(element);
            Send(new KeyDownEvent { keyCode = key }, element, true);
            if (key != KeyCode.Tab || Root == null) return;
            var order = new List<VisualElement>();
            Walk(Root, e => { if (Focusable(e) && Shown(e) && e.enabledInHierarchy) order.Add(e); });
            var i = order.IndexOf(element);
            SetFocus(order.Count == 0 ? null : order[(i + 1) % order.Count]);
        }

        /// <summary>The focus leaves the element: FocusOutEvent.</summary>
        public static void FocusOut(VisualElement element)
        {
            if (_focused == element) _focused = null;
            Send(new FocusOutEvent(), element, true);
        }

        /// <summary>The mouse moves onto the element: MouseLeaveEvent to the one it left, MouseEnterEvent to it.</summary>
        public static void MouseEnter(VisualElement element)
        {
            if (_hovered == element) return;
            var left = _hovered;
            _hovered = element;
            if (left?.panel != null) Send(new MouseLeaveEvent(), left, false);
            Send(new MouseEnterEvent(), element, false);
        }

        /// <summary>Shown: neither it nor an ancestor has display None.</summary>
        public static bool Shown(VisualElement e)
        {
            for (var x = e; x != null; x = x.parent)
                if (x.style.display.value == DisplayStyle.None) return false;
            return true;
        }

        /// <summary>A player can act on it: a control, or a pickable element with its own handler.</summary>
        public static bool Clickable(VisualElement e) =>
            e is Button || e is TextField || e is Toggle || e is Slider || e is DropdownField
            || (e.pickingMode == PickingMode.Position && e.callbacks.Any(c => !c.trickle
                && (c.type == typeof(ClickEvent) || c.type == typeof(MouseEnterEvent) || c.type == typeof(KeyDownEvent))));

        // ── Inside the engine ───────────────────────────────────────────────

        static bool Focusable(VisualElement e) => e is Button || e is TextField || e is Toggle || e is Slider || e is DropdownField;

        internal static void SetFocus(VisualElement element)
        {
            if (element == _focused || (element != null && element.panel == null)) return;
            var old = _focused;
            _focused = element;
            if (old?.panel != null) Send(new FocusOutEvent(), old, true);
        }

        /// <summary>Dispatch: trickle-down from the root, the target, bubble-up; disabled elements' callbacks are skipped.</summary>
        internal static void Send(EventBase evt, VisualElement target, bool propagate)
        {
            evt.target = target;
            var path = new List<VisualElement>();
            if (propagate) for (var p = target.parent; p != null; p = p.parent) path.Insert(0, p);
            foreach (var e in path) if (Invoke(e, evt, true, false)) return;
            if (Invoke(target, evt, true, true)) return;
            for (var i = path.Count - 1; i >= 0; i--) if (Invoke(path[i], evt, false, true)) return;
        }

        static bool Invoke(VisualElement e, EventBase evt, bool trickle, bool bubble)
        {
            if (!e.enabledInHierarchy) return false;
            foreach (var c in e.callbacks.ToList())
                if (c.type == evt.GetType() && (c.trickle ? trickle : bubble))
                    Guard(() => c.callback.DynamicInvoke(evt));
            return evt.stopped;
        }

        internal static void Register(GameObject obj) => SceneObjects.Add(obj);

        internal static void Keep(GameObject obj)
        {
            if (SceneObjects.Remove(obj)) KeptObjects.Add(obj);
        }

        internal static void Enable(MonoBehaviour b)
        {
            b.alive = true;
            Call(b, "OnEnable");
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var r = new Coroutine { owner = owner, done = !owner.alive };
            if (r.done) return r;
            r.stack.Push(routine);
            Routines.Add(r);
            Step(r);
            return r;
        }

        /// <summary>Runs the routine to its next wait: a nested IEnumerator runs first to its end.</summary>
        static void Step(Coroutine r)
        {
            while (!r.done)
            {
                var top = r.stack.Peek();
                bool more = false, failed = true;
                Guard(() => { more = top.MoveNext(); failed = false; });
                if (failed) { r.done = true; return; }
                if (!more)
                {
                    r.stack.Pop();
                    r.done = r.stack.Count == 0;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator inner: r.stack.Push(inner); continue;
                    case WaitForSeconds w: r.waitUntil = Clock + w.seconds; return;
                    case AsyncOperation op: r.waitFor = op; return;
                    default: return;
                }
            }
        }

        internal static void RequestScene(string name) => _pendingScene = name;

        internal static void RequestStarted() => Interlocked.Increment(ref _pendingRequests);

        internal static void RequestEnded() => Interlocked.Decrement(ref _pendingRequests);

        static void EndScene()
        {
            foreach (var b in SceneObjects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
            {
                if (!b.alive) continue;
                b.alive = false;
                Call(b, "OnDisable");
            }
            foreach (var r in Routines) if (r.owner != null && !r.owner.alive) r.done = true;
            Routines.RemoveAll(r => r.done);
            SceneObjects.Clear();
            if (Root != null) Root.ownPanel = null;
            _focused = _hovered = null;
        }

        static IEnumerable<MonoBehaviour> LiveBehaviours() =>
            KeptObjects.Concat(SceneObjects).SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

        static void Walk(VisualElement e, Action<VisualElement> visit)
        {
            visit(e);
            foreach (var c in e.children.ToList()) Walk(c, visit);
        }

        /// <summary>Calls a message method (private OnEnable, OnDisable, Update) if the behaviour has it.</summary>
        static void Call(MonoBehaviour b, string message)
        {
            var key = (b.GetType(), message);
            if (!Messages.TryGetValue(key, out var m))
                Messages[key] = m = b.GetType().GetMethod(message,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (m != null) Guard(() => m.Invoke(b, null));
        }

        /// <summary>Game code that throws is logged and the frame goes on, as in the engine.</summary>
        static void Guard(Action action)
        {
            if (action == null) return;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Errors.Add(ex.ToString());
                Console.Error.WriteLine("Ausnahme: " + ex);
            }
        }
    }
}
