/*
 * Stand-in for UI Toolkit: the VisualElement tree with names, classes, inline style, enabled
 * state, focus, queries and event dispatch (trickle-down, target, bubble-up), and the controls
 * the game uses (Label, Button, TextField, Toggle, Slider, ScrollView).
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps an element tree in which contentContainer redirects Add, Insert, Clear, childCount and
    /// indexing, so a ScrollView's children go into its inner content element; panel and focus come
    /// from the root's panel_. SendEvent builds the ancestor path and runs trickle-down callbacks
    /// from the root to the target. It then runs the target's callbacks and HandleEventAtTarget,
    /// and finally bubble-up callbacks back to the root, ending early once propagation is stopped.
    /// Base fields raise ChangeEvent only when value changes, while SetValueWithoutNotify raises
    /// none.
    /// </summary>
    public enum DisplayStyle { Flex, None }
    public enum PickingMode { Position, Ignore }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct StyleEnum<T> where T : struct, Enum
    {
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public T value;
        public StyleKeyword keyword;
        public static implicit operator StyleEnum<T>(T v) => new(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new() { keyword = k };
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && a.value.Equals(b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && this == s;
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct Length
    {
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public float value;
        public LengthUnit unit;
        public static Length Percent(float value) => new(value, LengthUnit.Percent);
    }

    public struct StyleLength
    {
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public Length value;
        public StyleKeyword keyword;
        public static implicit operator StyleLength(float v) => new(new Length(v));
        public static implicit operator StyleLength(Length v) => new(v);
        public static implicit operator StyleLength(StyleKeyword k) => new() { keyword = k };
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public static implicit operator StyleFloat(float v) => new() { value = v };
    }

    public struct Translate
    {
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
        public Length x, y;
    }

    public struct StyleTranslate
    {
        public Translate value;
        public static implicit operator StyleTranslate(Translate v) => new() { value = v };
    }

    public struct Background
    {
        public Texture texture;
        public RenderTexture renderTexture;
        public static Background FromRenderTexture(RenderTexture t) => new() { renderTexture = t };
        public static Background FromTexture2D(Texture2D t) => new() { texture = t };
    }

    public struct StyleBackground
    {
        public Background value;
        public static implicit operator StyleBackground(Background v) => new() { value = v };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color v) => new() { value = v };
    }

    /// <summary>Inline style; unset values keep the keyword Null, as in UI Toolkit.</summary>
    public sealed class InlineStyle
    {
        public StyleEnum<DisplayStyle> display = StyleKeyword.Null;
        public StyleLength left = StyleKeyword.Null, top = StyleKeyword.Null, width = StyleKeyword.Null, height = StyleKeyword.Null;
        public StyleTranslate translate;
        public StyleBackground backgroundImage;
        public StyleColor color, backgroundColor;
        public StyleFloat opacity = 1f;
    }

    public class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; }
        public virtual void Focus() { }
        public virtual void Blur() { }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; internal set; }
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    /// <summary>The panel a UIDocument draws into.</summary>
    public sealed class Panel : IPanel
    {
        public VisualElement visualTree { get; internal set; }
        public FocusController focusController { get; } = new();
        public List<StyleRule> Rules { get; } = new();
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        internal readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks = new();

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase =>
            callbacks.Add((typeof(T), callback, useTrickleDown));
        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase =>
            callbacks.RemoveAll(c => c.type == typeof(T) && c.callback.Equals(callback) && c.phase == useTrickleDown);

        internal void Invoke(EventBase e, TrickleDown phase)
        {
            // Once propagation is stopped, later callbacks on this same element are skipped too,
            // so StopPropagation acts like StopImmediatePropagation here. In UI Toolkit,
            // StopPropagation still lets the current element's other callbacks run.
            foreach (var (type, callback, p) in callbacks.ToList())
                if (p == phase && type.IsInstanceOfType(e) && !e.isPropagationStopped)
                    callback.DynamicInvoke(e);
        }
    }

    public delegate void EventCallback<in T>(T evt);

    public class VisualElement : Focusable
    {
        internal readonly List<VisualElement> children = new();
        internal readonly List<string> classes = new();
        bool enabledSelf_ = true;
        internal Panel panel_;

        public string name { get; set; } = "";
        public InlineStyle style { get; } = new();
        public VisualElement parent { get; internal set; }
        public PickingMode pickingMode { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public virtual VisualElement contentContainer => this;
        /// <summary>
        /// Here hierarchy is the element itself, so hierarchy.Add and childCount still go through
        /// contentContainer. In UI Toolkit, hierarchy reaches the element's own children and
        /// bypasses contentContainer.
        /// </summary>
        public VisualElement hierarchy => this;
        public int childCount => contentContainer.children.Count;
        public IEnumerable<VisualElement> Children() => contentContainer.children;
        public VisualElement this[int index] => contentContainer.children[index];
        public IPanel panel => root.panel_;
        public FocusController focusController => panel?.focusController;
        VisualElement root => parent == null ? this : parent.root;

        public bool enabledSelf => enabledSelf_;
        public bool enabledInHierarchy => enabledSelf_ && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => enabledSelf_ = value;

        public void Add(VisualElement child)
        {
            var container = contentContainer;
            child.RemoveFromHierarchy();
            container.children.Add(child);
            child.parent = container;
        }

        public void Insert(int index, VisualElement child)
        {
            var container = contentContainer;
            child.RemoveFromHierarchy();
            container.children.Insert(index, child);
            child.parent = container;
        }

        public void Remove(VisualElement child)
        {
            // Removing an element that is not a child of this one does nothing here, or takes it
            // out of whatever parent it has; UI Toolkit throws an ArgumentException instead.
            if (child.parent?.children.Remove(child) == true) child.parent = null;
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void Clear()
        {
            foreach (var c in contentContainer.children) c.parent = null;
            contentContainer.children.Clear();
        }

        public IEnumerable<string> GetClasses() => classes;
        public void AddToClassList(string c) { if (!classes.Contains(c)) classes.Add(c); }
        public void RemoveFromClassList(string c) => classes.Remove(c);
        public bool ClassListContains(string c) => classes.Contains(c);
        public void EnableInClassList(string c, bool enable) { if (enable) AddToClassList(c); else RemoveFromClassList(c); }
        public void ToggleInClassList(string c) => EnableInClassList(c, !ClassListContains(c));

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var p = parent; p != null; p = p.parent) if (p is T t) return t;
            return null;
        }

        /// <summary>Every element below this one, depth first, this one included.</summary>
        public IEnumerable<VisualElement> Descendants() => new[] { this }.Concat(children.SelectMany(c => c.Descendants()));

        /// <summary>Whether the element is displayed: its own display, else its stylesheet's.</summary>
        public bool IsDisplayed()
        {
            if (style.display.keyword != StyleKeyword.Null) return style.display.value == DisplayStyle.Flex;
            var rules = (panel as Panel)?.Rules;
            return rules == null || StyleRule.Display(rules, this) != DisplayStyle.None;
        }

        public bool IsShown() => IsDisplayed() && (parent == null || parent.IsShown());

        public override void Focus()
        {
            // This sets the focused element even when focusable is false; UI Toolkit does not
            // focus an element that cannot take focus.
            if (panel?.focusController is { } fc) { fc.focusedElement = this; }
        }

        public override void Blur()
        {
            if (panel?.focusController is { } fc && fc.focusedElement == this) fc.focusedElement = null;
        }

        /// <summary>Sends an event: trickle down from the root, at the target, then bubble up.</summary>
        public void SendEvent(EventBase e)
        {
            e.target = this;
            var path = new List<VisualElement>();
            for (var p = parent; p != null; p = p.parent) path.Insert(0, p);
            foreach (var p in path) { p.Invoke(e, TrickleDown.TrickleDown); if (e.isPropagationStopped) return; }
            Invoke(e, TrickleDown.TrickleDown);
            Invoke(e, TrickleDown.NoTrickleDown);
            HandleEventAtTarget(e);
            for (var i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, TrickleDown.NoTrickleDown);
        }

        protected virtual void HandleEventAtTarget(EventBase e) { }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() { }
        public Button(Action clickEvent) { clicked += clickEvent; }

        /// <summary>A click: the ClickEvent goes through the tree and the button acts when enabled.</summary>
        public void Click()
        {
            if (!enabledInHierarchy) return;
            SendEvent(new ClickEvent());
        }

        protected override void HandleEventAtTarget(EventBase e)
        {
            if (e is ClickEvent && enabledInHierarchy) clicked?.Invoke();
        }
    }

    public abstract class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T value_;
        public string label { get; set; }
        public virtual T value
        {
            get => value_;
            set
            {
                if (EqualityComparer<T>.Default.Equals(value_, value)) return;
                var previous = value_;
                value_ = value;
                SendEvent(ChangeEvent<T>.GetPooled(previous, value));
            }
        }
        public void SetValueWithoutNotify(T newValue) => value_ = newValue;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
    }

    public static class NotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not CallbackEventHandler handler) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public class TextField : BaseField<string>
    {
        public TextField() { SetValueWithoutNotify(""); focusable = true; }
        public TextField(string label) : this() { this.label = label; }
        public int maxLength { get; set; } = -1;
        public bool isPasswordField { get; set; }
        public override string value
        {
            get => base.value;
            set => base.value = maxLength >= 0 && value?.Length > maxLength ? value[..maxLength] : value ?? "";
        }
        public string text => value;
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() { }
        public Toggle(string label) { this.label = label; }
        /// <summary>
        /// Here text and label are one value. In UI Toolkit, a Toggle's text is a separate string
        /// shown beside the checkbox.
        /// </summary>
        public string text { get => label; set => label = value; }
    }

    public class Slider : BaseField<float>
    {
        public Slider() : this(0, 10) { }
        public Slider(float start, float end) { lowValue = start; highValue = end; }
        public Slider(string label, float start = 0, float end = 10) : this(start, end) { this.label = label; }
        public float lowValue { get; set; }
        public float highValue { get; set; }
        public override float value
        {
            get => base.value;
            set => base.value = Mathf.Clamp(value, Mathf.Min(lowValue, highValue), Mathf.Max(lowValue, highValue));
        }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement content = new() { name = "unity-content-container" };
        public ScrollView() { children.Add(content); content.parent = this; }
        public override VisualElement contentContainer => content;
    }

    // ---------------------------------------------------------------- events

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() => isPropagationStopped = true;
        /// <summary>
        /// PreventDefault is ignored here; in UI Toolkit it cancels the element's default action,
        /// such as a button's click.
        /// </summary>
        public void PreventDefault() { }
    }

    public interface IEventHandler { }

    public class ClickEvent : EventBase { }

    public class KeyDownEvent : EventBase
    {
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
    }

    public class ChangeEvent<T> : EventBase
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previous, T next) => new() { previousValue = previous, newValue = next };
    }

    // ---------------------------------------------------------------- queries

    public static class UQueryExtensions
    {
        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);

        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            Query<T>(e, name, className).First();

        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            new(e.Descendants().OfType<T>().Where(x => (name == null || x.name == name) && (className == null || x.ClassListContains(className))));

        public static UQueryBuilder<VisualElement> Query(this VisualElement e, string name = null, string className = null) => Query<VisualElement>(e, name, className);
    }

    public readonly struct UQueryBuilder<T> where T : VisualElement
    {
        readonly IEnumerable<T> items;
        public UQueryBuilder(IEnumerable<T> items) { this.items = items; }
        public List<T> ToList() => items.ToList();
        public T First() => items.FirstOrDefault();
        public void ForEach(Action<T> action) { foreach (var i in items.ToList()) action(i); }
    }
}
