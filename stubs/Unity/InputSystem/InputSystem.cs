/*
 * Stand-in for the Input System: devices (Keyboard, Mouse, Gamepad) whose controls the player
 * drives from its text commands, and InputActions with bindings, 2DVector composites, performed
 * callbacks, ReadValue and IsPressed, evaluated once a frame by the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal InputControl(InputDevice device, string name) { this.device = device; this.name = name; }
        public InputDevice device { get; }
        public string name { get; }
        public string path => "<" + device.layout + ">/" + name;
    }

    public class ButtonControl : InputControl
    {
        internal ButtonControl(InputDevice device, string name) : base(device, name) { }
        internal bool down, pressedThisFrame, releasedThisFrame;
        public bool isPressed => down;
        public bool wasPressedThisFrame => pressedThisFrame;
        public bool wasReleasedThisFrame => releasedThisFrame;
        public float ReadValue() => down ? 1 : 0;
    }

    public class Vector2Control : InputControl
    {
        internal Vector2Control(InputDevice device, string name) : base(device, name) { }
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public abstract class InputDevice
    {
        internal readonly Dictionary<string, InputControl> controls = new(StringComparer.OrdinalIgnoreCase);
        internal abstract string layout { get; }
        protected ButtonControl Button(string name) => (ButtonControl)(controls[name] = new ButtonControl(this, name));
        protected Vector2Control Stick(string name) => (Vector2Control)(controls[name] = new Vector2Control(this, name));

        /// <summary>A control by its name within the device, made on first use for keys.</summary>
        public InputControl this[string name] =>
            controls.TryGetValue(name, out var c) ? c : this is Keyboard ? Button(name) : null;

        /// <summary>Called by the player at the end of a frame: this-frame flags clear.</summary>
        internal void EndFrame()
        {
            foreach (var b in controls.Values.OfType<ButtonControl>()) b.pressedThisFrame = b.releasedThisFrame = false;
            if (this is Mouse m) m.delta.value = Vector2.zero;
        }
    }

    public sealed class Keyboard : InputDevice
    {
        /// <summary>
        /// Unity's Keyboard.current is null when no keyboard is attached; here it is always set.
        /// </summary>
        public static Keyboard current { get; } = new();
        internal override string layout => "Keyboard";
        public ButtonControl this[Key key] => (ButtonControl)this[key.ToString()];
    }

    public enum Key { None, Space, Enter, Escape, E, F, V, W, A, S, D }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
        Mouse() { leftButton = Button("leftButton"); rightButton = Button("rightButton"); position = Stick("position"); delta = Stick("delta"); }
        internal override string layout => "Mouse";
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
    }

    public sealed class Gamepad : InputDevice
    {
        /// <summary>No gamepad is attached here.</summary>
        public static Gamepad current => null;
        internal override string layout => "Gamepad";
    }

    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public sealed class InputAction : IDisposable
    {
        internal static readonly List<InputAction> Enabled = new();
        readonly List<Func<Vector2>> bindings = new();
        bool wasActive;

        public InputAction(string name = null, InputActionType type = default, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (binding != null) AddBinding(binding);
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase => !enabled ? InputActionPhase.Disabled : wasActive ? InputActionPhase.Performed : InputActionPhase.Waiting;

        public event Action<CallbackContext> started, performed, canceled;

        public BindingSyntax AddBinding(string path)
        {
            bindings.Add(() => Read(path));
            return new BindingSyntax(this);
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bindings.Add(() => new Vector2(Read(parts, "Right") - Read(parts, "Left"), Read(parts, "Up") - Read(parts, "Down")).normalized);
            return new CompositeSyntax(parts);
        }

        static float Read(Dictionary<string, string> parts, string part) => parts.TryGetValue(part, out var p) ? Read(p).x : 0;

        /// <summary>A control's value by path, e.g. "&lt;Keyboard&gt;/w" or "&lt;Mouse&gt;/delta".</summary>
        static Vector2 Read(string path)
        {
            var control = InputSystem.FindControl(path);
            return control switch
            {
                ButtonControl b => new Vector2(b.ReadValue(), 0),
                Vector2Control v => v.ReadValue(),
                _ => Vector2.zero,
            };
        }

        Vector2 Current() => bindings.Select(b => b()).OrderByDescending(v => v.sqrMagnitude).FirstOrDefault();

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (!enabled) return default;
            var v = Current();
            // Unity's ReadValue throws when TValue does not fit the bound control's value type.
            // Here float takes the x of the strongest binding, for example a composite's right
            // minus left. Bool is x above 0.5, and any type other than Vector2 fails the cast.
            object boxed = typeof(TValue) == typeof(float) ? v.x : typeof(TValue) == typeof(bool) ? v.x > 0.5f : v;
            return (TValue)boxed;
        }

        public bool IsPressed() => enabled && Current().sqrMagnitude > 0.25f;

        public void Enable() { if (!enabled) { enabled = true; Enabled.Add(this); wasActive = IsPressed(); } }
        public void Disable() { enabled = false; Enabled.Remove(this); wasActive = false; }
        public void Dispose() => Disable();

        /// <summary>Evaluated by the player each frame: a button performs on its press.</summary>
        internal void Evaluate()
        {
            var active = IsPressed() || (type != InputActionType.Button && Current() != Vector2.zero);
            var triggered = active && !wasActive;
            var ctx = new CallbackContext(this);
            // In Unity a Value action performs only when its value changes, and a PassThrough one
            // never starts or cancels. Here any non-button action performs on every frame it is
            // active, and PassThrough acts like Value.
            if (triggered) { started?.Invoke(ctx); performed?.Invoke(ctx); }
            else if (active && type != InputActionType.Button) performed?.Invoke(ctx);
            else if (!active && wasActive) canceled?.Invoke(ctx);
            wasActive = active;
        }

        public readonly struct CallbackContext
        {
            public CallbackContext(InputAction action) { this.action = action; }
            public InputAction action { get; }
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
            public bool performed => action.phase == InputActionPhase.Performed;
        }

        public readonly struct BindingSyntax
        {
            readonly InputAction action;
            internal BindingSyntax(InputAction action) { this.action = action; }
        }

        public readonly struct CompositeSyntax
        {
            readonly Dictionary<string, string> parts;
            internal CompositeSyntax(Dictionary<string, string> parts) { this.parts = parts; }
            public CompositeSyntax With(string name, string binding) { parts[name] = binding; return this; }
        }
    }

    public static class InputSystem
    {
        static readonly InputDevice[] Devices = { Keyboard.current, Mouse.current };

        /// <summary>The control at a path such as "&lt;Keyboard&gt;/e", or null for a device that is not here.</summary>
        public static InputControl FindControl(string path)
        {
            var end = path.IndexOf('>');
            if (!path.StartsWith("<") || end < 0) return null;
            var device = Devices.FirstOrDefault(d => string.Equals(d.layout, path[1..end], StringComparison.OrdinalIgnoreCase));
            // Unity finds no control for an unknown name, but here the keyboard makes a new button
            // for any name, so "<Keyboard>/anything" always resolves. Paths must take the form
            // "<Layout>/name", with no wildcards or usages.
            return device?[path[(end + 2)..]];
        }

        /// <summary>Presses or releases a button control; the player calls this for its key commands.</summary>
        public static bool SetButton(string path, bool down)
        {
            if (FindControl(path) is not ButtonControl b) return false;
            if (down && !b.down) b.pressedThisFrame = true;
            if (!down && b.down) b.releasedThisFrame = true;
            b.down = down;
            return true;
        }

        /// <summary>Moves the pointer: the delta is what moved since the last frame.</summary>
        public static void SetPointer(Vector2 position)
        {
            var mouse = Mouse.current;
            mouse.delta.value += position - mouse.position.value;
            mouse.position.value = position;
        }

        /// <summary>Runs the enabled actions once; called by the player after it applied the frame's input.</summary>
        public static void Update()
        {
            foreach (var action in InputAction.Enabled.ToList()) action.Evaluate();
        }

        /// <summary>Clears the this-frame flags; called by the player at the end of each frame.</summary>
        public static void EndFrame()
        {
            foreach (var d in Devices) d.EndFrame();
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>
    /// Empty here, where Unity's module sends pointer and navigation input to the UI through the
    /// EventSystem.
    /// </summary>
    public class InputSystemUIInputModule : MonoBehaviour { }
}
