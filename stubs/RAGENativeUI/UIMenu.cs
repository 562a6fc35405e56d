// Stand-in for RAGENativeUI's UIMenu (not the real library): items in order, a selected index,
// child menus bound to items, and the menu events. MenuPool drives it from the keys.
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public class UIMenu
    {
        private readonly List<UIMenuItem> _items = new List<UIMenuItem>();
        private readonly Dictionary<UIMenuItem, UIMenu> _children = new Dictionary<UIMenuItem, UIMenu>();
        private UIMenu _parent;
        private int _selectedIndex;
        private bool _visible;

        public UIMenu(string title, string subtitle)
        {
            Title = title;
            SubtitleText = subtitle;
        }

        public event MenuOpenEvent OnMenuOpen;

        public event ItemSelectEvent OnItemSelect;

        public event ScrollerChangedEvent OnScrollerChange;

        public event CheckboxChangeEvent OnCheckboxChange;

        /// <summary>
        /// These three fields are never read in this stub, while in RAGENativeUI they control mouse
        /// input, camera movement and control disabling while the menu is open.
        /// </summary>
        public bool MouseControlsEnabled;

        public bool AllowCameraMovement;

        public bool ControlDisablingEnabled;

        public string SubtitleText { get; set; }

        public bool Visible
        {
            get { return _visible; }
            set
            {
                bool opening = value && !_visible;
                _visible = value;
                if (opening)
                {
                    OnMenuOpen?.Invoke(this);
                }
            }
        }

        internal string Title { get; private set; }

        internal Color BannerColor { get; private set; }

        /// <summary>
        /// Only stores the colour, and Draw here does not use it; RAGENativeUI paints the banner
        /// with it.
        /// </summary>
        public void SetBannerType(Color color)
        {
            BannerColor = color;
        }

        public void AddItem(UIMenuItem item)
        {
            _items.Add(item);
        }

        public void BindMenuToItem(UIMenu menuToBind, UIMenuItem itemToBindTo)
        {
            _children[itemToBindTo] = menuToBind;
            menuToBind._parent = this;
        }

        internal void MoveSelection(int direction)
        {
            if (_items.Count == 0)
            {
                return;
            }

            _selectedIndex = (_selectedIndex + direction + _items.Count) % _items.Count;
        }

        // Left/Right on the selected item: a list item wraps, a scroller steps and clamps.
        internal void ChangeValue(int direction)
        {
            UIMenuItem item = SelectedItem;
            if (item == null || !item.Enabled)
            {
                return;
            }

            UIMenuListItem listItem = item as UIMenuListItem;
            if (listItem != null)
            {
                listItem.Scroll(direction);
                return;
            }

            UIMenuScrollerItem scroller = item as UIMenuScrollerItem;
            if (scroller != null)
            {
                int oldIndex = scroller.ScrollIndex;
                if (scroller.Scroll(direction))
                {
                    OnScrollerChange?.Invoke(this, scroller, oldIndex, scroller.ScrollIndex);
                }
            }
        }

        // Enter on the selected item.
        internal void Select()
        {
            UIMenuItem item = SelectedItem;
            if (item == null || !item.Enabled)
            {
                return;
            }

            int index = _selectedIndex;
            UIMenuCheckboxItem checkbox = item as UIMenuCheckboxItem;
            if (checkbox != null)
            {
                checkbox.Checked = !checkbox.Checked;
                OnCheckboxChange?.Invoke(this, checkbox, checkbox.Checked);
            }

            OnItemSelect?.Invoke(this, item, index);

            UIMenu child;
            if (_children.TryGetValue(item, out child))
            {
                Visible = false;
                child.Visible = true;
            }
        }

        // Back: hide, and show the parent again if this menu is bound under one.
        internal void GoBack()
        {
            Visible = false;
            if (_parent != null)
            {
                _parent.Visible = true;
            }
        }

        /// <summary>
        /// RAGENativeUI draws the menu on screen, but this stub instead builds it as text lines for
        /// MenuPool to print.
        /// </summary>
        internal string Draw()
        {
            var text = new StringBuilder();
            text.AppendLine(Title);
            text.AppendLine(SubtitleText);
            for (int i = 0; i < _items.Count; i++)
            {
                UIMenuItem item = _items[i];
                var line = new StringBuilder(i == _selectedIndex ? "> " : "  ");
                line.Append(item.Text);
                UIMenuCheckboxItem checkbox = item as UIMenuCheckboxItem;
                if (checkbox != null)
                {
                    line.Append(checkbox.Checked ? "  [x]" : "  [ ]");
                }

                if (item.ValueText != null)
                {
                    line.Append("  < ").Append(item.ValueText).Append(" >");
                }

                if (!string.IsNullOrEmpty(item.RightLabel))
                {
                    line.Append("  ").Append(item.RightLabel);
                }

                if (!item.Enabled)
                {
                    line.Append("  (disabled)");
                }

                text.AppendLine(line.ToString());
            }

            UIMenuItem selected = SelectedItem;
            if (selected != null && !string.IsNullOrEmpty(selected.Description))
            {
                text.AppendLine("  " + selected.Description);
            }

            return text.ToString();
        }

        private UIMenuItem SelectedItem
        {
            get
            {
                if (_items.Count == 0)
                {
                    return null;
                }

                if (_selectedIndex >= _items.Count)
                {
                    _selectedIndex = 0;
                }

                return _items[_selectedIndex];
            }
        }
    }
}
