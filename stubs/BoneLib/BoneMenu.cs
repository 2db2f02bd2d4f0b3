// Stand-in for BoneLib's BoneMenu: pages of elements kept in order, so a player's press can be
// played: a function runs, a bool flips, a float or an int steps within its range; each then calls
// its action.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; }
        public Color ElementColor { get; }
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page("Root", Color.white);
        public List<Element> Elements { get; } = new();

        private Page(string name, Color color) : base(name, color) { }

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback) => Add(new BoolElement(name, color, startValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));
        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback) =>
            Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));
    }

    public class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public bool Value { get; set; }
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }

        public void Press()
        {
            Value = !Value;
            _callback?.Invoke(Value);
        }
    }

    public class FloatElement : Element
    {
        private readonly Action<float> _callback;
        private readonly float _step, _min, _max;
        public float Value { get; set; }

        public FloatElement(string name, Color color, float value, float step, float min, float max, Action<float> callback) : base(name, color)
        {
            Value = value; _step = step; _min = min; _max = max; _callback = callback;
        }

        public void Increment() => Set(Value + _step);
        public void Decrement() => Set(Value - _step);

        private void Set(float v)
        {
            Value = Mathf.Clamp(v, _min, _max);
            _callback?.Invoke(Value);
        }
    }

    public class IntElement : Element
    {
        private readonly Action<int> _callback;
        private readonly int _step, _min, _max;
        public int Value { get; set; }

        public IntElement(string name, Color color, int value, int step, int min, int max, Action<int> callback) : base(name, color)
        {
            Value = value; _step = step; _min = min; _max = max; _callback = callback;
        }

        public void Increment() => Set(Value + _step);
        public void Decrement() => Set(Value - _step);

        private void Set(int v)
        {
            Value = Mathf.Clamp(v, _min, _max);
            _callback?.Invoke(Value);
        }
    }
}
