// Stand-in for BoneLib's BoneMenu: the real tree of pages and elements, which the stand-in game
// prints and whose entries it presses.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
        public string ElementTooltip { get; private set; } = "";
        public void SetTooltip(string tooltip) => ElementTooltip = tooltip ?? "";
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void ElementClicked() => _callback?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; private set; }
        public void SetValue(bool value) { Value = value; _callback?.Invoke(value); }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; Increment = increment; MinValue = min; MaxValue = max; _callback = callback; }
        public float Value { get; private set; }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        public void SetValue(float value) { Value = Mathf.Clamp(value, MinValue, MaxValue); _callback?.Invoke(Value); }
    }

    public class StringElement : Element
    {
        private readonly Action<string> _callback;
        public StringElement(string name, Color color, string value, Action<string> callback) : base(name, color) { Value = value ?? ""; _callback = callback; }
        public string Value { get; private set; }
        public void SetValue(string value) { Value = value ?? ""; _callback?.Invoke(Value); }
    }

    public class PageLinkElement : Element
    {
        public PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }
        public Page LinkedPage { get; }
    }

    public class Page
    {
        private readonly List<Element> _elements = new();

        public Page(string name, Color color, int maxElements = 0) { Name = name; Color = color; MaxElements = maxElements; }

        public static Page Root { get; } = new Page("Root", Color.white);

        public string Name { get; }
        public Color Color { get; }
        /// <summary>
        /// This stub only stores MaxElements and never splits a page, however many elements it
        /// gets, unlike BoneLib, where a page given a nonzero maximum moves the elements beyond it
        /// onto linked sub-pages.
        /// </summary>
        public int MaxElements { get; }
        public IReadOnlyList<Element> Elements => _elements;

        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, maxElements);
            if (createLink) _elements.Add(new PageLinkElement(page));
            return page;
        }

        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        public StringElement CreateString(string name, Color color, string startValue, Action<string> callback) => Add(new StringElement(name, color, startValue, callback));

        public void Remove(Element element) => _elements.Remove(element);
        public void RemovePage(Page page) => _elements.RemoveAll(e => e is PageLinkElement l && l.LinkedPage == page);
        public void RemoveAll() => _elements.Clear();

        private T Add<T>(T element) where T : Element { _elements.Add(element); return element; }
    }
}
