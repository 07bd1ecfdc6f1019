// Stand-in for Unity's UI Toolkit: UIDocument loading a UXML file, VisualElement with names, classes,
// inline styles (px or % of the parent, the root being the screen) and events that bubble up; the controls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public VisualElement target { get; set; }
        internal bool stopped;
        public void StopPropagation() => stopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class MouseEventBase<T> : EventBase<T> where T : MouseEventBase<T>, new()
    {
        public int button;
        public Vector2 mousePosition;
        public Vector2 localMousePosition;
    }

    public class MouseDownEvent : MouseEventBase<MouseDownEvent> { }
    public class MouseMoveEvent : MouseEventBase<MouseMoveEvent> { }
    public class MouseUpEvent : MouseEventBase<MouseUpEvent> { }
    public class MouseEnterEvent : MouseEventBase<MouseEnterEvent> { }
    public class MouseLeaveEvent : MouseEventBase<MouseLeaveEvent> { }
    public class ClickEvent : EventBase<ClickEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue;
        public T newValue;
    }

    public enum LengthUnit { Pixel, Percent }
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }

    public struct Length
    {
        public float value;
        public LengthUnit unit;
        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public override string ToString() => unit == LengthUnit.Percent ? $"{value:0.#}%" : $"{value:0.#}px";
    }

    public struct StyleLength
    {
        public Length value;
        internal bool set;
        public StyleLength(Length value) { this.value = value; set = true; }
        public StyleLength(float value) : this(new Length(value)) { }
        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
    }

    public struct StyleFloat
    {
        public float value;
        public static implicit operator StyleFloat(float value) => new StyleFloat { value = value };
    }

    public struct StyleColor
    {
        public Color value;
        public static implicit operator StyleColor(Color value) => new StyleColor { value = value };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T> { value = value };
    }

    public struct StyleBackground
    {
        public Texture2D texture;
        public StyleBackground(Texture2D texture) => this.texture = texture;
    }

    public class IStyle
    {
        public StyleLength width, height, minWidth, minHeight, left, top, marginRight, paddingBottom, paddingLeft, paddingRight, paddingTop;
        public StyleFloat flexGrow, flexShrink;
        public StyleColor color, backgroundColor;
        public StyleEnum<DisplayStyle> display;
        public StyleEnum<Position> position;
        public StyleEnum<FlexDirection> flexDirection;
        public StyleEnum<Align> alignItems;
        public StyleEnum<TextAnchor> unityTextAlign;
        public StyleBackground backgroundImage;
    }

    public class IResolvedStyle
    {
        readonly VisualElement element;
        internal IResolvedStyle(VisualElement element) => this.element = element;
        public float width => element.Resolve(true);
        public float height => element.Resolve(false);
    }

    public class VisualElement
    {
        public string name;
        public string tooltip;
        public object userData;
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new IStyle();
        public IResolvedStyle resolvedStyle => new IResolvedStyle(this);
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        internal static VisualElement mouseCapture;
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly List<(Type type, Delegate callback)> callbacks = new List<(Type, Delegate)>();

        public void Add(VisualElement child)
        {
            child.RemoveFromHierarchy();
            child.parent = this;
            children.Add(child);
        }

        public void Clear()
        {
            foreach (VisualElement child in children) child.parent = null;
            children.Clear();
        }

        public void RemoveFromHierarchy()
        {
            parent?.children.Remove(this);
            parent = null;
        }

        public IEnumerable<VisualElement> Children() => children.ToList();
        public IEnumerable<string> GetClasses() => classes;
        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);
        public void SetEnabled(bool value) => enabledSelf = value;
        public void CaptureMouse() => mouseCapture = this;
        public void ReleaseMouse() { if (mouseCapture == this) mouseCapture = null; }

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
            => callbacks.Add((typeof(TEventType), callback));

        // Событие идёт от цели вверх по родителям, пока его не остановят
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            for (VisualElement element = this; element != null && !e.stopped; element = element.parent)
                foreach (var (type, callback) in element.callbacks.ToList())
                    if (type == e.GetType()) Engine.Try(() => callback.DynamicInvoke(e));
        }

        internal IEnumerable<VisualElement> Descendants()
        {
            yield return this;
            foreach (VisualElement child in children.ToList())
                foreach (VisualElement d in child.Descendants()) yield return d;
        }

        /// <summary>
        /// Unity's resolvedStyle comes from the layout engine. This stub works only from the style:
        /// a set width (or height, else min-height) in px is taken as is, a percent is of the
        /// parent's resolved size, and an unset one takes the parent's size, up to Screen at the
        /// root. For example, with Screen.width 800 and no width set on the parent, a width of 25%
        /// gives 200. Padding, margins, flex and min-width are ignored.
        /// </summary>
        internal float Resolve(bool horizontal)
        {
            float parentSize = parent != null ? parent.Resolve(horizontal) : horizontal ? Screen.width : Screen.height;
            StyleLength s = horizontal ? style.width : style.height.set ? style.height : style.minHeight;
            if (!s.set) return parentSize;
            return s.value.unit == LengthUnit.Percent ? parentSize * s.value.value / 100f : s.value.value;
        }
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Query<T>(name, className).FirstOrDefault();

        public static List<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
            => e.Descendants().OfType<T>().Where(x => (name == null || x.name == name) && (className == null || x.ClassListContains(className))).ToList();
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) => this.text = text;
    }

    public class Button : TextElement
    {
        public event Action clicked;
        public Button() => RegisterCallback<ClickEvent>(e => clicked?.Invoke());
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            ((VisualElement)control).RegisterCallback(callback);
            return true;
        }
    }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        protected T m_Value;

        public T value
        {
            get => m_Value;
            set
            {
                T previous = m_Value;
                SetValueWithoutNotify(value);
                if (!EqualityComparer<T>.Default.Equals(previous, m_Value))
                    SendEvent(new ChangeEvent<T> { previousValue = previous, newValue = m_Value });
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public TextField() => m_Value = "";
    }

    public class Slider : BaseField<float>
    {
        /// <summary>
        /// Changing lowValue or highValue does not re-clamp the current value here, while Unity's
        /// slider clamps it when either bound changes.
        /// </summary>
        public float lowValue;
        public float highValue = 10f;
        public override void SetValueWithoutNotify(float newValue) => m_Value = Math.Clamp(newValue, lowValue, highValue);
    }

    public class ProgressBar : VisualElement
    {
        public float value;
    }

    public class ScrollView : VisualElement
    {
        public float mouseWheelScrollSize = 18f;
    }

    public class ListView : VisualElement
    {
        public IList itemsSource;
        public Func<VisualElement> makeItem;
        public Action<VisualElement, int> bindItem;
        public int selectedIndex = -1;
        internal readonly ScrollView scrollView = new ScrollView();

        public ListView() => Add(scrollView);

        // Строка на каждый элемент внутри ScrollView
        public void Rebuild()
        {
            scrollView.Clear();
            if (itemsSource == null || makeItem == null) return;
            // Unity's ListView makes and binds rows only for the items in view and reuses them,
            // while this stub makes and binds one row per item on each Rebuild.
            for (int i = 0; i < itemsSource.Count; i++)
            {
                VisualElement row = makeItem();
                bindItem?.Invoke(row, i);
                scrollView.Add(row);
            }
        }

        /// <summary>
        /// Does nothing in this stub, while Unity scrolls the list so the item at index is visible.
        /// </summary>
        public void ScrollToItem(int index) { }
    }

    public class VisualTreeAsset : Object
    {
        public string path;

        // Каждый тег UXML становится элементом своего типа; name, class, text, value и style сохраняются
        public VisualElement CloneTree()
        {
            // Unity's CloneTree returns a TemplateContainer, but here the root is a plain
            // VisualElement named root.
            var root = new VisualElement { name = "root" };
            foreach (XElement x in XDocument.Load(Path.Combine(AppContext.BaseDirectory, path)).Root.Elements()) root.Add(Create(x));
            return root;
        }

        static VisualElement Create(XElement x)
        {
            Type type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + x.Name.LocalName) ?? typeof(VisualElement);
            var e = (VisualElement)Activator.CreateInstance(type);
            e.name = (string)x.Attribute("name");
            e.tooltip = (string)x.Attribute("tooltip");
            foreach (string c in ((string)x.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (e is TextElement t) t.text = (string)x.Attribute("text") ?? "";
            if (e is Slider s)
            {
                s.lowValue = Number(x, "low-value", 0);
                s.highValue = Number(x, "high-value", 10);
                s.SetValueWithoutNotify(Number(x, "value", 0));
            }
            foreach (string rule in ((string)x.Attribute("style") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = rule.Split(':');
                string v = kv[1].Trim();
                var length = new StyleLength(new Length(float.Parse(v.TrimEnd('%', 'p', 'x'), CultureInfo.InvariantCulture), v.EndsWith("%") ? LengthUnit.Percent : LengthUnit.Pixel));
                // Only width, height and min-height are applied, and each value must be a number
                // with an optional px or % suffix, while Unity's UXML takes any inline style
                // property.
                switch (kv[0].Trim())
                {
                    case "width": e.style.width = length; break;
                    case "height": e.style.height = length; break;
                    case "min-height": e.style.minHeight = length; break;
                }
            }
            foreach (XElement child in x.Elements()) e.Add(Create(child));
            return e;
        }

        static float Number(XElement x, string attribute, float fallback)
            => x.Attribute(attribute) is XAttribute a ? float.Parse(a.Value, CultureInfo.InvariantCulture) : fallback;
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualTreeAsset visualTreeAsset;
        VisualElement root;
        /// <summary>
        /// The tree is cloned once, on first read, and then kept, while Unity's UIDocument builds
        /// its root when the component is enabled.
        /// </summary>
        public VisualElement rootVisualElement => root ??= visualTreeAsset.CloneTree();
    }
}
