// Stand-in for RAGENativeUI's UIMenuListItem (not the real library): an item choosing one of a list
// of values with Left/Right (wrapping).
using System;

namespace RAGENativeUI.Elements
{
    public class UIMenuListItem : UIMenuItem
    {
        private readonly object[] _items;
        private int _index;

        public UIMenuListItem(string text, string description, params object[] items)
            : base(text, description)
        {
            _items = items ?? new object[0];
        }

        public event ItemListEvent OnListChanged;

        public int Index
        {
            get { return _index; }
            set { _index = _items.Length == 0 ? 0 : Math.Max(0, Math.Min(value, _items.Length - 1)); }
        }

        internal override string ValueText
        {
            get { return _items.Length == 0 ? string.Empty : Convert.ToString(_items[_index]); }
        }

        // Moves the index by one, wrapping, and raises OnListChanged.
        internal void Scroll(int direction)
        {
            if (_items.Length == 0)
            {
                return;
            }

            _index = (_index + direction + _items.Length) % _items.Length;
            OnListChanged?.Invoke(this, _index);
        }
    }
}
