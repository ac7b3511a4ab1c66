/*
 * Stand-in for UI Toolkit's assets and document: UXML trees (element type by tag, with name,
 * class, text, label, value, low-value, high-value, max-length and password attributes), USS/TSS
 * style sheets (the display rules of simple selectors), PanelSettings, UIDocument and
 * RuntimePanelUtils. Resources loads .uxml as a VisualTreeAsset and .uss/.tss as a style sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public class StyleSheet : Object
    {
        public List<StyleRule> Rules { get; } = new();

        public static StyleSheet FromFile(string path) => Parse<StyleSheet>(path);

        internal static T Parse<T>(string path) where T : StyleSheet, new()
        {
            var sheet = new T { name = Path.GetFileNameWithoutExtension(path) };
            var text = Regex.Replace(File.ReadAllText(path), @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match import in Regex.Matches(text, @"@import\s+url\(""?([^"")]+)""?\);"))
            {
                var target = Path.Combine(Path.GetDirectoryName(path)!, import.Groups[1].Value.Replace("project://database/", ""));
                if (File.Exists(target)) sheet.Rules.AddRange(FromFile(target).Rules);
            }
            foreach (Match rule in Regex.Matches(text, @"([^{}@;]+)\{([^}]*)\}"))
            {
                // Only display: none or flex is kept from a rule. Unity's style sheets apply every
                // property, so sizes, colours and the rest of the USS have no effect here.
                var display = Regex.Match(rule.Groups[2].Value, @"display\s*:\s*(none|flex)");
                if (!display.Success) continue;
                foreach (var selector in rule.Groups[1].Value.Split(','))
                    sheet.Rules.Add(new StyleRule(selector.Trim(), display.Groups[1].Value == "none" ? DisplayStyle.None : DisplayStyle.Flex));
            }
            return sheet;
        }
    }

    public sealed class ThemeStyleSheet : StyleSheet
    {
        public static new ThemeStyleSheet FromFile(string path) => Parse<ThemeStyleSheet>(path);
    }

    /// <summary>A display rule for a selector of classes, names and types (descendant parts allowed).</summary>
    public sealed class StyleRule
    {
        readonly string[][] parts;
        public StyleRule(string selector, DisplayStyle display)
        {
            Selector = selector;
            Display_ = display;
            parts = selector.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => Regex.Split(p.Split(':')[0], @"(?=[.#])").Where(x => x != "").ToArray()).ToArray();
            Specificity = parts.Sum(p => p.Sum(x => x[0] == '#' ? 100 : x[0] == '.' ? 10 : 1));
        }

        public string Selector { get; }
        public DisplayStyle Display_ { get; }
        int Specificity { get; }

        bool Simple(VisualElement e, string[] simple) => simple.All(x =>
            x[0] == '#' ? e.name == x[1..] : x[0] == '.' ? e.ClassListContains(x[1..]) : x == "*" || e.GetType().Name == x);

        bool Matches(VisualElement e)
        {
            // Any selector with a pseudo-class such as :hover never matches here. UI Toolkit
            // applies such a rule while the element is in that state.
            if (Selector.Contains(':') || !Simple(e, parts[^1])) return false;
            var i = parts.Length - 2;
            for (var p = e.parent; p != null && i >= 0; p = p.parent)
                if (Simple(p, parts[i])) i--;
            return i < 0;
        }

        /// <summary>The display the most specific matching rule gives, the later one on a tie.</summary>
        public static DisplayStyle? Display(IEnumerable<StyleRule> rules, VisualElement e) =>
            rules.Where(r => r.Matches(e)).OrderBy(r => r.Specificity).Select(r => (DisplayStyle?)r.Display_).LastOrDefault();
    }

    public sealed class VisualTreeAsset : Object
    {
        XElement document;
        readonly List<StyleSheet> sheets = new();

        public static VisualTreeAsset FromFile(string path)
        {
            var asset = new VisualTreeAsset { name = Path.GetFileNameWithoutExtension(path), document = XElement.Load(path) };
            foreach (var style in asset.document.Descendants().Where(e => e.Name.LocalName == "Style"))
            {
                var src = ((string)style.Attribute("src"))?.Replace("project://database/", "").Split('?')[0];
                var file = src == null ? null : Path.Combine(Path.GetDirectoryName(path)!, src);
                if (file != null && File.Exists(file)) asset.sheets.Add(StyleSheet.FromFile(file));
            }
            return asset;
        }

        public IEnumerable<StyleSheet> StyleSheets => sheets;

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            foreach (var child in document.Elements()) if (Build(child) is { } e) container.Add(e);
            return container;
        }

        static readonly Dictionary<string, Func<VisualElement>> Tags = new()
        {
            ["VisualElement"] = () => new VisualElement(),
            ["Label"] = () => new Label(),
            ["Button"] = () => new Button(),
            ["TextField"] = () => new TextField(),
            ["Toggle"] = () => new Toggle(),
            ["Slider"] = () => new Slider(),
            ["ScrollView"] = () => new ScrollView(),
        };

        static VisualElement Build(XElement x)
        {
            // A tag outside this table is dropped together with all its children. In Unity, UXML
            // also builds other controls and templates.
            if (!Tags.TryGetValue(x.Name.LocalName, out var make)) return null;
            var e = make();
            string Attr(string n) => (string)x.Attribute(n);
            e.name = Attr("name") ?? "";
            foreach (var c in (Attr("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (Attr("style") is { } inline && Regex.Match(inline, @"display\s*:\s*(none|flex)") is { Success: true } d)
                e.style.display = d.Groups[1].Value == "none" ? DisplayStyle.None : DisplayStyle.Flex;
            if (Attr("focusable") is { } f) e.focusable = f == "true";
            if (Attr("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            switch (e)
            {
                case TextElement t when Attr("text") is { } text: t.text = text; break;
                case TextField t:
                    t.label = Attr("label");
                    if (Attr("max-length") is { } max) t.maxLength = int.Parse(max, CultureInfo.InvariantCulture);
                    t.isPasswordField = Attr("password") == "true";
                    if (Attr("value") is { } tv) t.SetValueWithoutNotify(tv);
                    break;
                case Toggle t:
                    t.label = Attr("label") ?? Attr("text");
                    t.SetValueWithoutNotify(Attr("value") == "true");
                    break;
                case Slider s:
                    s.label = Attr("label");
                    if (Attr("low-value") is { } low) s.lowValue = float.Parse(low, CultureInfo.InvariantCulture);
                    if (Attr("high-value") is { } high) s.highValue = float.Parse(high, CultureInfo.InvariantCulture);
                    if (Attr("value") is { } sv) s.SetValueWithoutNotify(float.Parse(sv, CultureInfo.InvariantCulture));
                    break;
            }
            foreach (var child in x.Elements()) if (Build(child) is { } c) e.Add(c);
            return e;
        }
    }

    public class TemplateContainer : VisualElement { }

    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet;
        public PanelScaleMode scaleMode;
        public Vector2Int referenceResolution;
        public float match;
        internal readonly Panel panel = new();

        /// <summary>The scale from panel units to screen pixels.</summary>
        public float Scale => scaleMode != PanelScaleMode.ScaleWithScreenSize || referenceResolution.x == 0 ? 1f :
            Mathf.Pow(2, Mathf.LerpUnclamped(MathF.Log2((float)Screen.width / referenceResolution.x), MathF.Log2((float)Screen.height / referenceResolution.y), match));
    }

    public class UIDocument : MonoBehaviour
    {
        public PanelSettings panelSettings;
        public VisualTreeAsset visualTreeAsset;
        VisualElement root;

        /// <summary>Every live document, for the player's input and display.</summary>
        public static readonly List<UIDocument> Active = new();

        public VisualElement rootVisualElement => root;

        void OnEnable()
        {
            root = new VisualElement { name = "document-root" };
            var panel = panelSettings?.panel ?? new Panel();
            panel.visualTree = root;
            panel.Rules.Clear();
            if (panelSettings?.themeStyleSheet != null) panel.Rules.AddRange(panelSettings.themeStyleSheet.Rules);
            if (visualTreeAsset != null)
            {
                foreach (var sheet in visualTreeAsset.StyleSheets) panel.Rules.AddRange(sheet.Rules);
                root.Add(visualTreeAsset.Instantiate());
            }
            root.panel_ = panel;
            Active.Add(this);
        }

        void OnDisable() => Active.Remove(this);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>A world position in panel coordinates (top-left origin, panel units).</summary>
        public static Vector2 CameraTransformWorldToPanel(IPanel panel, Vector3 worldPosition, Camera camera)
        {
            var screen = camera.WorldToScreenPoint(worldPosition);
            var scale = UIDocument.Active.FirstOrDefault(d => d.rootVisualElement?.panel == panel)?.panelSettings?.Scale ?? 1f;
            return new Vector2(screen.x, Screen.height - screen.y) / scale;
        }
    }
}
