// Stand-in for RAGENativeUI's menu event delegates (not the real library): the handler shapes the plugin subscribes with.
using RAGENativeUI.Elements;

namespace RAGENativeUI
{
    public delegate void MenuOpenEvent(UIMenu sender);

    public delegate void ItemSelectEvent(UIMenu sender, UIMenuItem selectedItem, int index);

    public delegate void ScrollerChangedEvent(UIMenu sender, UIMenuScrollerItem item, int oldIndex, int newIndex);

    public delegate void CheckboxChangeEvent(UIMenu sender, UIMenuCheckboxItem checkboxItem, bool Checked);

    public delegate void ItemListEvent(UIMenuItem sender, int newIndex);
}
