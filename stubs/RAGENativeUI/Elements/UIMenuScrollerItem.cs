// Stand-in for RAGENativeUI's UIMenuScrollerItem and UIMenuNumericScrollerItem<T> (not the real
// library): a number between a minimum and a maximum that Left/Right change by a step.
using System;

namespace RAGENativeUI.Elements
{
    public abstract class UIMenuScrollerItem : UIMenuItem
    {
        internal UIMenuScrollerItem(string text, string description)
            : base(text, description)
        {
        }

        // Position of the current value among the values the scroller can take.
        internal abstract int ScrollIndex { get; }

        // Moves the value one step (clamped); true if it changed.
        internal abstract bool Scroll(int direction);
    }

    public class UIMenuNumericScrollerItem<T> : UIMenuScrollerItem
        where T : struct, IComparable, IConvertible
    {
        private readonly decimal _minimum;
        private readonly decimal _maximum;
        private readonly decimal _step;
        private decimal _value;

        public UIMenuNumericScrollerItem(string text, string description, T minimum, T maximum, T step)
            : base(text, description)
        {
            _minimum = Convert.ToDecimal(minimum);
            _maximum = Convert.ToDecimal(maximum);
            _step = Convert.ToDecimal(step);
            _value = _minimum;
        }

        public T Value
        {
            get { return (T)Convert.ChangeType(_value, typeof(T)); }
            set { _value = Clamp(Convert.ToDecimal(value)); }
        }

        internal override int ScrollIndex
        {
            get { return _step == 0 ? 0 : (int)((_value - _minimum) / _step); }
        }

        internal override string ValueText
        {
            get { return Convert.ToString(Value); }
        }

        internal override bool Scroll(int direction)
        {
            decimal old = _value;
            _value = Clamp(_value + direction * _step);
            return _value != old;
        }

        private decimal Clamp(decimal value)
        {
            return Math.Max(_minimum, Math.Min(_maximum, value));
        }
    }
}
