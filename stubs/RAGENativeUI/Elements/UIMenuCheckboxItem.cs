// Stand-in for RAGENativeUI's UIMenuCheckboxItem (not the real library): an item with a checked
// state that Enter toggles.
namespace RAGENativeUI.Elements
{
    public class UIMenuCheckboxItem : UIMenuItem
    {
        public UIMenuCheckboxItem(string text, bool check, string description)
            : base(text, description)
        {
            Checked = check;
        }

        public bool Checked { get; set; }
    }
}
