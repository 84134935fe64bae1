// Stand-in for the engine's UI Toolkit (namespace UnityEngine.UIElements): the element tree,
// classes, inline styles, the scheduler, events and the controls src/ builds its screens from.
// Only the members src/ calls; layout is the absolute positions on a 1920 x 1080 root.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler { }

    public interface IPanel { }

    internal sealed class Panel : IPanel { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public enum PickingMode { Position, Ignore }

    public enum Position { Relative, Absolute }

    public enum DisplayStyle { Flex, None }

    public enum ScrollerVisibility { Auto, Hidden }

    public enum ScrollViewMode { Vertical }

    /// <summary>A node of the screen: children, classes, inline style, callbacks, scheduled items.</summary>
    public class VisualElement : IEventHandler, IVisualElementScheduler
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        internal readonly List<string> classes = new List<string>();
        internal readonly List<(System.Type type, Delegate callback, bool trickle)> callbacks =
            new List<(System.Type, Delegate, bool)>();
        internal readonly List<ScheduledItem> items = new List<ScheduledItem>();
        internal readonly InlineStyle inline = new InlineStyle();
        internal IPanel ownPanel;
        internal bool enabledSelf = true;
        internal Rect? laidOut;

        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; }
        public VisualElement parent { get; private set; }
        public IPanel panel => parent != null ? parent.panel : ownPanel;
        public IStyle style => inline;
        public IVisualElementScheduler schedule => this;
        /// <summary>
        /// Style sheets are dropped because the set's Add does nothing, so classes change no style
        /// here. Unity applies a sheet's rules to the matching elements.
        /// </summary>
        public VisualElementStyleSheetSet styleSheets => default;
        public int childCount => children.Count;
        public VisualElement this[int index] => children[index];
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            foreach (var c in children) c.parent = null;
            children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent = null;
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void AddToClassList(string className)
        {
            if (!classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public bool ClassListContains(string className) => classes.Contains(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>Takes the keyboard focus; the element that had it gets a FocusOutEvent.</summary>
        public void Focus() => Motor.SetFocus(this);

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            // Each call adds an entry, so a callback registered twice runs twice. Unity ignores a
            // registration already made for the same phase.
            callbacks.Add((typeof(TEventType), callback, useTrickleDown == TrickleDown.TrickleDown));
        }

        /// <summary>Own box: the absolute position set inline, else the parent's size.</summary>
        public Rect contentRect => panel == null ? default : new Rect(0f, 0f, Box().width, Box().height);

        /// <summary>Box in root coordinates.</summary>
        public Rect worldBound
        {
            get
            {
                if (panel == null) return default;
                var b = Box();
                for (var p = parent; p != null; p = p.parent)
                {
                    var pb = p.Box();
                    b.x += pb.x;
                    b.y += pb.y;
                }
                return b;
            }
        }

        /// <summary>Box relative to the parent.</summary>
        internal Rect Box()
        {
            // No flex layout runs here: left, top, width and height come only from inline values.
            // An element without them sits at its parent's origin with the parent's full size, and
            // padding, margin, position and maxWidth are ignored, whereas Unity's layout engine
            // computes all of these.
            var size = parent == null ? new Rect(0f, 0f, 1920f, 1080f) : parent.Box();
            var s = inline;
            return new Rect(s.left.isSet ? s.left.value.value : 0f, s.top.isSet ? s.top.value.value : 0f,
                s.width.isSet ? s.width.value.value : size.width, s.height.isSet ? s.height.value.value : size.height);
        }

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem { owner = this, action = timerUpdateEvent, due = Motor.NowMs };
            items.Add(item);
            return item;
        }
    }

    /// <summary>The inline style: reads back what was set.</summary>
    public interface IStyle
    {
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength maxWidth { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleFloat opacity { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleBackground backgroundImage { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleEnum<Position> position { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength maxWidth { get; set; }
        public StyleLength paddingLeft { get; set; }
        public StyleLength paddingRight { get; set; }
        public StyleLength paddingBottom { get; set; }
        public StyleLength marginTop { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleLength borderTopLeftRadius { get; set; }
        public StyleLength borderTopRightRadius { get; set; }
        public StyleLength borderBottomLeftRadius { get; set; }
        public StyleLength borderBottomRightRadius { get; set; }
        public StyleFloat flexShrink { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleBackground backgroundImage { get; set; }
    }

    public struct Length
    {
        public float value;
    }

    public struct StyleLength
    {
        internal bool isSet;

        public StyleLength(float v) { value = new Length { value = v }; isSet = true; }

        public Length value { get; }

        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleFloat
    {
        internal float value;

        public static implicit operator StyleFloat(float v) => new StyleFloat { value = v };
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; private set; }

        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T> { value = v };
    }

    /// <summary>A background image; it keeps its texture so a test can tell which picture an element shows.</summary>
    public struct StyleBackground
    {
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; }
        public Background value;
    }

    public struct Background
    {
        public Texture2D texture;
    }

    public sealed class StyleSheet : Object { }

    public struct VisualElementStyleSheetSet
    {
        public void Add(StyleSheet styleSheet) { }
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
    }

    /// <summary>Runs on a frame once due, while its element is on a panel.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal VisualElement owner;
        internal Action action;
        internal long due;
        internal long every;

        public IVisualElementScheduledItem StartingIn(long delayMs) { due = Motor.NowMs + delayMs; return this; }

        public IVisualElementScheduledItem Every(long intervalMs) { every = intervalMs; return this; }

        /// <summary>
        /// Pausing removes the item for good here, while Unity keeps a paused item so that it can
        /// be resumed.
        /// </summary>
        public void Pause() => owner.items.Remove(this);
    }

    public static class UQueryExtensions
    {
        /// <summary>The element and its descendants that carry the class (and name, ignored).</summary>
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null)
            where T : VisualElement
        {
            var found = new List<T>();
            void Walk(VisualElement x)
            {
                if (x is T t && (className == null || x.ClassListContains(className))) found.Add(t);
                foreach (var c in x.children) Walk(c);
            }
            Walk(e);
            return new UQueryBuilder<T>(found);
        }
    }

    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly List<T> _found;

        internal UQueryBuilder(List<T> found) { _found = found; }

        public List<T> ToList() => new List<T>(_found);
    }

    /// <summary>The document of a scene: its root element is on a panel from the start.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement { ownPanel = new Panel() };
    }

    // ── Events ──────────────────────────────────────────────────────────────

    public abstract class EventBase
    {
        internal bool stopped;

        public IEventHandler target { get; internal set; }

        public void StopPropagation() => stopped = true;
    }

    public sealed class ClickEvent : EventBase { }

    public sealed class KeyDownEvent : EventBase
    {
        public KeyCode keyCode { get; internal set; }
    }

    public sealed class FocusOutEvent : EventBase { }

    public sealed class MouseEnterEvent : EventBase { }

    public sealed class MouseLeaveEvent : EventBase { }

    public sealed class GeometryChangedEvent : EventBase
    {
        public Rect newRect { get; internal set; }
    }

    public sealed class ChangeEvent<T> : EventBase
    {
        public T newValue { get; internal set; }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control,
            EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    // ── Controls ────────────────────────────────────────────────────────────

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement
    {
        public Label(string text) { this.text = text; }
    }

    /// <summary>A button; its action runs on a click while it is enabled.</summary>
    public class Button : TextElement
    {
        internal readonly Action clicked;

        public Button(Action clickEvent) { clicked = clickEvent; }
    }

    public sealed class Image : VisualElement { }

    public class ScrollView : VisualElement
    {
        public ScrollView() { }
        public ScrollView(ScrollViewMode scrollViewMode) { }

        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        /// <summary>
        /// The offset is only stored and moves no child here, whereas Unity's ScrollView scrolls
        /// its content by it.
        /// </summary>
        public Vector2 scrollOffset { get; set; }
    }

    /// <summary>A labelled field; setting a new value sends a ChangeEvent while on a panel.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType _value;

        protected BaseField(string label) { this.label = label; }

        public string label { get; set; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value)) return;
                _value = value;
                if (panel != null) Motor.Send(new ChangeEvent<TValueType> { newValue = value }, this, true);
            }
        }
    }

    public interface ITextEdition
    {
        string placeholder { get; set; }
        bool hidePlaceholderOnFocus { get; set; }
    }

    public class TextField : BaseField<string>, ITextEdition
    {
        public TextField() : this(null) { }

        public TextField(string label) : base(label)
        {
            value = string.Empty;
            labelElement = new Label(label);
        }

        public Label labelElement { get; }
        public bool multiline { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public ITextEdition textEdition => this;
        string ITextEdition.placeholder { get; set; }
        bool ITextEdition.hidePlaceholderOnFocus { get; set; }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle(string label) : base(label) { }
    }

    public class Slider : BaseField<float>
    {
        readonly float _low, _high;

        public Slider(string label, float start, float end) : base(label) { _low = start; _high = end; }

        public bool showInputField { get; set; }

        public override float value
        {
            get => base.value;
            set => base.value = Math.Clamp(value, _low, _high);
        }
    }

    public class DropdownField : BaseField<string>
    {
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label)
        {
            this.choices = choices;
            value = defaultIndex >= 0 && defaultIndex < choices.Count ? choices[defaultIndex] : null;
        }

        public List<string> choices { get; set; }
    }
}
