// Stand-in for RAGENativeUI's UIMenuItem (not the real library): a menu row with text, description,
// right label and an enabled flag; colours are only stored.
using System.Drawing;

namespace RAGENativeUI.Elements
{
    public class UIMenuItem
    {
        public UIMenuItem(string text, string description)
        {
            Text = text;
            Description = description;
            Enabled = true;
        }

        public string Text { get; set; }

        public string Description { get; set; }

        public string RightLabel { get; set; }

        public bool Enabled { get; set; }

        public Color BackColor { get; set; }

        public Color ForeColor { get; set; }

        public Color HighlightedForeColor { get; set; }

        // Text shown between "< >" for list and scroller items; null for plain items.
        internal virtual string ValueText
        {
            get { return null; }
        }
    }
}
