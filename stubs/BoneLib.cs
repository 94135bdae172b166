// Stand-in for BoneLib: the local player's references, which the host sets, and BoneMenu pages
// whose elements keep their name, colour, tooltip, value and callback so that the host can press
// them as a player would.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager? RigManager { get; set; }
        public static Transform? Head { get; set; }
        public static BaseController? LeftController { get; set; }
        public static BaseController? RightController { get; set; }
        public static ControllerRig? ControllerRig { get; set; }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string Tooltip { get; private set; } = "";
        public void SetTooltip(string tooltip) => Tooltip = tooltip;
        /// <summary>What a player's press does.</summary>
        public abstract void Press();
    }

    public sealed class Page : Element
    {
        public Page(string name, Color color) : base(name, color) { }
        /// <summary>The menu's root page; the host makes a new one when the menu is rebuilt.</summary>
        public static Page? Root { get; set; }
        public List<Element> Elements { get; } = new();
        public T Find<T>(string name) where T : Element => Elements.OfType<T>().First(e => e.ElementName == name);
        public override void Press() { }
        public Page CreatePage(string name, Color color) => Add(new Page(name, color));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, increment, min, max, callback));
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
            Add(new IntElement(name, color, value, increment, min, max, callback));
        private T Add<T>(T element) where T : Element { Elements.Add(element); return element; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        public FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        public override void Press() => _callback();
    }
    /// <summary>Setting Value from code does not call back; a press toggles it and does.</summary>
    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;
        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color) { Value = value; _callback = callback; }
        public bool Value { get; set; }
        public override void Press() { Value = !Value; _callback(Value); }
    }
    /// <summary>A press moves to the next value, wrapping round.</summary>
    public sealed class EnumElement : Element
    {
        private readonly Action<Enum> _callback;
        public EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color) { Value = value; _callback = callback; }
        public Enum Value { get; private set; }
        public override void Press()
        {
            var values = Enum.GetValues(Value.GetType());
            Value = (Enum)values.GetValue((Array.IndexOf(values, Value) + 1) % values.Length)!;
            _callback(Value);
        }
    }
    /// <summary>A press raises the value by one increment, up to the maximum.</summary>
    public sealed class FloatElement : Element
    {
        private readonly float _increment, _min, _max;
        private readonly Action<float> _callback;
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color)
        { Value = value; _increment = increment; _min = min; _max = max; _callback = callback; }
        public float Value { get; private set; }
        public override void Press() { Value = Math.Clamp(Value + _increment, _min, _max); _callback(Value); }
    }
    public sealed class IntElement : Element
    {
        private readonly int _increment, _min, _max;
        private readonly Action<int> _callback;
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback) : base(name, color)
        { Value = value; _increment = increment; _min = min; _max = max; _callback = callback; }
        public int Value { get; private set; }
        public override void Press() { Value = Math.Clamp(Value + _increment, _min, _max); _callback(Value); }
    }
}
