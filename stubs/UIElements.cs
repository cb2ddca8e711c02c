// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), with no layout engine: an element's
// layout is its style left/top/width/height, a size not set being its parent's (the root is a
// fixed screen). A ScrollView keeps its children in its content container, which is as tall as
// its lowest child reaches and moves up by the scroll offset.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Align { Auto, Center }
    public enum Position { Relative, Absolute }

    /// <summary>The inline style; with no style sheets, it is also the resolved style.</summary>
    public class InlineStyle
    {
        public DisplayStyle display;
        public Position position;
        public Align alignSelf;
        public Color backgroundColor;
        public float? left, top, width, height;
        public float paddingLeft, paddingRight, paddingTop, paddingBottom, marginLeft, marginRight, marginBottom, minWidth,
            borderTopLeftRadius, borderTopRightRadius, borderBottomLeftRadius, borderBottomRightRadius;
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public delegate void EventCallback<in T>(T evt);

    public abstract class EventBase : Il2CppSystem.Object
    {
        public IEventHandler target { get; set; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public class ClickEvent : EventBase<ClickEvent> { }

    public class VisualElement : Il2CppSystem.Object, IEventHandler
    {
        private const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        private readonly List<VisualElement> _children = new List<VisualElement>();
        private readonly List<string> _classes = new List<string>();
        private readonly List<KeyValuePair<Type, Action<EventBase>>> _callbacks = new List<KeyValuePair<Type, Action<EventBase>>>();

        public string name { get; set; }
        public InlineStyle style { get; } = new InlineStyle();
        public InlineStyle resolvedStyle => style;
        public VisualElement parent { get; private set; }

        /// <summary>Where Add and Insert put children, and what childCount and this[i] show.</summary>
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer._children.Count;
        public VisualElement this[int index] => contentContainer._children[index];
        public int IndexOf(VisualElement child) => contentContainer._children.IndexOf(child);
        public void Add(VisualElement child) => Insert(childCount, child);
        public void Insert(int index, VisualElement child) => contentContainer.HierarchyInsert(index, child);
        public void RemoveFromHierarchy() { parent?._children.Remove(this); parent = null; }

        internal void HierarchyInsert(int index, VisualElement child)
        {
            _children.Insert(index, child);
            child.parent = this;
        }

        public IEnumerable<string> GetClasses() => _classes;
        public bool ClassListContains(string cls) => _classes.Contains(cls);
        public void AddToClassList(string cls) { if (!_classes.Contains(cls)) _classes.Add(cls); }

        public virtual Rect layout
        {
            get
            {
                var p = parent != null ? parent.layout : new Rect(0f, 0f, ScreenWidth, ScreenHeight);
                return new Rect(style.left ?? 0f, style.top ?? 0f, style.width ?? p.width, style.height ?? p.height);
            }
        }

        /// <summary>The layout moved by the origins of all the parents.</summary>
        public Rect worldBound
        {
            get
            {
                var l = layout;
                if (parent == null) return l;
                var p = parent.worldBound;
                return new Rect(p.x + l.x, p.y + l.y, l.width, l.height);
            }
        }

        /// <summary>How far down the children reach, by their own top and height (or reach).</summary>
        internal float Reach()
        {
            float r = 0f;
            foreach (var c in _children) r = Math.Max(r, (c.style.top ?? 0f) + (c.style.height ?? c.Reach()));
            return r;
        }

        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new()
            => _callbacks.Add(new KeyValuePair<Type, Action<EventBase>>(typeof(T), e => callback((T)e)));

        /// <summary>Hands the event to the callbacks for its type on this element and its ancestors.</summary>
        public void SendEvent(EventBase e)
        {
            for (var c = this; c != null; c = c.parent)
                foreach (var cb in c._callbacks.ToArray())
                    if (cb.Key == e.GetType()) cb.Value(e);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Clickable
    {
        public event Action clicked;
        internal void Invoke() => clicked?.Invoke();
    }

    public class Button : TextElement
    {
        public Clickable clickable { get; } = new Clickable();
        /// <summary>A click on the button fires its clickable.</summary>
        public Button() { RegisterCallback<ClickEvent>(e => clickable.Invoke()); }
    }

    public class ScrollView : VisualElement
    {
        private readonly Content _content;
        private Vector2 _offset;
        public VisualElement contentViewport { get; } = new VisualElement();
        public override VisualElement contentContainer => _content;

        public ScrollView()
        {
            _content = new Content(this);
            HierarchyInsert(0, contentViewport);
            contentViewport.HierarchyInsert(0, _content);
        }

        /// <summary>Vertical only, and kept within 0..(content - viewport).</summary>
        public Vector2 scrollOffset
        {
            get => _offset;
            set => _offset = new Vector2(0f, Math.Clamp(value.y, 0f, Math.Max(0f, _content.layout.height - contentViewport.layout.height)));
        }

        private sealed class Content : VisualElement
        {
            private readonly ScrollView _view;
            public Content(ScrollView view) { _view = view; }
            public override Rect layout => new Rect(0f, -_view._offset.y, _view.layout.width, Reach());
        }
    }

    public class UIDocument : MonoBehaviour
    {
        public VisualElement rootVisualElement { get; } = new VisualElement();
    }
}
